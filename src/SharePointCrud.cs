/*
 * Wraps one SharePoint ClientContext to read, create, move, rename, recycle and delete folders and
 * files, and to page through list items. The context is either built from a URL and credentials
 * (network credentials on-premises, SharePoint Online credentials otherwise) or handed in
 * ready-made. Authenticate or AuthenticateWithContext must succeed first, because most public
 * methods check IsAuthenticated and otherwise report through NotAuthenticatedException and return
 * null or false. Operations queue work on the shared Context, send it with ExecuteQuery, and
 * mostly report errors through logging helpers instead of throwing. Creating, deleting and
 * recycling folders replaces Context with a freshly built one.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client.Utilities;
using System.Linq;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Every parameter has a default, so an empty instance can be made and filled in through
        /// the setters. Context is built only here and in the methods that refresh it after folder
        /// changes, so setting SharePointUrl or the credentials later does not rebuild it on its
        /// own.
        /// </summary>
        public SharePointCrud(string sharePointUrl = "", string username = "", string password = "", bool overwriteFileIfNewer = false, bool useOnPrem = false)
        {
            UseOnPrem = useOnPrem;
            SharePointUrl = sharePointUrl;
            Username = username;
            Password = password;
            OverwriteFileIfNewer = overwriteFileIfNewer;
            IsAuthenticated = false;
            // The context is built at once from the values above, so they must be set before this
            // line; without a URL none is built, and Authenticate reports the missing value.
            if (!string.IsNullOrEmpty(SharePointUrl)) Context = GetSharePointContext();
        }

        /// <summary>
        /// Username, Password and SharePointUrl stay null here. GetSharePointContext and the
        /// Password guards in the CreateFolder methods use the null Password to keep this context
        /// rather than build a new one. Authenticate rejects such an instance for lacking
        /// credentials, so AuthenticateWithContext is the check to use with it.
        /// </summary>
        public SharePointCrud(ClientContext context)
        {
            IsAuthenticated = false;
            Context = context;
        }

        /// <summary>
        /// Chooses NetworkCredential over SharePointOnlineCredentials when a context is built. It
        /// also makes GetFolder and RenameFolder skip the extra property loads.
        /// </summary>
        public bool UseOnPrem { get; set; }
        public string SharePointUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Set by the two authenticate methods and cleared when the retry helper gives up in
        /// FolderExists or in the private CreateFolder. Most public methods test it first, so after
        /// such a failure every gated call fails until authentication runs again.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        public bool OverwriteFileIfNewer { get; set; }
        public ClientContext Context { get; private set; }

        public bool HasErrors { get; private set; }
        public string Message { get; private set; }
        public string InnerException { get; private set; }
        public string StackTrace { get; private set; }


        /// <summary>
        /// Needs all three of URL, username and password to be non-empty. It does not rebuild
        /// Context; it tests the context made when the constructor ran, with the credentials
        /// present then.
        /// </summary>
        public bool Authenticate()
        {

            if (!string.IsNullOrEmpty(SharePointUrl) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                try
                {
                    ClientContext context = Context;
                    {
                        // No work is queued, so this round trip only proves that the server
                        // accepts the connection and sign-in. The retry helper is called with 5
                        // and 30000 as its arguments.
                        context.ExecuteQueryWithIncrementalRetry(5, 30000);
                    }
                    IsAuthenticated = true;
                    LogMessage("successfully authenticated!");
                    return true;
                }
                catch (MaximumRetryAttemptedException ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
            }
            else
            {
                // A missing value is reported without contacting the server.
                IsAuthenticated = false;
                NoCredentialsException();
                return false;
            }
        }

        /// <summary>
        /// Checks only that a context exists, not that credentials are stored, which suits
        /// instances built from a ClientContext. It uses a single plain ExecuteQuery with no
        /// retries.
        /// </summary>
        public bool AuthenticateWithContext()
        {
            if (Context != null)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        context.ExecuteQuery();
                    }
                    IsAuthenticated = true;
                    LogMessage("successfully authenticated!");
                    return true;
                }
                catch (Exception ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
            }
            else
            {
                // Context is null here when the first constructor got an empty URL.
                IsAuthenticated = false;
                NoCredentialsException();
                return false;
            }
        }

        /// <summary>
        /// SharePointOnlineCredentials takes the password as a SecureString, so the stored plain
        /// string is copied into one character by character.
        /// </summary>
        private SharePointOnlineCredentials GetSharePointCredentials()
        {
            var securePassword = new SecureString();
            foreach (char c in Password.ToCharArray()) securePassword.AppendChar(c);

            SharePointOnlineCredentials credentials = new SharePointOnlineCredentials(Username, securePassword);

            return credentials;
        }

        /// <summary>
        /// Apart from the guard, each call returns a new ClientContext. The refresh sites therefore
        /// get a context with no objects loaded on it.
        /// </summary>
        private ClientContext GetSharePointContext()
        {
            // An instance made from a ClientContext has no password: it keeps its own context.
            if (Password == null && Context != null) return Context;

            ClientContext clientContext = new ClientContext(SharePointUrl);

            if (UseOnPrem)
            {
                clientContext.Credentials = new NetworkCredential(Username, Password);
            }
            else
            {
                clientContext.Credentials = GetSharePointCredentials();
            }

            return clientContext;
        }

        /// <summary>
        /// Gets existing folder on the server.
        /// </summary>
        /// <param name="folderUrl">The folder server relative url.</param>
        /// <returns></returns>
        public Folder GetFolder(string folderUrl)
        {
            // Collapses doubled slashes in one left-to-right pass, so "/a//b" becomes "/a/b",
            // while "/a///b" becomes "/a//b". Other folder methods do not do this.
            folderUrl = folderUrl.Replace("//", "/");

            if (IsAuthenticated)
            {
                try
                {
                    //Authenticate
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;
                        // The path is taken as decoded text, so a name containing a space or % is
                        // passed literally, not unescaped again.
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);

                        //Get Folder
                        Folder myfolder = web.GetFolderByServerRelativePath(resourcePath);

                        // The first Load gets the folder's default properties. Online, the second
                        // Load adds ServerRelativeUrl, the child collections, the list item,
                        // parent and property bag. Both are resolved by the single ExecuteQuery
                        // below, so on-premises callers get only the default properties.
                        context.Load(myfolder);
                        if (!UseOnPrem)
                        {
                            context.Load(myfolder
                                , f => f.ServerRelativeUrl
                                , f => f.Files
                                , f => f.Folders
                                , f => f.ListItemAllFields
                                , f => f.ParentFolder
                                , f => f.Properties
                            );
                        }

                        //Execute Changes
                        context.ExecuteQuery();

                        LogMessage("Folder successfully retrieved!");

                        // A missing folder makes ExecuteQuery throw, so null stands for both "not
                        // found" and any other error.
                        return myfolder;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Renames existing folder on the server.
        /// </summary>
        /// <param name="folderUrl">The folder server relative url.</param>
        /// <param name="newFolderUrl">The folder destination url.</param>
        /// <returns></returns>
        public Folder RenameFolder(string folderUrl, string newFolderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    //Authenticate
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;
                        // The folder is loaded in a first round trip so that a missing source
                        // fails before MoveTo is queued. The move then needs a second round trip.
                        // newFolderUrl goes to MoveTo unchanged.
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);

                        //Get Folder
                        Folder myfolder = web.GetFolderByServerRelativePath(resourcePath);

                        context.Load(myfolder);
                        if (!UseOnPrem)
                        {
                            context.Load(myfolder
                                , f => f.Files
                                , f => f.Folders
                                , f => f.ListItemAllFields
                                , f => f.ParentFolder
                                , f => f.Properties
                            );
                        }

                        //Execute Changes
                        context.ExecuteQuery();

                        myfolder.MoveTo(newFolderUrl);
                        context.ExecuteQuery();

                        LogMessage("Folder renamed successfully!");

                        // The properties on the returned object were loaded before the move and
                        // are not reloaded afterwards.
                        return myfolder;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Does not check IsAuthenticated. Every URL is queued first and all are sent in one
        /// ExecuteQuery, so an empty array still makes a round trip and returns true. An error for
        /// the batch returns false, and Context is then not refreshed.
        /// </summary>
        public bool CreateFolderFromFolderArray(string[] folderUrls)
        {
            try
            {
                ClientContext context = Context;
                {
                    foreach (string folderUrl in folderUrls)
                    {
                        Web web = context.Web;
                        web.Folders.Add(folderUrl);
                    }

                    context.ExecuteQuery();
                    //need to reset the context to avoid a bug in creating folders
                    //it appears that the context is not refreshed after a folder is created
                    Context = GetSharePointContext();
                    LogMessage("Folders successfully created!");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogErrorMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds any missing ancestors and the folder itself through EnsureFolderTreeExists, then
        /// confirms by loading it through GetFolder. It returns true also when the folder already
        /// existed. A null from GetFolder becomes an exception so that it is logged by the same
        /// catch as a failed creation.
        /// </summary>
        public bool CreateFolder(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // Errors rethrown by the private CreateFolder land in the catch below.
                    EnsureFolderTreeExists(folderUrl);
                    Folder folder = GetFolder(folderUrl);

                    if (folder != null)
                    {
                        LogMessage("Folder successfully created!");
                        //need to reset the context to avoid a bug in creating folders and files
                        //it appears that the context is not refreshed after a folder or file is created

                        //this must be reset regardless of whether the folder exists or not for the bug to be removed
                        if (Password != null) Context = GetSharePointContext();
                        return true;
                    }
                    else
                    {
                        throw new Exception("Folder not created at " + folderUrl);
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        /// <summary>
        /// Moves the contents of the source into the target, recursing depth-first, then deletes
        /// the source if nothing is left in it. Files whose names already exist in the target stay
        /// in the source unless overwriteFiles is true. Example: source "/x" holds a.txt, target
        /// "/y" already holds a.txt, and overwriteFiles is false. a.txt is skipped and stays in
        /// "/x", so "/x" is not deleted. The recursive calls' return values are not checked.
        /// </summary>
        public bool MergeFolders(string sourceFolderUrl, string targetFolderUrl, bool overwriteFiles = false)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // GetFiles and GetFolders return null on error; enumerating that null throws,
                    // which the catch below turns into false.
                    IEnumerable<File> files = GetFiles(sourceFolderUrl);
                    foreach (File fileInSourceFolder in files)
                    {
                        string sourceFileUrl = fileInSourceFolder.ServerRelativeUrl;
                        // Target paths are joined with a single "/", e.g. "/y" and "a.txt" give
                        // "/y/a.txt".
                        string targetFileUrl = targetFolderUrl + "/" + fileInSourceFolder.Name;

                        if (FileExists(targetFileUrl))
                        {
                            if (overwriteFiles)
                            {
                                Console.WriteLine("Overwriting file " + targetFileUrl);
                                MoveFile(sourceFileUrl, targetFileUrl, MoveOperations.Overwrite);
                            }
                            else
                            {
                                Console.WriteLine("File exists on target folder " + targetFileUrl);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Moving file " + targetFileUrl);
                            MoveFile(sourceFileUrl, targetFileUrl, MoveOperations.None);
                        }
                    }

                    IEnumerable<Folder> folders = GetFolders(sourceFolderUrl);
                    foreach (Folder subFolder in folders)
                    {
                        string sourceFolderUrlInSubFolder = subFolder.ServerRelativeUrl;
                        string targetFolderUrlInSubFolder = targetFolderUrl + "/" + subFolder.Name;
                        Console.WriteLine("Preparing folder " + targetFolderUrlInSubFolder);
                        // The target subfolder is created before recursing, so the files moved in
                        // the nested call have somewhere to go.
                        EnsureFolderTreeExists(targetFolderUrlInSubFolder);

                        MergeFolders(sourceFolderUrlInSubFolder, targetFolderUrlInSubFolder, overwriteFiles);
                    }

                    //now that files have been moved, check if folders are now empty. If so, delete
                    folders = GetFolders(sourceFolderUrl);
                    files = GetFiles(sourceFolderUrl);
                    // Both collections are typed only as IEnumerable, so they are counted by
                    // walking them.
                    if(CountFolders(folders) == 0 && CountFiles(files) == 0)
                    {
                        DeleteFolder(sourceFolderUrl);
                    }
                    LogMessage("Files and folders successfully moved!");
                    return true;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }

        }

        /// <summary>
        /// Counts by stepping the enumerator to the end. This gives the same result as LINQ
        /// Count().
        /// </summary>
        private static int CountFolders(IEnumerable<Folder> folders)
        {
            int count = 0;
            using (IEnumerator<Folder> iterator = folders.GetEnumerator())
            {
                while (iterator.MoveNext())
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Same walk as CountFolders, for files.
        /// </summary>
        private static int CountFiles(IEnumerable<File> files)
        {
            int count = 0;
            using (IEnumerator<File> iterator = files.GetEnumerator())
            {
                while (iterator.MoveNext())
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the files directly in the folder, loaded; null on error or when not
        /// authenticated.
        /// </summary>
        public IEnumerable<File> GetFiles(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        // Only the Files collection is loaded, not the folder itself, so one round
                        // trip is enough. A missing folder makes ExecuteQuery throw, which returns
                        // null.
                        FileCollection files = context.Web.GetFolderByServerRelativePath(resourcePath).Files;

                        context.Load(files);
                        context.ExecuteQuery();

                        LogMessage("Files successfully retrieved!");
                        return files;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Returns the subfolders directly in the folder, loaded; null on error or when not
        /// authenticated.
        /// </summary>
        public IEnumerable<Folder> GetFolders(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        // Only the Folders collection is loaded. Files in the folder and items
                        // deeper down are not included.
                        FolderCollection folders = context.Web.GetFolderByServerRelativePath(resourcePath).Folders;

                        context.Load(folders);
                        context.ExecuteQuery();

                        LogMessage("Folders successfully retrieved!");
                        return folders;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Returns every folder item below the folder of the list, at any depth, across all
        /// pages. folderPath may be URL-encoded, as a Uri's AbsolutePath is.
        /// </summary>
        public IEnumerable<ListItem> GetAllFolders(string folderPath, string listName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        List list = context.Web.Lists.GetByTitle(listName);

                        CamlQuery query = new CamlQuery();
                        // For example, "/s/My%20Docs" becomes "/s/My Docs", which is the form this
                        // query property takes.
                        query.FolderServerRelativeUrl = Uri.UnescapeDataString(folderPath);
                        // RecursiveAll returns items at every depth below the folder. FSObjType
                        // equal to 1 selects folder items on the server. RowLimit caps each page
                        // at 5000 items.
                        query.ViewXml = "<View Scope='RecursiveAll'>" +
                                     "<Query><Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>1</Value></Eq></Where></Query>" +
                                     "<RowLimit>5000</RowLimit>" +
                                  "</View>";
                        List<ListItem> items = new List<ListItem>();
                        // Each pass fetches one page, and the position the server returns points
                        // past its last item; a null position ends the loop. Example: 12000
                        // folders take three round trips of 5000, 5000 and 2000 items. The same
                        // query object is reused, with only its position advanced.
                        do
                        {
                            ListItemCollection folders = list.GetItems(query);
                            context.Load(folders);
                            context.ExecuteQuery();
                            items.AddRange(folders);
                            query.ListItemCollectionPosition = folders.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        LogMessage("Folders successfully retrieved!");
                        return items;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Unlike GetAllFolders, there is no server-side filter here. It pages through every item
        /// in the list and keeps folders on the client side. This transfers files too, but only the
        /// four listed columns of each.
        /// </summary>
        public List<ListItem> GetFoldersPaged(string listName)
        {

            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        //Get Web Instance

                        Web web = context.Web;

                        //Get List by title
                        List list = web.Lists.GetByTitle(listName);
                        // Loading the list first makes an unknown title fail before any paging
                        // starts.
                        context.Load(list);
                        context.ExecuteQuery();

                        //Get all items from List
                        CamlQuery query = new CamlQuery();
                        query.ViewXml = "<View Scope='RecursiveAll'>" +
                                     "<RowLimit>5000</RowLimit>" +
                                     "<ViewFields>" +
                                        "<FieldRef Name='FSObjType' />" +
                                        "<FieldRef Name='FileRef' />" +
                                        "<FieldRef Name='FileDirRef' />" +
                                        "<FieldRef Name='FileLeafRef' />" +
                                     "</ViewFields>" +
                                  "</View>";
                        List<ListItem> items = new List<ListItem>();
                        do
                        {
                            ListItemCollection files = list.GetItems(query);
                            context.Load(files);
                            context.ExecuteQuery();
                            //add all items to array FSObjType
                            items.AddRange(files.Where(b => ((string)b["FSObjType"]) == "1"));
                            query.ListItemCollectionPosition = files.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        return items;
                    }

                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }




        }

        /// <summary>
        /// Deletes existing folder on the server.
        /// </summary>
        /// <param name="folderUrl">The folder server relative url.</param>
        /// <returns></returns>
        public bool DeleteFolder(string folderUrl)
        {
            // DeleteObject removes the folder and its contents outright, unlike RecycleFolder.
            // There is no existence check: a missing folder fails at ExecuteQuery and returns
            // false. Both catch blocks handle the error the same way.
            if (IsAuthenticated)
            {
                try
                {
                    //Authenticate
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);

                        //Get Folder
                        Folder myfolder = web.GetFolderByServerRelativePath(resourcePath);

                        //Delete Folder
                        myfolder.DeleteObject();

                        //Execute Changes
                        context.ExecuteQuery();

                        //need to reset the context to avoid a bug in creating folders
                        //it appears that the context is not refreshed after a folder is created
                        Context = GetSharePointContext();

                        LogMessage("Folder successfully deleted!");

                        return true;
                    }
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    CustomFileException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        /// <summary>
        /// Same path as DeleteFolder, but Recycle moves the folder to the recycle bin instead of
        /// deleting it.
        /// </summary>
        public bool RecycleFolder(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    //Authenticate
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);

                        //Get Folder
                        Folder myfolder = web.GetFolderByServerRelativePath(resourcePath);

                        //Recycle Folder
                        myfolder.Recycle();

                        //Execute Changes
                        context.ExecuteQuery();

                        //need to reset the context to avoid a bug in creating folders
                        //it appears that the context is not refreshed after a folder is created
                        Context = GetSharePointContext();

                        LogMessage("Folder successfully recycled!");

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        /// <summary>
        /// Any exception gives false, so false means "missing" or "could not check". When the retry
        /// helper gives up, IsAuthenticated is cleared as well, so later gated calls fail until
        /// authentication runs again.
        /// </summary>
        public bool FolderExists(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);

                        //Get Folder
                        Folder myfolder = web.GetFolderByServerRelativePath(resourcePath);

                        context.Load(myfolder);
                        context.ExecuteQueryWithIncrementalRetry(5, 30000);

                        LogMessage("Folder exists!");

                        return true;
                    }
                }
                catch (MaximumRetryAttemptedException ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }


        /// <summary>
        /// Returns at once if the full path exists. Otherwise it walks the path one segment at a
        /// time and creates each missing child under the path built so far. Children of "/",
        /// "/sites" and "/documentcenter" are never checked or created, and this comparison is
        /// case-sensitive.
        /// </summary>
        private void EnsureFolderTreeExists(string folderUrl)
        {
            if (!FolderExists(folderUrl))
            {
                string accumulatedFolderUrl = "/";
                // Example: "/sites/s/Docs/a" splits into "", "sites", "s", "Docs" and "a". The
                // empty part is skipped. "sites" and "s" are passed over because the path built so
                // far is "/" and then "/sites". "/sites/s/Docs" and then "/sites/s/Docs/a" are
                // checked and created if missing.
                string[] folders = folderUrl.Split('/');

                foreach (string folder in folders)
                {
                    if (!string.IsNullOrEmpty(folder))
                    {
                        if (accumulatedFolderUrl != "/" && accumulatedFolderUrl != "/documentcenter" && accumulatedFolderUrl != "/sites")
                        {
                            // FolderExists also returns false on errors, so a failed check leads
                            // to a creation attempt, which then throws.
                            if (!FolderExists(accumulatedFolderUrl + "/" + folder))
                            {
                                this.CreateFolder(accumulatedFolderUrl, folder);
                            }
                        }

                        // Avoids a doubled slash after the root: "/" plus "sites" gives "/sites",
                        // not "//sites".
                        if (accumulatedFolderUrl != "/")
                        {
                            accumulatedFolderUrl = accumulatedFolderUrl + "/" + folder;
                        }
                        else
                        {
                            accumulatedFolderUrl += folder;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one folder, newFolder, inside rootFolder. Unlike the public methods, it logs and
        /// then rethrows, so EnsureFolderTreeExists and its callers stop at the first failure.
        /// </summary>
        private void CreateFolder(string rootFolder, string newFolder)
        {
            try
            {
                //Authenticate
                ClientContext context = Context;
                {
                    //Get Web Instance
                    Web web = context.Web;

                    //Get Root Folder
                    ResourcePath resourcePathRoot = ResourcePath.FromDecodedUrl(rootFolder);
                    Folder rootFolderReference = web.GetFolderByServerRelativePath(resourcePathRoot);

                    //Build New Folder Path
                    ResourcePath resourcePath = ResourcePath.FromDecodedUrl(rootFolder + "/" + newFolder);

                    //FolderCollectionAddParameters
                    FolderCollectionAddParameters folderCollectionAddParameters = new FolderCollectionAddParameters() { Overwrite = false };
                    // With Overwrite set to false, the request does not replace an existing folder
                    // at that path.
                    rootFolderReference.Folders.AddUsingPath(resourcePath, folderCollectionAddParameters);

                    // The creation is sent at once, so the next segment in EnsureFolderTreeExists
                    // can be created inside it.
                    context.ExecuteQueryWithIncrementalRetry(5, 30000);
                    //need to reset the context to avoid a bug in creating folders
                    //it appears that the context is not refreshed after a folder is created
                    if (Password != null) Context = GetSharePointContext();
                }
            }
            catch (MaximumRetryAttemptedException ex)
            {
                // Giving up after retries also clears IsAuthenticated, as in FolderExists.
                IsAuthenticated = false;
                LogErrorMessage(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                LogErrorMessage(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Pages through every item in the list with the listed columns and keeps only files. Every
        /// request is sent with httpDecorate as its User-Agent.
        /// </summary>
        public List<ListItem> GetFilesPaged(string listName, string httpDecorate)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;

                        //Get List by title
                        List list = web.Lists.GetByTitle(listName);

                        // The handler stays attached to the shared Context after this method
                        // returns, so later requests from any method carry this User-Agent until
                        // Context is replaced. Repeated calls add further handlers, which run in
                        // the order they were added, so the last one sets the final value.
                        context.ExecutingWebRequest += (sender, e) =>
                        {
                            e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                        };
                        context.Load(list);
                        context.ExecuteQuery();

                        //Get all items from List
                        CamlQuery query = new CamlQuery();
                        query.ViewXml = "<View Scope='RecursiveAll'>" +
                                      "<RowLimit>5000</RowLimit>" +
                                      "<ViewFields>" +
                                        "<FieldRef Name='Name' />" +
                                        "<FieldRef Name='Title' />" +
                                        "<FieldRef Name='FSObjType' />" +
                                        "<FieldRef Name='FileRef' />" +
                                         "<FieldRef Name='FileDirRef' />" +
                                         "<FieldRef Name='ClientGroup' />" +
                                         "<FieldRef Name='TaxYear' />" +
                                        "<FieldRef Name='TaxYearFilter' />" +
                                        "<FieldRef Name='FileLeafRef' />" +
                                      "</ViewFields>" +
                                   "</View>";
                        List<ListItem> items = new List<ListItem>();
                        do
                        {
                            ListItemCollection files = list.GetItems(query);
                            context.Load(files);
                            context.ExecuteQuery();
                            //add all items to array FSObjType
                            items.AddRange(files.Where(b => ((string)b["FSObjType"]) == "0"));
                            query.ListItemCollectionPosition = files.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        return items;
                    }

                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Loads all files the same way as GetFilesPaged, then filters them by TaxYear on the
        /// client. Every file in the list is transferred before filtering.
        /// </summary>
        public List<ListItem> GetFilesPagedAndFiltered(string listName, string httpDecorate, string taxYearFilter)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext context = Context;
                    {
                        //Get Web Instance
                        Web web = context.Web;

                        //Get List by title
                        List list = web.Lists.GetByTitle(listName);

                        context.ExecutingWebRequest += (sender, e) =>
                        {
                            e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                        };
                        context.Load(list);
                        context.ExecuteQuery();

                        //Get all items from List
                        CamlQuery query = new CamlQuery();
                        // Pages hold at most 2000 items here; 4500 files, for example, take three
                        // round trips.
                        query.ViewXml = "<View Scope='RecursiveAll'>" +
                                      "<RowLimit>2000</RowLimit>" +
                                      "<ViewFields>" +
                                        "<FieldRef Name='Name' />" +
                                        "<FieldRef Name='Title' />" +
                                        "<FieldRef Name='DocDescription' />" +
                                        "<FieldRef Name='FSObjType' />" +
                                        "<FieldRef Name='FileRef' />" +
                                         "<FieldRef Name='FileDirRef' />" +
                                         "<FieldRef Name='ClientGroup' />" +
                                         "<FieldRef Name='VCFileName' />" +
                                         "<FieldRef Name='TaxYear' />" +
                                        "<FieldRef Name='FileLeafRef' />" +
                                      "</ViewFields>" +
                                   "</View>";
                        List<ListItem> items = new List<ListItem>();
                        do
                        {
                            ListItemCollection files = list.GetItems(query);
                            context.Load(files);
                            context.ExecuteQuery();
                            //add all items to array FSObjType
                            items.AddRange(files.Where(b => ((string)b["FSObjType"]) == "0"));
                            query.ListItemCollectionPosition = files.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        List<ListItem> filteredItems = new List<ListItem>();
                        // An item is kept when its TaxYear, turned into a string, equals
                        // taxYearFilter exactly. With "2021" as the filter, an item with TaxYear
                        // "2021" is kept and one with "2020" is dropped.
                        foreach (ListItem item in items)
                        {
                            if (item.FieldValues["TaxYear"] != null)
                            {
                                if (item.FieldValues["TaxYear"].ToString() == taxYearFilter)
                                {
                                    filteredItems.Add(item);
                                }
                            }
                            else
                            {
                                //documents without a tax year are always included
                                filteredItems.Add(item);
                            }
                        }
                        return filteredItems;
                    }

                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }
    }
}
