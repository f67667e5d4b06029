/*
 * Lists folders, items and files under a SharePoint folder, mostly through the search service and
 * in two places through list queries. The search methods share one paging loop: build a keyword
 * query with GetFileSearchQuery for a start row and a page of 500, run it with SearchExecutor, and
 * send it with context.ExecuteQuery. Each pass reads the first result table and advances by 500
 * until a page comes back empty. The folder and item methods copy each row into a result object
 * with its descendants attached, then drop duplicates and sort by Path. Every public method checks
 * IsAuthenticated first, and failures are either logged with null returned or rethrown with the
 * original message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Returns every folder whose search Path starts with folderUrl, sorted by Path. Each
        /// folder carries the other folders from the same result page that lie beneath it. On any
        /// exception it logs and returns null.
        /// </summary>
        public List<SearchResultFolder> GetFolderPathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                List<SearchResultFolder> folders = new List<SearchResultFolder>();
                try
                {
                    // Row offset of the current page; it grows by 500 after each page so the next
                    // query asks for the rows that follow.
                    int startRow = 0;
                    ClientContext context = Context;
                    {
                        // The trailing * makes the path restriction a prefix match, and
                        // IsContainer:True keeps only folders.
                        string queryText = "path:\"" + folderUrl + "\"* IsContainer:True";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // ParentLink is passed as an extra property because every row below
                            // reads row["ParentLink"].
                            KeywordQuery query = GetFileSearchQuery(context, queryText, startRow, 500, new List<string> { "ParentLink" });
                            results = searchExecutor.ExecuteQuery(query);
                            // ExecuteQuery on the searcher only queues the request; results.Value
                            // is filled once context.ExecuteQuery sends the batch, so reading it
                            // before this call fails.
                            context.ExecuteQuery();

                            // Only the first result table is read, and the page is walked in Path
                            // order. The descendant lookup below still scans the whole page, not
                            // just the rows after this one.
                            var rows = results.Value[0].ResultRows.ToList().OrderBy(x => x["Path"]);
                            foreach (IDictionary<string, object> row in rows)
                            {
                                // Name is the last segment of the full URL, so a Path ending in
                                // "/Docs/Reports" gets the Name "Reports".
                                string myPath = row["Path"].ToString();
                                string parentPath = row["ParentLink"].ToString();
                                // RelativePath and ParentRelativePath remove every occurrence of
                                // the site URL. With a site URL S and a Path of S + "/Docs/A", the
                                // relative path is "/Docs/A"; a path that does not contain S is
                                // kept whole.
                                SearchResultFolder folder = new SearchResultFolder
                                {
                                    Id = row["DocId"].ToString(),
                                    Name = System.IO.Path.GetFileName(myPath),
                                    Path = myPath,
                                    ParentPath = parentPath,
                                    ParentRelativePath = parentPath.Replace(context.Url, ""),
                                    RelativePath = myPath.Replace(context.Url, "")
                                };

                                // Any row whose Path lies below this path counts as a sub-folder,
                                // at any depth, not only direct children. Only rows from the same
                                // page are searched, so a descendant returned on a later page is
                                // listed on its own but not under this folder.
                                List<IDictionary<string, object>> subRows = results.Value[0].ResultRows
                                    .Where(x => x["Path"].ToString().StartsWith(myPath + "/") && x["Path"].ToString() != myPath)
                                    .ToList();
                                // Appending "/" to the prefix keeps siblings with longer names
                                // out: for myPath ending "/Docs/A", a path ending "/Docs/A/B" is a
                                // descendant but one ending "/Docs/AB" is not.
                                if (subRows.Any())
                                {
                                    // HasSubFolders is set only when at least one descendant was
                                    // found; otherwise it keeps whatever value SearchResultFolder
                                    // starts with.
                                    folder.HasSubFolders = true;
                                    foreach (IDictionary<string, object> subRow in subRows)
                                    {
                                        string subPath = subRow["Path"].ToString();
                                        string subParentPath = subRow["ParentLink"].ToString();
                                        SearchResultFolder subFolder = new SearchResultFolder
                                        {
                                            Id = subRow["DocId"].ToString(),
                                            Name = System.IO.Path.GetFileName(subPath),
                                            Path = subPath,
                                            ParentPath = subParentPath,
                                            ParentRelativePath = subParentPath.Replace(context.Url, ""),
                                            RelativePath = subPath.Replace(context.Url, "")
                                        };
                                        // Descendants are added flat, not nested. A grandchild
                                        // appears directly in SubFolders, and each sub-folder
                                        // object built here has no SubFolders of its own.
                                        folder.SubFolders.Add(subFolder);
                                    }
                                }
                                folders.Add(folder);
                            }
                            // Pages are requested until one comes back empty. For 1,200 folders
                            // that means pages at rows 0, 500 and 1000, plus a fourth, empty
                            // request at 1500 that ends the loop.
                            startRow += 500;
                            // Re-sorting after each page keeps the accumulated list in Path order;
                            // the final OrderBy sorts again after duplicates are dropped.
                            folders = folders.OrderBy(x => x.Path).ToList();
                        }
                        while (results.Value[0].ResultRows.Any());

                        LogMessage("Folders successfully retrieved!");
                        // The same folder can arrive on more than one page. Distinct keeps the
                        // first entry among those DistinctItemComparer treats as equal, and the
                        // result is then ordered by Path.
                        IEnumerable<SearchResultFolder> distinctFolders = folders.Distinct(new DistinctItemComparer());
                        return distinctFolders.OrderBy(x => x.Path).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a network or search error, is logged and becomes a
                    // null result, so callers must check for null.
                    LogErrorMessage(ex);
                    return null;
                }
            }
            // When not authenticated, NotAuthenticatedException is called, and if it returns, the
            // method yields null.
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Builds the same folder list from list items instead of search. Every folder returned by
        /// GetAllFolders is considered at once, so descendants are not limited to a page.
        /// </summary>
        public List<SearchResultFolder> GetFolderPathsWithListQuery(string folderUrl)
        {
            if (IsAuthenticated)
            {
                List<SearchResultFolder> folders = new List<SearchResultFolder>();
                try
                {
                    ClientContext context = Context;
                    {
                        // new Uri throws on a relative or malformed folderUrl, and the catch below
                        // logs that and returns null.
                        Uri folderUri = new Uri(folderUrl);
                        // FileRef and FileDirRef are server-relative, so the scheme and host are
                        // prefixed to form full URLs that can be compared with context.Url. The
                        // scheme is always https, and any port in folderUrl is not carried over.
                        string hostUrl = "https://" + folderUri.Host;
                        // The folder's absolute path and the list name "Documents" are handed to
                        // GetAllFolders.
                        IEnumerable<ListItem> allFolders = GetAllFolders(folderUri.AbsolutePath, "Documents");
                        // The cast reuses the sequence when it is already a list, since it is
                        // indexed and then scanned once per folder below.
                        IList<ListItem> folderItems = allFolders as IList<ListItem> ?? allFolders.ToList();
                        int count = folderItems.Count();
                        for (int i = 0; i < count; i++)
                        {
                            // FieldValuesAsText supplies text values, so FileRef is read as a
                            // string such as "/Docs/A".
                            string myPath = hostUrl + folderItems[i].FieldValuesAsText["FileRef"];
                            string parentPath = hostUrl + folderItems[i].FieldValuesAsText["FileDirRef"];
                            SearchResultFolder folder = new SearchResultFolder
                            {
                                Id = folderItems[i].FieldValuesAsText["UniqueId"],
                                Name = System.IO.Path.GetFileName(myPath),
                                Path = myPath,
                                ParentPath = parentPath,
                                ParentRelativePath = parentPath.Replace(context.Url, ""),
                                RelativePath = myPath.Replace(context.Url, "")
                            };

                            // Every folder whose full path lies below this one, at any depth,
                            // counts as a sub-folder. Because the whole list is in memory, this is
                            // not limited to a page.
                            List<ListItem> subItems = folderItems
                                .Where(x => (hostUrl + x.FieldValuesAsText["FileRef"]).StartsWith(myPath + "/") && (hostUrl + x.FieldValuesAsText["FileRef"]) != myPath)
                                .ToList();
                            // The descendant scan covers every folder for each folder, so work
                            // grows with the square of the count: 1,000 folders mean about a
                            // million path comparisons.
                            if (subItems.Any())
                            {
                                folder.HasSubFolders = true;
                                foreach (ListItem subItem in subItems)
                                {
                                    string subPath = hostUrl + subItem.FieldValuesAsText["FileRef"];
                                    string subParentPath = hostUrl + subItem.FieldValuesAsText["FileDirRef"];
                                    SearchResultFolder subFolder = new SearchResultFolder
                                    {
                                        Id = subItem.FieldValuesAsText["UniqueId"],
                                        Name = System.IO.Path.GetFileName(subPath),
                                        Path = subPath,
                                        ParentPath = subParentPath,
                                        ParentRelativePath = subParentPath.Replace(context.Url, ""),
                                        RelativePath = subPath.Replace(context.Url, "")
                                    };
                                    folder.SubFolders.Add(subFolder);
                                }
                            }
                            folders.Add(folder);
                        }

                        LogMessage("Folders successfully retrieved!");
                        // Duplicates collapse to the first entry DistinctItemComparer treats as
                        // equal, then the list is sorted by Path, matching the search version's
                        // output order.
                        IEnumerable<SearchResultFolder> distinctFolders = folders.Distinct(new DistinctItemComparer());
                        return distinctFolders.OrderBy(x => x.Path).ToList();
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

        /// <summary>
        /// Returns files and folders under folderUrl as SearchResultItem objects. Each item holds
        /// the other rows on its page that lie beneath it, plus an IsContainer flag copied as text.
        /// </summary>
        public List<SearchResultItem> GetAllItemsPathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                List<SearchResultItem> items = new List<SearchResultItem>();
                try
                {
                    int startRow = 0;
                    ClientContext context = Context;
                    {
                        // folderUrl is path-encoded before it goes into the query, unlike in the
                        // folder methods above, which pass it unchanged.
                        folderUrl = Microsoft.SharePoint.Client.Utilities.HttpUtility.UrlPathEncode(folderUrl, false);
                        string queryText = "path:\"" + folderUrl + "\"*";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // IsContainer is requested along with ParentLink so each item can
                            // record whether it is a folder.
                            KeywordQuery query = GetFileSearchQuery(context, queryText, startRow, 500, new List<string> { "ParentLink", "IsContainer" });
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();

                            var rows = results.Value[0].ResultRows.ToList().OrderBy(x => x["Path"]);
                            foreach (IDictionary<string, object> row in rows)
                            {
                                string myPath = row["Path"].ToString();
                                string parentPath = row["ParentLink"].ToString();
                                // IsContainer is kept as the text returned by search, not parsed
                                // into a bool.
                                string isContainer = row["IsContainer"].ToString();
                                SearchResultItem item = new SearchResultItem
                                {
                                    Id = row["DocId"].ToString(),
                                    Name = System.IO.Path.GetFileName(myPath),
                                    Path = myPath,
                                    ParentPath = parentPath,
                                    IsContainer = isContainer
                                };

                                // This query is not restricted to containers, so descendants
                                // include files as well as folders. subRows is a lazy query,
                                // evaluated once by Any and again by the foreach.
                                IEnumerable<IDictionary<string, object>> subRows = results.Value[0].ResultRows
                                    .Where(x => x["Path"].ToString().StartsWith(myPath + "/") && x["Path"].ToString() != myPath);
                                if (subRows.Any())
                                {
                                    item.HasSubFolders = true;
                                    foreach (IDictionary<string, object> subRow in subRows)
                                    {
                                        string subPath = subRow["Path"].ToString();
                                        string subParentPath = subRow["ParentLink"].ToString();
                                        string subIsContainer = subRow["IsContainer"].ToString();
                                        SearchResultItem subItem = new SearchResultItem
                                        {
                                            Id = subRow["DocId"].ToString(),
                                            Name = System.IO.Path.GetFileName(subPath),
                                            Path = subPath,
                                            ParentPath = subParentPath,
                                            IsContainer = subIsContainer
                                        };
                                        item.SubFolders.Add(subItem);
                                    }
                                }
                                items.Add(item);
                            }
                            // Same stopping rule as the folder search: the loop ends after the
                            // first empty page.
                            startRow += 500;
                            items = items.OrderBy(x => x.Path).ToList();
                        }
                        while (results.Value[0].ResultRows.Any());

                        LogMessage("Items successfully retrieved!");
                        // Duplicates across pages collapse to the first entry
                        // DistinctItemComparerItem treats as equal, before the final sort by Path.
                        IEnumerable<SearchResultItem> distinctItems = items.Distinct(new DistinctItemComparerItem());
                        return distinctItems.OrderBy(x => x.Path).ToList();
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

        /// <summary>
        /// Builds a nested tree in place. Each entry in returnResults whose ParentPath exactly
        /// equals item.Path is added to item.SubFolders and then given its own children the same
        /// way. The same item instance is returned, and calling this again on a filled item appends
        /// the children a second time.
        /// </summary>
        private SearchResultFolder ProcessTreeItem(SearchResultFolder item, List<SearchResultFolder> returnResults)
        {
            // Matching is exact string equality, so a ParentPath that differs in case or in a
            // trailing slash does not link to its parent.
            List<SearchResultFolder> children = returnResults.Where(x => x.ParentPath == item.Path).ToList();
            if (children.Any())
            {
                item.HasSubFolders = true;
                foreach (SearchResultFolder child in children)
                {
                    item.SubFolders.Add(child);
                    ProcessTreeItem(child, returnResults);
                }
            }
            return item;
        }

        /// <summary>
        /// Returns full URLs of documents under folderUrl across all pages, without removing
        /// duplicates or sorting.
        /// </summary>
        public List<string> GetFilePathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                List<string> paths = new List<string>();
                try
                {
                    int startRow = 0;
                    ClientContext context = Context;
                    {
                        // IsDocument:True limits results to files, so folders are excluded.
                        string queryText = "path:\"" + folderUrl + "\"* IsDocument:True";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // Passing null asks for no extra properties, and only Path is read
                            // from each row.
                            KeywordQuery query = GetFileSearchQuery(context, queryText, startRow, 500, null);
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();
                            // The as cast yields null for a Path that is not a string, and the
                            // filter drops those rows along with empty ones.
                            paths.AddRange(results.Value[0].ResultRows
                                .Select(resultRow => resultRow["Path"] as string)
                                .Where(path => !string.IsNullOrEmpty(path)));
                            startRow += 500;
                        }
                        while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                        return paths;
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

        /// <summary>
        /// Collects the path and size of every document under baseFolderUrl, starting at the
        /// caller's startRow. Only paths that begin with actualfolderUrl are kept, and errors are
        /// rethrown rather than logged.
        /// </summary>
        public List<KeyValuePair<string, long>> GetFilePathsWithSearch(string baseFolderUrl, string actualfolderUrl, int startRow)
        {
            if (IsAuthenticated)
            {
                List<KeyValuePair<string, long>> files = new List<KeyValuePair<string, long>>();
                try
                {
                    ClientContext context = Context;
                    {
                        int rowLimit = 500;
                        // Search runs on the broader baseFolderUrl; narrowing to actualfolderUrl
                        // happens in memory after all pages are read.
                        string queryText = "path:\"" + baseFolderUrl + "\"* IsDocument:True";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            KeywordQuery query = GetFileSearchQuery(context, queryText, startRow, rowLimit, null);
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();
                            IEnumerable<IDictionary<string, object>> rows = results.Value[0].ResultRows;
                            foreach (IDictionary<string, object> row in rows)
                            {
                                string path = row["Path"].ToString();
                                // Size is read as long, so files over 2 GiB do not overflow.
                                long size = Convert.ToInt64(row["Size"]);
                                files.Add(new KeyValuePair<string, long>(path, size));
                            }
                            startRow += rowLimit;
                        }
                        while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                        // The prefix test ignores case under the invariant culture, and no "/" is
                        // appended. With actualfolderUrl ending "/docs/a", paths ending
                        // "/Docs/A/report.docx" and "/Docs/AB.docx" are both kept.
                        return files
                            .Where(x => x.Key.StartsWith(actualfolderUrl, true, CultureInfo.InvariantCulture))
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown as a plain Exception carrying only the message, so
                    // callers see neither the original exception type nor its inner exception.
                    throw new Exception(ex.Message);
                }
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Like the previous overload, but extraQueryText is appended to the query. Each file comes
        /// back as a Triplet of path (First), size (Second), and a list of name/value pairs for
        /// extraPropertiesToReturn (Third).
        /// </summary>
        public List<Triplet> GetFilePathsWithSearch(string baseFolderUrl, string actualFolderUrl, int startRow, string extraQueryText, List<string> extraPropertiesToReturn)
        {
            if (IsAuthenticated)
            {
                List<Triplet> files = new List<Triplet>();
                try
                {
                    ClientContext context = Context;
                    {
                        int rowLimit = 500;
                        // extraQueryText is joined with no separator, so it must begin with a
                        // space to form a separate query term.
                        string queryText = "path:\"" + baseFolderUrl + "\"* IsDocument:True" + extraQueryText;
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // The extra property names go into the query so each row contains them
                            // for the lookup below.
                            KeywordQuery query = GetFileSearchQuery(context, queryText, startRow, rowLimit, extraPropertiesToReturn);
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();
                            IEnumerable<IDictionary<string, object>> rows = results.Value[0].ResultRows;
                            foreach (IDictionary<string, object> row in rows)
                            {
                                List<KeyValuePair<string, object>> extraProperties = new List<KeyValuePair<string, object>>();
                                // This loop runs for every row, so extraPropertiesToReturn must
                                // not be null; a null list throws here, and the catch rethrows the
                                // message. An empty list gives each file an empty property list.
                                foreach (string propertyName in extraPropertiesToReturn)
                                {
                                    // Pairs keep the order of extraPropertiesToReturn, and each
                                    // value is whatever object search returned for that property.
                                    object propertyValue = row[propertyName];
                                    extraProperties.Add(new KeyValuePair<string, object>(propertyName, propertyValue));
                                }
                                string path = row["Path"].ToString();
                                // Size is read as long, so files over 2 GiB do not overflow.
                                long size = Convert.ToInt64(row["Size"]);
                                files.Add(new Triplet(path, size, extraProperties));
                            }
                            startRow += rowLimit;
                        }
                        while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                        // Triplet.First holds the path, so this is the same case-insensitive
                        // prefix test as in the previous overload.
                        return files
                            .Where(x => x.First.ToString().StartsWith(actualFolderUrl, true, CultureInfo.InvariantCulture))
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Returns files under folderRelativeUrl in the named list, newest Modified first, each
        /// with its full URL, size and modified time.
        /// </summary>
        public List<KeyValuePair<string, SizeDateKeyObject>> GetFilePathsMostRecent(string siteUrl, string folderRelativeUrl, string listName, string searchFor)
        {
            if (IsAuthenticated)
            {
                List<KeyValuePair<string, SizeDateKeyObject>> files = new List<KeyValuePair<string, SizeDateKeyObject>>();
                try
                {
                    ClientContext context = Context;
                    {
                        // RecursiveAll descends into subfolders, and FSObjType 0 keeps files and
                        // drops folders. With descending Modified order, RowLimit 50 and a single
                        // request, only the 50 most recently modified files are returned.
                        string viewXml = @"<View Scope='RecursiveAll'>  
                            <RowLimit>50</RowLimit>
                            <Query> 
                                <Where>
                                    <Eq>
                                        <FieldRef Name='FSObjType' />
                                        <Value Type='Integer'>0</Value>
                                    </Eq>
                                </Where>
                                <OrderBy>
                                    <FieldRef Name='Modified' Ascending='FALSE'/>
                                </OrderBy> 
                            </Query> 
                           <QueryOptions>
                              <ViewAttributes Scope='RecursiveAll' />
                           </QueryOptions>
                            <ViewFields>
                                <FieldRef Name='FileLeafRef' />
                                <FieldRef Name='Title' />
                                <FieldRef Name='ID' />
                                <FieldRef Name='FileRef' />
                                <FieldRef Name='Created' />
                                <FieldRef Name='Modified' />
                                <FieldRef Name='File_x0020_Size' />
                            </ViewFields> 
                        </View>";
                        CamlQuery camlQuery = new CamlQuery();
                        // FolderServerRelativeUrl scopes the query to this folder, so
                        // folderRelativeUrl is a server-relative path.
                        camlQuery.FolderServerRelativeUrl = folderRelativeUrl;
                        camlQuery.ViewXml = viewXml;
                        List list = GetListByName(listName);
                        ListItemCollection listItems = list.GetItems(camlQuery);
                        // Only the collection is loaded; the fields named in ViewFields are what
                        // each item offers afterwards.
                        context.Load(listItems);
                        context.ExecuteQuery();
                        LogMessage("Files successfully retrieved!");
                        foreach (ListItem listItem in listItems)
                        {
                            // FileRef is server-relative, so with siteUrl S and FileRef
                            // "/Docs/a.txt" the path is S + "/Docs/a.txt". A siteUrl that already
                            // ends in the site path would repeat it.
                            string path = siteUrl + listItem["FileRef"].ToString();
                            // A missing File_x0020_Size becomes 0.
                            long size = Convert.ToInt64(listItem["File_x0020_Size"]);
                            DateTime modified = Convert.ToDateTime(listItem["Modified"]);
                            files.Add(new KeyValuePair<string, SizeDateKeyObject>(path, new SizeDateKeyObject(size, modified)));
                        }
                        // Entries keep the CAML order, newest Modified first.
                        return files;
                    }
                }
                catch (Exception ex)
                {
                    // As in the search overloads, only the message survives the rethrow.
                    throw new Exception(ex.Message);
                }
            }
            NotAuthenticatedException();
            return null;
        }
    }
}
