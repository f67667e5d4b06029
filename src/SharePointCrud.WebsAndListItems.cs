/*
 * Wraps SharePoint client object model calls for sites, sub-webs, list items, one wiki page and
 * task lists as public methods on the shared SharePointCrud instance. Each instance method checks
 * IsAuthenticated, reads the shared Context, queues requests on it and sends them with
 * ExecuteQuery. It then logs success through LogMessage; on any exception it passes the exception
 * to CustomFileException and returns null or false. Methods that change data replace Context with
 * the value from GetSharePointContext after their last ExecuteQuery, so objects they return stay
 * tied to the previous context. The paged readers loop on ListItemCollectionPosition, one round
 * trip per 5000-row batch, until the server reports no further position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search;
using Microsoft.SharePoint.Client.Search.Query;

namespace SharePointCrudLibrary
{
  public partial class SharePointCrud
  {    
    /// <summary>
    /// Loads the site collection of the current Context with its default scalar properties in one
    /// ExecuteQuery and returns it, or null when an exception is caught.
    /// </summary>
    public Site GetSite()
    {
      if (IsAuthenticated)
      {
        try
        {
          // Only the already-loaded properties of the returned site can be read.
          ClientContext sharepointContext = Context;
          {            
            var site = sharepointContext.Site;

            // Load only queues the request; the site's properties are filled in by the following
            // ExecuteQuery and cannot be read before it.
            sharepointContext.Load(site);
            sharepointContext.ExecuteQuery();

            LogMessage("Current site successfully retrieved!");
            return site;
          }
        }
        catch (Exception ex)
        {
          // Any failure, including a server error raised by ExecuteQuery, goes to
          // CustomFileException, and the caller gets null rather than an exception.
          CustomFileException(ex);
          return null;
        }
      }
      // When IsAuthenticated is false the try block is skipped; NotAuthenticatedException is
      // called and, if it returns, the result is null. The other instance methods here use the
      // same branch.
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Loads and returns the Site of the current Context, with the same round trip and error
    /// handling as GetSite.
    /// </summary>
    public Site GetSiteByUrl(string url)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var site = sharepointContext.Site;

            sharepointContext.Load(site);
            sharepointContext.ExecuteQuery();

            LogMessage("Current site successfully retrieved!");
            return site;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Returns the Web that Context points at, after one ExecuteQuery fills its default properties.
    /// </summary>
    public Web GetWeb()
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;

            sharepointContext.Load(web);
            sharepointContext.ExecuteQuery();

            LogMessage("Current site successfully retrieved!");
            return web;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }        
      }
      NotAuthenticatedException();
      return null;
    }

    public WebCollection GetWebs()
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {            
            // Get the sub site information from server
            var webs = sharepointContext.Web.Webs;

            // Web.Webs holds only the immediate child webs of the current web, so deeper
            // descendants are not part of the returned collection.
            sharepointContext.Load(webs);
            sharepointContext.ExecuteQuery();

            LogMessage("Sub sites successfully retrieved!");
            return webs;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    public bool CreateWeb(WebCreationInformation siteCreateParameters)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {            
            // Create sub site
            var webs = sharepointContext.Web.Webs;
            // Add only queues the creation; nothing exists on the server until the ExecuteQuery
            // below succeeds, and a rejected request surfaces there as an exception that ends in
            // false. The Web that Add returns is not kept, so callers learn only success or
            // failure.
            webs.Add(siteCreateParameters);
            sharepointContext.ExecuteQuery();

            // Reset context
            Context = GetSharePointContext();

            LogMessage("Sub site successfully created!");
            return true;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return false;
        }
      }
      NotAuthenticatedException();
      return false;
    }

    public bool DeleteWeb(string webUrl)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            // Get the sub site information from server
            var web = sharepointContext.Site.OpenWeb(webUrl);

            // Delete site
            web.DeleteObject();
            // OpenWeb resolves webUrl on the server in the same batch as the delete, so a URL that
            // names no web fails here and the method returns false.
            sharepointContext.ExecuteQuery();

            // Reset context
            Context = GetSharePointContext();

            LogMessage("Sub site successfully deleted!");
            return true;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return false;
        }
      }
      NotAuthenticatedException();
      return false;
    }

    /// <summary>
    /// The list is addressed by its GUID, and queryOptions becomes the CAML ViewXml verbatim, so
    /// filtering, ordering, scope and row limit all come from the caller's XML; the whole result is
    /// loaded in one request without paging.
    /// </summary>
    public ListItemCollection GetListItems(Guid listGuid, string queryOptions = "")
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var query = new CamlQuery { ViewXml = queryOptions };
            var items = web.Lists.GetById(listGuid).GetItems(query);

            sharepointContext.Load(items);
            sharepointContext.ExecuteQuery();

            LogMessage("List Items successfully retrieved!");
            return items;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    public ListItemCollection GetListItemsRecursive(Guid listGuid, string folderRelUrl, string queryOptions = "")
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var query = new CamlQuery { ViewXml = queryOptions };
            // FolderServerRelativeUrl limits the query to that folder; whether sub-folders are
            // included depends on the Scope attribute in queryOptions.
            query.FolderServerRelativeUrl = folderRelUrl;
            var items = web.Lists.GetById(listGuid).GetItems(query);

            sharepointContext.Load(items);
            sharepointContext.ExecuteQuery();

            LogMessage("List Items successfully retrieved!");
            return items;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }


    /// <summary>
    /// Collects, across pages, the rows under folderRelUrl at any depth whose ContentTypeId begins
    /// with the fixed prefix in the filter, sorted by ID.
    /// </summary>
    public List<ListItem> GetListItemsRecursivePaged(Guid listGuid, string folderRelUrl)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var list = new List<ListItem>();
            var olist = web.Lists.GetById(listGuid);
            // A null position asks for the first page; after each batch the server-provided
            // position is fed back, so the next query continues where the last one stopped.
            ListItemCollectionPosition itemPosition = null;
            do
            {
              var query = new CamlQuery();
              query.ListItemCollectionPosition = itemPosition;
              query.FolderServerRelativeUrl = folderRelUrl;
              // Scope='RecursiveAll' descends into every sub-folder, the BeginsWith filter keeps
              // only rows with the given ContentTypeId prefix, and ordering by ID with
              // Override='TRUE' gives a stable sequence across pages; RowLimit caps each batch at
              // 5000 rows.
              query.ViewXml = "<View Scope='RecursiveAll'><Query><Where><BeginsWith><FieldRef Name='ContentTypeId' /><Value Type='ContentTypeId'>0x0120</Value></BeginsWith></Where><OrderBy Override='TRUE'><FieldRef Name='ID' Ascending='TRUE' /></OrderBy></Query><RowLimit>5000</RowLimit></View>";
              var listItems = olist.GetItems(query);
              sharepointContext.Load(listItems);
              sharepointContext.ExecuteQuery();
              // The position comes back null once the last batch is returned, which ends the
              // do-while; for example, 12000 matching rows take three round trips of 5000, 5000
              // and 2000.
              itemPosition = listItems.ListItemCollectionPosition;
              // Rows are copied into a plain List so that every page ends up in one result.
              foreach (var item in listItems)
              {
                list.Add(item);
              }
            } while (itemPosition != null);

            LogMessage("List Items successfully retrieved!");
            return list;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Reads the list in batches of 5000, loading Title plus the names in includeFields; the view
    /// has no Scope attribute, so it covers the root folder only.
    /// </summary>
    public List<ListItem> GetListItemsPaged(Guid listGuid, List<string> includeFields)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var list = new List<ListItem>();
            var olist = web.Lists.GetById(listGuid);
            ListItemCollectionPosition itemPosition = null;
            do
            {
              var query = new CamlQuery();
              query.ListItemCollectionPosition = itemPosition;
              // Field names are placed into the XML as given: with includeFields of Status and
              // Owner the ViewFields become Title, Status, Owner. An empty list yields Title
              // alone, and a null list throws inside the loop and ends in a null result.
              var singleFields = "";
              foreach (var field in includeFields)
              {
                singleFields += "<FieldRef Name='" + field + "'/>";
              }
              var viewfields = "<View><ViewFields><FieldRef Name='Title'/>" + singleFields + "</ViewFields><RowLimit>5000</RowLimit></View>";
              query.ViewXml = viewfields;
              var listItems = olist.GetItems(query);
              sharepointContext.Load(listItems);
              sharepointContext.ExecuteQuery();
              itemPosition = listItems.ListItemCollectionPosition;
              foreach (var item in listItems)
              {
                list.Add(item);
              }
            } while (itemPosition != null);

            LogMessage("List Items successfully retrieved!");
            return list;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Turns each field of the collection into a retrieval expression l =&gt; l[name], leaving out
    /// the internal names in the fixed list, so the array fits the retrievals argument of
    /// ClientContext.Load and fetches only the remaining fields. The fields' InternalName must
    /// already be loaded, or reading it throws.
    /// </summary>
    public static Expression<Func<ListItem, object>>[] ExcludeSystemFieldsExpressions(FieldCollection fields)
    {
      var excludedFields = new List<String>() { "ContentTypeId", "_ModerationComments", "File_x0020_Type", "ContentType", "Modified", "Created", "Author", "Editor", "_HasCopyDestinations", "_CopySource", "owshiddenversion", "WorkflowVersion", "_UIVersion", "_UIVersionString", "Attachments", "_ModerationStatus", "Edit", "LinkTitleNoMenu", "LinkTitle", "LinkTitle2", "SelectTitle", "InstanceID", "Order", "GUID", "WorkflowInstanceID", "FileRef", "FileDirRef", "Last_x0020_Modified", "Created_x0020_Date", "FSObjType", "SortBehavior", "PermMask", "FileLeafRef", "UniqueId", "SyncClientId", "ProgId", "ScopeId", "HTML_x0020_File_x0020_Type", "_EditMenuTableStart", "_EditMenuTableStart2", "_EditMenuTableEnd", "LinkFilenameNoMenu", "LinkFilename", "LinkFilename2", "DocIcon", "ServerUrl", "EncodedAbsUrl", "BaseName", "MetaInfo", "_Level", "_IsCurrentVersion", "ItemChildCount", "FolderChildCount", "Restricted", "OriginatorId", "NoExecute", "AppAuthor", "AppEditor", "SMTotalSize", "SMLastModifiedDate", "SMTotalFileStreamSize", "SMTotalFileCount" };
      
      var listFieldsExpressions = new List<System.Linq.Expressions.Expression<Func<ListItem, object>>>();

      foreach (var fld in fields)
      {
        var internalName = fld.InternalName;

        // List.Contains uses ordinal, case-sensitive string equality, so only exact internal names
        // are excluded.
        if (excludedFields.Contains(internalName) == false)
        {
          // internalName is declared inside the loop, so each lambda captures its own variable and
          // every expression indexes a different field.
          listFieldsExpressions.Add(l => l[internalName]);
        }
      }

      return listFieldsExpressions.ToArray();
    }

    /// <summary>
    /// Uses the same batching and field selection as GetListItemsPaged, but Scope='RecursiveAll' in
    /// the view also returns items and folders from every sub-folder.
    /// </summary>
    public List<ListItem> GetListItemsPagedDeep(Guid listGuid, List<string> includeFields)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var list = new List<ListItem>();
            var olist = web.Lists.GetById(listGuid);
            ListItemCollectionPosition itemPosition = null;
            do
            {
              var query = new CamlQuery();
              query.ListItemCollectionPosition = itemPosition;
              var singleFields = "";
              foreach (var field in includeFields)
              {
                singleFields += "<FieldRef Name='" + field + "'/>";
              }
              var viewfields = "<View Scope='RecursiveAll'><ViewFields><FieldRef Name='Title'/>" + singleFields + "</ViewFields><RowLimit>5000</RowLimit></View>";
              query.ViewXml = viewfields;
              var listItems = olist.GetItems(query);
              sharepointContext.Load(listItems);
              sharepointContext.ExecuteQuery();
              itemPosition = listItems.ListItemCollectionPosition;
              foreach (var item in listItems)
              {
                list.Add(item);
              }
            } while (itemPosition != null);

            LogMessage("List Items successfully retrieved!");
            return list;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }



    /// <summary>
    /// GetItemById is resolved on the server in the single ExecuteQuery, so an ID not present in
    /// the list raises there and the method returns null.
    /// </summary>
    public ListItem GetListItem(Guid listGuid, int listItemId)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var listItem = web.Lists.GetById(listGuid).GetItemById(listItemId);

            sharepointContext.Load(listItem);
            sharepointContext.ExecuteQuery();

            LogMessage("List Items successfully retrieved!");
            return listItem;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Builds a new item on the server from a template ListItem. The template's object type and
    /// Title set the creation info, then every entry of its FieldValues is copied onto the new item
    /// before one ExecuteQuery saves and loads it.
    /// </summary>
    public ListItem CreateListItem(Guid listGuid, ListItem listItem)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var olist = web.Lists.GetById(listGuid);
            // LeafName comes from the template's Title; a null Title makes ToString throw, which
            // the catch turns into a null result.
            var listItemCreationInformation = new ListItemCreationInformation()
            {
              UnderlyingObjectType = listItem.FileSystemObjectType,
              LeafName = listItem["Title"].ToString()
            };
            var nativeItem = olist.AddItem(listItemCreationInformation);

            // All FieldValues are copied as they are, so any value the server refuses fails the
            // whole request and the method returns null.
            foreach (var fieldValue in listItem.FieldValues)
            {
              nativeItem[fieldValue.Key] = fieldValue.Value;
            }

            // Update queues the field writes and Load asks for the new item back, so after
            // ExecuteQuery the returned item carries its server-side values.
            nativeItem.Update();
            sharepointContext.Load(nativeItem);
            sharepointContext.ExecuteQuery();

            // A fresh context is created before leaving, for later calls on this instance.
            Context = GetSharePointContext();

            LogMessage("List Item successfully created!");
            // nativeItem stays tied to the ClientContext that was current before the reset above.
            return nativeItem;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// Queues one AddItem, field copy, Update and Load per template and sends them all in a single
    /// ExecuteQuery, so one round trip covers the whole list and an error anywhere in it returns
    /// null.
    /// </summary>
    public List<ListItem> CreateListItems(Guid listGuid, List<ListItem> listItems)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var olist = web.Lists.GetById(listGuid);
            foreach (var listItem in listItems)
            {
              var listItemCreationInformation = new ListItemCreationInformation()
              {
                UnderlyingObjectType = listItem.FileSystemObjectType,
                LeafName = listItem["Title"].ToString()
              };
              var nativeItem = olist.AddItem(listItemCreationInformation);

              foreach (var fieldValue in listItem.FieldValues)
              {
                nativeItem[fieldValue.Key] = fieldValue.Value;
              }

              nativeItem.Update();
              sharepointContext.Load(nativeItem);
            }
            sharepointContext.ExecuteQuery();

            Context = GetSharePointContext();

            LogMessage("List Item successfully created!");
            // The result is the listItems argument itself; the newly created items built in the
            // loop are not collected.
            return listItems;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// The target item is addressed by ID without a prior load; only the values chosen below are
    /// written, and other fields keep their server values.
    /// </summary>
    public ListItem UpdateListItem(Guid listGuid, int listItemId, ListItem listItem, String[] fieldsToUpdate)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var olist = web.Lists.GetById(listGuid);
            var nativeItem = olist.GetItemById(listItemId);

            // ToList takes a snapshot of the template's FieldValues before the copy loop.
            foreach (KeyValuePair<String, Object> fieldValue in listItem.FieldValues.ToList())
            {
              
              // A null fieldsToUpdate copies every field; otherwise a key is written only if it
              // appears in the array with exact case. For example, an array holding only Title
              // updates Title and skips Status even when both are present.
              if (fieldsToUpdate == null || fieldsToUpdate.Contains(fieldValue.Key))
              {
                if (fieldValue.Value is FieldUrlValue)
                {
                  // URL field values are written whole, as a FieldUrlValue with its Url and
                  // Description.
                  nativeItem[fieldValue.Key] = (FieldUrlValue)fieldValue.Value;
                }
                else
                {
                  nativeItem[fieldValue.Key] = fieldValue.Value;
                }
              }
            }

            // One ExecuteQuery saves the changes and reloads the item, so the returned object
            // shows the values after the update.
            nativeItem.Update();
            sharepointContext.Load(nativeItem);
            sharepointContext.ExecuteQuery();

            Context = GetSharePointContext();

            LogMessage("List Item successfully updated!");
            return nativeItem;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }

    /// <summary>
    /// DeleteObject removes the item permanently rather than sending it to the recycle bin;
    /// RecycleListItem below is the recoverable alternative.
    /// </summary>
    public bool DeleteListItem(Guid listGuid, int listItemId)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var olist = web.Lists.GetById(listGuid);
            var nativeItem = olist.GetItemById(listItemId);
            nativeItem.DeleteObject();
            sharepointContext.ExecuteQuery();

            Context = GetSharePointContext();

            LogMessage("List Item successfully deleted!");
            return true;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return false;
        }
      }
      NotAuthenticatedException();
      return false;
    }

    public bool RecycleListItem(Guid listGuid, int listItemId)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            var olist = web.Lists.GetById(listGuid);
            var nativeItem = olist.GetItemById(listItemId);
            // Recycle moves the item to the site's recycle bin, from which it can be restored.
            nativeItem.Recycle();
            sharepointContext.ExecuteQuery();

            Context = GetSharePointContext();

            LogMessage("List Item successfully recycled!");
            return true;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return false;
        }
      }
      NotAuthenticatedException();
      return false;
    }

    /// <summary>
    /// Creates a wiki page in the library titled libraryName from a local HTML file. The order is:
    /// read and trim the file, locate the library folder, check for an existing page, optionally
    /// delete it, add a wiki template file, then write the trimmed HTML into its WikiField. Each
    /// step is its own ExecuteQuery, so a failure midway can leave an earlier step applied, such as
    /// a deleted old page.
    /// </summary>
    public bool CreateWikiPage(string libraryName, string pageName, string filePath, bool overwriteIfExist = false)
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            // Get local file's content into the add the new asset page
            StringBuilder pageContent = new StringBuilder();

            // A missing file is reported through CustomFileException and ends the call with false
            // before anything is sent to SharePoint.
            if (!System.IO.File.Exists(filePath))
            {
              CustomFileException(new Exception("file not found"));
              return false;
            }

            using (StreamReader sr = System.IO.File.OpenText(filePath))
            {            
                string s = string.Empty;
                // ReadLine drops line breaks, so the lines are joined with nothing between them.
                while ((s = sr.ReadLine()) != null)
                {
                    pageContent.Append(s);
                }                
            }
         
            // Editing content to get clean text because of SPO limitation for editing WIKI page.
            // The SharePoint content does not start nor end with the body tag and has some extra tags before and after it,
            // so the string is cut from the opening body tag up to the closing html tag.
            var content = pageContent.ToString();
            // The kept text runs from the first "<body" up to, but not including, the last
            // "</html>". For "<html><body>x</body></html>", startIndex is 6, endIndex is 20 and
            // length is 14, giving "<body>x</body>". If either marker is missing or they are out
            // of order, Substring throws and the method returns false.
            var startIndex = content.IndexOf("<body");
            var endIndex = content.LastIndexOf("</html>");            
            var length = endIndex - startIndex;            
            
            content = content.Substring(startIndex, length);
                        

            // Get reference to the site Web and list to create the WIKI page in
            var web = sharepointContext.Web;
            // GetByTitle matches the library's display title, not its URL.
            var list = web.Lists.GetByTitle(libraryName);

            // Get reference to the library's root folder in order to get the path of the library to create the file path for the new page                                                
            sharepointContext.Load(list.RootFolder, f => f.ServerRelativeUrl);
            // Only ServerRelativeUrl of the root folder is requested, which is enough to build the
            // page path.
            sharepointContext.ExecuteQuery();
            var listLibPath = list.RootFolder.ServerRelativeUrl;

            // Check if the WIKI page already exists in the library
            var filePagePath = String.Format("{0}/{1}", listLibPath, pageName);
            // The path is the folder URL, a slash and pageName; for example,
            // "/sites/team/SitePages" and "Home.aspx" give "/sites/team/SitePages/Home.aspx".
            var wikiPage = web.GetFileByServerRelativeUrl(filePagePath);
            sharepointContext.Load(wikiPage, f => f.Exists);
            sharepointContext.ExecuteQuery();

            // With overwriteIfExist false, an existing page stops the call with false; with true,
            // the page is deleted in its own round trip before the new one is added.
            if (wikiPage.Exists)
            {
              // We are done processing if we aren't supposed to overwrite the file and it exists
              if (!overwriteIfExist)
              {
                CustomFileException(new Exception("file already exists"));
                return false;
              }
              else
              {
                // Delete the file from the library if it exists so that we can create a new one with the same name
                wikiPage.DeleteObject();
                sharepointContext.ExecuteQuery();
              }
            }

            // Create the new asset page as a WIKI page in the library
            var page = list.RootFolder.Files.AddTemplateFile(filePagePath, TemplateFileType.WikiPage);
            // AddTemplateFile creates a page of the wiki template type at filePagePath.
            sharepointContext.Load(page);
            sharepointContext.ExecuteQuery();

            // Set the contents of the WIKI page
            sharepointContext.Load(wikiPage, f => f.ListItemAllFields);
            // wikiPage was obtained by URL before the new file existed; it still points at
            // filePagePath, which now names the new page, so its ListItemAllFields is the new
            // page's list item.
            sharepointContext.ExecuteQuery();
            var item = wikiPage.ListItemAllFields;
            // WikiField receives the trimmed HTML from the body tag onward, replacing the
            // template's content.
            item["WikiField"] = content;

            item.Update();
            sharepointContext.ExecuteQuery();

            Context = GetSharePointContext();

            LogMessage("Wiki page successfully created!");
            return true;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return false;
        }
      }
      NotAuthenticatedException();
      return false;
    }

    /// <summary>
    /// Finds a list under the web's Lists path by name and runs the caller's CAML on it, using
    /// separate round trips for the web URL, the list and then the items.
    /// </summary>
    public ListItemCollection GetTasks(string taskFolderName, string queryOptions = "")
    {
      if (IsAuthenticated)
      {
        try
        {
          ClientContext sharepointContext = Context;
          {
            var web = sharepointContext.Web;
            sharepointContext.Load(web);
            sharepointContext.ExecuteQuery();

            // The list path is the web's server-relative URL, then "/Lists/", then taskFolderName;
            // for example, "/sites/team" and "Tasks" give "/sites/team/Lists/Tasks", so the name
            // is the list's URL segment rather than its title.
            var list = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
            sharepointContext.Load(list);
            sharepointContext.ExecuteQuery();

            this.GetList(list.Id);
            var query = new CamlQuery { ViewXml = queryOptions };
            // Items are queried by the Id just loaded, with queryOptions used as the ViewXml
            // exactly as in GetListItems.
            var items = web.Lists.GetById(list.Id).GetItems(query);

            sharepointContext.Load(items);
            sharepointContext.ExecuteQuery();

            LogMessage("Tasks successfully retrieved!");
            return items;
          }
        }
        catch (Exception ex)
        {
          CustomFileException(ex);
          return null;
        }
      }
      NotAuthenticatedException();
      return null;
    }
  }  
}
