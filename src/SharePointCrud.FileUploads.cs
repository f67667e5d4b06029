/*
 * Reads and writes files in a SharePoint document library through the client object model held in
 * the shared Context. The upload entry points check IsAuthenticated and ask FileExists, then route
 * to an update or a create method. Those methods take the parent folder from the server-relative
 * URL and call EnsureFolderTreeExists. When UseOnPrem is set they write with File.SaveBinaryDirect
 * plus TryCheckOut and TryCheckIn; otherwise they queue FileCreationInformation adds that
 * ExecuteQuery sends as one batch. After a successful write Context is replaced by
 * GetSharePointContext: always in the array upload, and only when Password is set elsewhere. A
 * paged CAML read returns the library's file items sorted by path, and two helpers reduce a full
 * URL to its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using SollaRo.CommonServicesReference;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region CRUD Operations

        /// <summary>
        ///  Gets all files from library
        /// </summary>
        /// <param name="listName">Name of the site library to query</param>
        /// <param name="subFolderRelUrl">Path to sub folder (not used)</param>
        /// <param name="httpDecorate">User agent to use when querying the library</param>
        public List<ListItem> GetFilesPagedFromFolderPath(string listName, string subFolderRelUrl, string httpDecorate)
        {
            // Every path ends in a list or null. Null comes back both when IsAuthenticated is
            // false and when any server call throws, so a caller cannot tell the two apart from
            // the return value alone.
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        var web = ctx.Web;
                        var sourceList = web.Lists.GetByTitle(listName);

                        // The handler runs before each HTTP request the context sends and sets
                        // httpDecorate as the User-Agent. It is attached to the shared Context and
                        // never detached, so it also applies to later requests on that context
                        // object, and each call adds one more handler.
                        ctx.ExecutingWebRequest +=
                            delegate (object sender, WebRequestEventArgs e)
                            {
                                e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                            };

                        // Loading the list and executing at once makes a wrong listName fail here,
                        // inside the try, before any paging starts.
                        ctx.Load(sourceList);
                        ctx.ExecuteQuery();

                        var query = new CamlQuery();

                        // RecursiveAll descends into every subfolder, so the whole library is read
                        // whatever subFolderRelUrl holds. RowLimit 5000 caps each page and the
                        // loop below asks for the rest. Later code reads FSObjType and FileRef, so
                        // both must stay in ViewFields.
                        query.ViewXml =
                            "<View Scope='RecursiveAll'>" +
                                "<RowLimit>5000</RowLimit>" +
                                "<ViewFields>" +
                                    "<FieldRef Name='Name' />" +
                                    "<FieldRef Name='Title' />" +
                                    "<FieldRef Name='UniqueId' />" +
                                    "<FieldRef Name='Created' />" +
                                    "<FieldRef Name='FSObjType' />" +
                                    "<FieldRef Name='FileRef' />" +
                                    "<FieldRef Name='FileDirRef' />" +
                                    "<FieldRef Name='FileLeafRef' />" +
                                "</ViewFields>" +
                            "</View>";

                        // Pages are gathered here. A library with 12,000 files and folders takes
                        // three passes, returning 5000, 5000 and 2000 rows before filtering.
                        var allItemColl = new List<ListItem>();
                        do
                        {
                            // Create the CAML query to return all List items.
                            var collListItem = sourceList.GetItems(query);

                            // Retrieve all items in the ListItemCollection from List.GetItems(Query).
                            ctx.Load(collListItem);
                            // Each pass is one round trip that returns a single page.
                            ctx.ExecuteQuery();
                            // FSObjType is 0 for files and 1 for folders, so folder rows are
                            // dropped and only documents are kept. The cast to string relies on
                            // the field value coming back as a string.
                            allItemColl.AddRange(collListItem.Where(b => (string)b["FSObjType"] == "0"));
                            // The server returns a position token while more rows remain and null
                            // after the last page. Copying it into the query makes the next
                            // GetItems start where this page ended, and null ends the loop.
                            query.ListItemCollectionPosition = collListItem.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        // Sorting by FileRef, the server-relative path, groups files by folder, so
                        // /Docs/A/x.pdf comes before /Docs/B/a.pdf, whatever order the pages
                        // arrived in.
                        var orderedListItems = allItemColl.OrderBy(x => x["FileRef"].ToString()).ToList();
                        return orderedListItems;
                    }
                }
                catch (Exception ex)
                {
                    // Errors go to CustomFileException, and the method then yields null rather
                    // than the rows gathered so far.
                    CustomFileException(ex);
                    return null;
                }
            }

            // Reached only when IsAuthenticated is false.
            NotAuthenticatedException();
            return null;
        }

        public string GetServerRelativeUrlFromFullUrl(string fullUrl)
        {
            // new Uri throws for a relative or malformed string, so fullUrl must be absolute.
            Uri uri = new Uri(fullUrl);
            // PathAndQuery keeps percent-encoding and the query string. A full URL whose path is
            // /sites/a/My%20Doc.docx and whose query is ?v=1 yields /sites/a/My%20Doc.docx?v=1.
            return uri.PathAndQuery;
        }

        public string GetServerRelativeUrlFromFullUrlNonEncoded(string fullUrl)
        {
            Uri uri = new Uri(fullUrl);
            // LocalPath drops the query and decodes escapes, so the same URL yields /sites/a/My
            // Doc.docx. That decoded form is what ResourcePath.FromDecodedUrl takes.
            return uri.LocalPath;
        }

        public bool UploadFileFromFileArray(string[] fileUrls, string[] filePaths)
        {
            // fileUrls[i] is uploaded from filePaths[i], so the arrays are paired by index and
            // filePaths needs at least as many entries as fileUrls. There is no try/catch here: a
            // missing local file or a failing server call throws to the caller instead of
            // returning false.
            if (IsAuthenticated)
            {
                var ctx = Context;
                {
                    var web = ctx.Web;

                    for (var i = 0; i < fileUrls.Length; i++)
                    {
                        // A file that already exists goes through a timestamp check and a
                        // check-out before it is overwritten. A new file is added directly.
                        if (FileExists(fileUrls[i]))
                        {
                            // FileMode.Open throws FileNotFoundException when the local path does
                            // not exist.
                            using (var fs = new FileStream(filePaths[i], FileMode.Open))
                            {
                                // The parent folder is everything before the last slash.
                                // /sites/a/Docs/x.pdf gives /sites/a/Docs, and a URL with no slash
                                // gives an empty folder name.
                                var lastSlashIndex = fileUrls[i].LastIndexOf("/");
                                var folderName = lastSlashIndex >= 0 ? fileUrls[i].Remove(lastSlashIndex) : string.Empty;

                                EnsureFolderTreeExists(folderName);

                                var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                                var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                                var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrls[i]);
                                var file = web.GetFileByServerRelativePath(fileResourcePath);
                                ctx.Load(file, f => f.TimeLastModified);
                                // This round trip asks only for TimeLastModified. It also sends
                                // any check-out, add and check-in operations that earlier
                                // iterations left queued on the context.
                                ctx.ExecuteQuery();

                                // The local last-write time is read in UTC and compared with the
                                // server's TimeLastModified. A local 10:05 against a server 10:00
                                // makes newer true.
                                var fileTimeLastModified = System.IO.File.GetLastWriteTimeUtc(filePaths[i]);
                                var serverFileTimeLastModified = file.TimeLastModified;
                                var newer = fileTimeLastModified > serverFileTimeLastModified;

                                // The condition reduces to !OverwriteFileIfNewer || newer. With
                                // the flag off, every existing file is replaced. With it on, a
                                // file whose local copy is not newer is skipped with no exception
                                // or log, and the loop moves on.
                                if ((OverwriteFileIfNewer && newer) || !OverwriteFileIfNewer)
                                {
                                    // CheckOut, Files.Add and CheckIn are only queued here and run
                                    // on the server in that order. They are sent by the next
                                    // ExecuteQuery, which is either the timestamp load of a later
                                    // iteration or the final call after the loop.
                                    file.CheckOut();
                                    var content = StreamToBytes(fs);
                                    var memoryStream = new MemoryStream(content);

                                    // Overwrite true lets the add replace the file that already
                                    // exists at fileUrls[i].
                                    var fileInfo = new FileCreationInformation
                                    {
                                        Url = fileUrls[i],
                                        ContentStream = memoryStream,
                                        Overwrite = true
                                    };

                                    // file now refers to the object the add returned, and the
                                    // minor check-in is queued against it.
                                    file = folder.Files.Add(fileInfo);
                                    file.CheckIn("Updated.", CheckinType.MinorCheckIn);
                                }
                            }
                        }
                        else
                        {
                            // A new file gets no timestamp check and no check-out. Its add and
                            // check-in are queued the same way and sent by a later ExecuteQuery.
                            using (var fs = new FileStream(filePaths[i], FileMode.Open))
                            {
                                var lastSlashIndex = fileUrls[i].LastIndexOf("/", StringComparison.Ordinal);
                                var folderName = lastSlashIndex >= 0 ? fileUrls[i].Remove(lastSlashIndex) : string.Empty;

                                EnsureFolderTreeExists(folderName);

                                var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                                var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                                var content = StreamToBytes(fs);
                                var memoryStream = new MemoryStream(content);

                                var fileInfo = new FileCreationInformation
                                {
                                    Url = fileUrls[i],
                                    ContentStream = memoryStream,
                                    Overwrite = true
                                };

                                var file = folder.Files.Add(fileInfo);
                                file.CheckIn("Initial upload.", CheckinType.MinorCheckIn);
                            }
                        }
                    }

                    // Sends every operation still queued, at least those of the last iteration. A
                    // failure here surfaces as an exception from this method.
                    ctx.ExecuteQuery();

                    // A fresh context is fetched here for later calls.
                    Context = GetSharePointContext();
                    LogMessage("Files successfully uploaded!");
                    // true follows once this batch succeeds, and files skipped by the timestamp
                    // rule do not change that.
                    return true;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        public bool UploadFile(string fileUrl, byte[] bytes)
        {
            // Update or create is chosen by FileExists at the moment of the call, and the result
            // is whatever the chosen method returns.
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFile(fileUrl, bytes);
                }
                else
                {
                    return CreateFile(fileUrl, bytes);
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        public Guid UploadFileReturnId(string fileUrl, byte[] bytes)
        {
            // Routes the same way as UploadFile but returns the file's UniqueId. Guid.Empty comes
            // back when IsAuthenticated is false or when the chosen method fails.
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFileReturnId(fileUrl, bytes);
                }
                else
                {
                    return CreateFileReturnId(fileUrl, bytes);
                }
            }
            else
            {
                NotAuthenticatedException();
                return Guid.Empty;
            }
        }

        public File UploadFileReturnFile(string fileUrl, byte[] bytes)
        {
            // Routes the same way but returns the loaded File object, or null on any failure.
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFileReturnFile(fileUrl, bytes);
                }
                else
                {
                    return CreateFileReturnFile(fileUrl, bytes);
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        public bool UploadFile(string fileUrl, string filePath)
        {
            if (IsAuthenticated)
            {
                // This overload reads its content from the local filePath. Existing files go
                // through the timestamp-checked UpdateFile(fileUrl, filePath); new files go to
                // CreateFile(fileUrl, filePath).
                if (FileExists(fileUrl))
                {
                    return UpdateFile(fileUrl, filePath);
                }
                else
                {
                    return CreateFile(fileUrl, filePath);
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        public bool UpdateFile(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        // RequestTimeout is in milliseconds, so 3600000 lets each request run for
                        // up to one hour.
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        // The parent folder follows the same last-slash rule. Only the online
                        // branch uses the folder object.
                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(fileResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        // UseOnPrem picks the write path. The on-premises branch sends the bytes
                        // with SaveBinaryDirect as its own HTTP request, outside the batch,
                        // between TryCheckOut and TryCheckIn.
                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            // After the direct save a new reference to the same path is fetched
                            // and passed to TryCheckIn.
                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            // Online, the check-out, the overwriting add and the check-in are
                            // queued in that order and sent together by the ExecuteQuery below. If
                            // any step fails that call throws and the catch returns false.
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            file.CheckOut();
                            file = folder.Files.Add(fileInfo);
                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // A new Context is made only when a password is held. Otherwise Context
                        // stays as it is.
                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and reported as false, and Context is not replaced on
                    // this path.
                    LogErrorMessage(ex);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        public Guid UpdateFileReturnId(string fileUrl, byte[] bytes)
        {
            // Follows the same write sequence as UpdateFile(string, byte[]). The only differences
            // are that it loads the file afterwards and returns its UniqueId.
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(fileResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            file.CheckOut();
                            file = folder.Files.Add(fileInfo);
                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // The file is loaded so that its UniqueId can be read.
                        ctx.Load(file);
                        // In both branches file refers to the saved document at this point, so the
                        // UniqueId read below belongs to the updated file.
                        ctx.ExecuteQuery();

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return file.UniqueId;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    // Guid.Empty marks failure, the same value returned when IsAuthenticated is
                    // false.
                    return Guid.Empty;
                }
            }

            NotAuthenticatedException();
            return Guid.Empty;
        }

        public File UpdateFileReturnFile(string fileUrl, byte[] bytes)
        {
            // Follows the same sequence as UpdateFileReturnId but hands back the loaded File, with
            // null marking failure.
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(fileResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            file.CheckOut();
                            file = folder.Files.Add(fileInfo);
                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // The returned File stays bound to ctx. When Password is set, the class's
                        // Context is replaced just below, so ctx may no longer be that Context.
                        ctx.Load(file);
                        ctx.ExecuteQuery();

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return file;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        public bool CreateFile(string fileUrl, byte[] bytes)
        {
            // Doubled slashes are collapsed first, so /sites/a//Docs/x.pdf becomes
            // /sites/a/Docs/x.pdf. Only this create overload does this. It runs before the
            // authentication check and outside the try, so a null fileUrl throws to the caller.
            fileUrl = fileUrl.Replace("//", "/");

            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        File file;

                        // On premises, the bytes are saved directly at fileUrl and a minor
                        // check-in is attempted. The shared major check-in below then runs as
                        // well.
                        if (UseOnPrem)
                        {
                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Initial upload.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            // Online only, a ".xlsx" URL is stored under the same name with
                            // ".pdf". The bytes are not changed, and the on-premises branch keeps
                            // the name as given.
                            if (fileUrl.EndsWith(".xlsx"))
                            {
                                fileUrl = fileUrl.Replace(".xlsx", ".pdf");
                            }
                            
                            // Only the leaf name goes into Url, so the add places the file inside
                            // folder: /sites/a/Docs/report.pdf gives report.pdf. The folder was
                            // taken from the URL before the rename and the leaf from the URL after
                            // it.
                            var fileName = fileUrl.Substring(fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1);
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileName,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            // Overwrite true replaces any file with the same name. Executing now
                            // makes a failed add reach the outer catch before the check-in step.
                            file = folder.Files.Add(fileInfo);
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }

                        // A major check-in is tried after both branches. Any failure is swallowed,
                        // so the method still reports success once the content is saved.
                        try
                        {
                            file.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch
                        {
                            // ignored
                        }

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("New file successfully created!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        public Guid CreateFileReturnId(string fileUrl, byte[] bytes)
        {
            // Works like CreateFile(string, byte[]) with three differences: doubled slashes are
            // not collapsed, the on-premises branch loads the file before the major check-in, and
            // the UniqueId is returned.
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        File file;

                        if (UseOnPrem)
                        {
                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Initial upload.", CheckinType.MinorCheckIn);
                            // This load fills UniqueId on the on-premises path. The online path
                            // gets it from the load after Files.Add.
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }
                        else
                        {
                            if (fileUrl.EndsWith(".xlsx"))
                            {
                                fileUrl = fileUrl.Replace(".xlsx", ".pdf");
                            }

                            var fileName = fileUrl.Substring(fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1);
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileName,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            file = folder.Files.Add(fileInfo);
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }

                        try
                        {
                            file.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch
                        {
                            // ignored
                        }

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("New file successfully created!");
                        // UniqueId comes from the earlier load, and the swallowed check-in does
                        // not affect it.
                        return file.UniqueId;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return Guid.Empty;
                }
            }

            NotAuthenticatedException();
            return Guid.Empty;
        }

        public File CreateFileReturnFile(string fileUrl, byte[] bytes)
        {
            // Mirrors CreateFileReturnId but returns the loaded File, or null on any failure.
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        ctx.RequestTimeout = 3600000;
                        var web = ctx.Web;

                        var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                        EnsureFolderTreeExists(folderName);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var memoryStream = new MemoryStream(bytes);

                        File file;

                        if (UseOnPrem)
                        {
                            File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                            var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            file = web.GetFileByServerRelativePath(fileResourcePath);

                            TryCheckIn(ctx, file, "Initial upload.", CheckinType.MinorCheckIn);
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }
                        else
                        {
                            if (fileUrl.EndsWith(".xlsx"))
                            {
                                fileUrl = fileUrl.Replace(".xlsx", ".pdf");
                            }

                            var fileName = fileUrl.Substring(fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1);
                            var fileInfo = new FileCreationInformation
                            {
                                Url = fileName,
                                ContentStream = memoryStream,
                                Overwrite = true
                            };

                            file = folder.Files.Add(fileInfo);
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }

                        try
                        {
                            file.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch
                        {
                            // ignored
                        }

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("New file successfully created!");
                        // The File was loaded before the major check-in, so its properties show
                        // the state just after the add or the direct save.
                        return file;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        public bool UpdateFile(string fileUrl, string filePath)
        {
            if (IsAuthenticated)
            {
                try
                {
                    var ctx = Context;
                    {
                        // The local file is opened before any server call, so a missing filePath
                        // fails first and is caught below.
                        using (var fs = new FileStream(filePath, FileMode.Open))
                        {
                            var web = ctx.Web;

                            var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                            var folderName = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

                            EnsureFolderTreeExists(folderName);

                            var folderResourcePath = ResourcePath.FromDecodedUrl(folderName);
                            var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                            var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            var file = web.GetFileByServerRelativePath(fileResourcePath);

                            // Only TimeLastModified is requested.
                            // ExecuteQueryWithIncrementalRetry(5, 30000) stands in for
                            // ExecuteQuery, and its MaximumRetryAttemptedException is handled
                            // separately below. If no file exists at fileUrl, this request fails
                            // and the method returns false.
                            ctx.Load(file, f => f.TimeLastModified);
                            ctx.ExecuteQueryWithIncrementalRetry(5, 30000);

                            var fileTimeLastModified = System.IO.File.GetLastWriteTimeUtc(filePath);
                            var serverFileTimeLastModified = file.TimeLastModified;
                            var newer = fileTimeLastModified > serverFileTimeLastModified;

                            // Unlike the array upload, a local file that is not newer while
                            // OverwriteFileIfNewer is on is reported through FileNotNewerException
                            // and a false result, not skipped silently.
                            if ((OverwriteFileIfNewer && newer) || !OverwriteFileIfNewer)
                            {
                                // The content is read only after the timestamp check passes.
                                var content = StreamToBytes(fs);
                                var memoryStream = new MemoryStream(content);

                                if (UseOnPrem)
                                {
                                    TryCheckOut(ctx, file);

                                    File.SaveBinaryDirect(ctx, fileUrl, memoryStream, true);

                                    file = web.GetFileByServerRelativePath(fileResourcePath);

                                    TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                                }
                                else
                                {
                                    // Online order is check-out, an overwriting add at the full
                                    // fileUrl, then check-in. All three are sent together by
                                    // ExecuteQueryWithIncrementalRetry below.
                                    file.CheckOut();

                                    var fileInfo = new FileCreationInformation
                                    {
                                        Url = fileUrl,
                                        ContentStream = memoryStream,
                                        Overwrite = true
                                    };

                                    file = folder.Files.Add(fileInfo);
                                    file.CheckIn("Updated.", CheckinType.MinorCheckIn);
                                    
                                    ctx.ExecuteQueryWithIncrementalRetry(5, 30000);
                                }

                                if (Password != null) Context = GetSharePointContext();
                                LogMessage("File successfully updated!");
                                return true;
                            }
                            else
                            {
                                FileNotNewerException();
                                return false;
                            }
                        }
                    }
                }
                catch (MaximumRetryAttemptedException ex)
                {
                    // When MaximumRetryAttemptedException arrives, IsAuthenticated is cleared, so
                    // later calls on this instance take the not-authenticated path.
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a missing local file or a failed server call, is
                    // logged and returns false, leaving IsAuthenticated unchanged.
                    LogErrorMessage(ex);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        #endregion
    }
}
