using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Retrieves a list of file paths with set folderUrl parameter and Most Recent Query Search.
        /// </summary>
        /// <param name="baseFolderUrl">The base folder url from SharePoint.</param>
        /// <param name="actualfolderUrl">The folder url to search in.</param>
        /// <param name="startRow">The starting row of the result set.</param>
        /// <param name="limitResultSet">The maximum number of files to return.</param>
        /// <param name="fileNameFilter">The filter applied to filenames.</param>
        /// <returns>List of file paths.</returns>
        public List<KeyValuePair<string, SizeDateKeyObject>> GetFilePathsWithSearchMostRecent(string baseFolderUrl, string actualfolderUrl, int startRow, int limitResultSet, string fileNameFilter = "")
        {
            if (IsAuthenticated)
            {

                List<KeyValuePair<string, SizeDateKeyObject>> resultPaths = new List<KeyValuePair<string, SizeDateKeyObject>>();
                try
                {
                    var context = Context;
                    {
                        // Results are fetched in pages of 500 and all of them are collected before
                        // sorting. The whole folder is therefore read even when limitResultSet is
                        // small.
                        const int pageSize = 500;

                        // The path is URL-encoded before it is put into the query so that
                        // characters such as spaces match the encoded form used in the indexed
                        // path.
                        actualfolderUrl = HttpUtility.UrlPathEncode(actualfolderUrl, false);

                        // The trailing * makes this a prefix match, so documents in subfolders are
                        // included too. IsDocument:True leaves out folders and non-document items.
                        string pathQuery = @"path:""" + actualfolderUrl + @"""* IsDocument:True";

                        if (fileNameFilter != "")
                        {
                            // The filter is wrapped in wildcards on both sides, so "rep" matches
                            // "report.docx" and "myrep.txt". An empty filter adds no file-name
                            // condition.
                            pathQuery += @" Filename:""*" + fileNameFilter + @"*""";
                        }

                        SearchExecutor searchExecutor = new SearchExecutor(context);

                        ClientResult<ResultTableCollection> searchResults;

                        do
                        {
                            KeywordQuery keywordQuery = GetFileSearchQuery(context, pathQuery, startRow, pageSize, new List<string> { "LastModifiedTime" });

                            searchResults = searchExecutor.ExecuteQuery(keywordQuery);
                            // searchResults holds no data until ExecuteQuery has run.
                            context.ExecuteQuery();

                            // Only the first result table is read.
                            var items = searchResults.Value[0].ResultRows;
                            foreach (var fileResult in items)
                            {
                                string filePath = fileResult["Path"].ToString();
                                long fileSize = Convert.ToInt64(fileResult["Size"]);
                                DateTime dateTimeSearch = Convert.ToDateTime(fileResult["LastModifiedTime"]);

                                resultPaths.Add(new KeyValuePair<string, SizeDateKeyObject>(filePath, new SizeDateKeyObject(fileSize, dateTimeSearch)));
                            }
                            // This advances the offset for the next page. With startRow 0, the
                            // pages start at 0, 500, 1000 and so on. The loop stops at the first
                            // page that comes back empty.
                            startRow += pageSize;
                        }
                        while (searchResults.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                        // Sorting happens on the full collected set, newest first, and only then
                        // is the set cut down. A limitResultSet of 0 returns an empty list.
                        return resultPaths.OrderByDescending(x => x.Value.Date).Take(limitResultSet).ToList();
                    }
                }
                catch (Exception ex)
                {
                    //handle exception or error.
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                NotAuthenticatedException();
                // This null is reached only if NotAuthenticatedException returns instead of
                // throwing.
                return null;
            }
        }

        /// <summary>
        /// Gets folder file count from set folderUrl pamater via Search API.
        /// </summary>
        /// <param name="folderUrl">The folderUrl to query.</param>
        public int GetFolderFileCountWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    var context = Context;
                    {
                        string pathQuery = @"path:""" + folderUrl + @"""* IsDocument:True";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        // The page size barely matters here. Only TotalRows is read, and it counts
                        // every match, not just the 50 rows in the page.
                        KeywordQuery keywordQuery = GetFileSearchQuery(context, pathQuery, 0, 50);

                        var searchResults = searchExecutor.ExecuteQuery(keywordQuery);
                        context.ExecuteQuery();

                        LogMessage("File count successfully retrieved!");

                        return searchResults.Value[0].TotalRows;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    // Any failure yields 0, which callers cannot tell apart from an empty folder.
                    return 0;
                }
            }
            else
            {
                NotAuthenticatedException();
                return 0;
            }
        }

        #region Numerous Search Methods used for retrieval

        /// <summary>
        /// Returns the KeywordQeury needed to query for files required to build the client tree
        /// </summary>
        /// <param name="context">The client context.</param>
        /// <param name="pathQuery">The path query to query in the search engine.</param>
        /// <param name="startRow">The starting row of the result set (used for pagination)</param>
        /// <param name="pageSize">Size of the page for the result set (used for pagination)</param>
        /// <param name="extraPropertiesToReturn">Extra properties to return back from managed properties.</param>
        private KeywordQuery GetFileSearchQuery(ClientContext context, string pathQuery, int startRow, int pageSize, List<string> extraPropertiesToReturn = null)
        {

            KeywordQuery keywordQuery = new KeywordQuery(context);

            // Duplicates are not trimmed, so documents with identical content in different
            // locations each appear separately.
            keywordQuery.TrimDuplicates = false;
            keywordQuery.QueryText = pathQuery;
            keywordQuery.RowLimit = pageSize;
            keywordQuery.RowsPerPage = pageSize;
            // Summaries and snippets are kept to length 1 because only properties are used, not
            // hit text.
            keywordQuery.SummaryLength = 1;
            keywordQuery.EnableStemming = true;
            keywordQuery.MaxSnippetLength = 1;

            // The default select properties are removed, so only the properties added below come
            // back in each row.
            keywordQuery.SelectProperties.Clear();
            keywordQuery.SelectProperties.Add("Title");
            keywordQuery.SelectProperties.Add("Path");
            keywordQuery.SelectProperties.Add("Size");


            if (extraPropertiesToReturn != null)
            {
                foreach (var extraProperty in extraPropertiesToReturn)
                {
                    keywordQuery.SelectProperties.Add(extraProperty);
                }
            }

            // StartRow is the zero-based offset of the first row in this page.
            keywordQuery.StartRow = startRow;

            return keywordQuery;
        }

        /// <summary>
        /// Gets the client search query to retrieve folders using search api.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="query">The query to search.</param>
        /// <param name="startRow">Starting page number.</param>
        /// <param name="pageSize">Size of the page.</param>
        private KeywordQuery GetClientSearchQuery(ClientContext context, string query, int startRow, int pageSize)
        {

            KeywordQuery keywordQuery = new KeywordQuery(context);

            // Unlike the file query, this query collapses near-duplicate results.
            keywordQuery.TrimDuplicates = true;

            // Possible values: 
            // IsDocument:1 (documents only)
            // SPFileExtension:aspx (aspx pages only)

            keywordQuery.QueryText = query;
            keywordQuery.RowLimit = pageSize;
            keywordQuery.RowsPerPage = pageSize;
            keywordQuery.SummaryLength = 1;
            keywordQuery.EnableStemming = true;
            keywordQuery.MaxSnippetLength = 1;

            keywordQuery.SelectProperties.Add("Title");
            keywordQuery.SelectProperties.Add("Path");
            // Both the spaced and the unspaced property names are requested.
            keywordQuery.SelectProperties.Add("User Field 1");
            keywordQuery.SelectProperties.Add("UserField1");

            keywordQuery.StartRow = startRow;

            return keywordQuery;
        }


        #endregion

        #region Check In / Check Out

        /// <summary>
        /// Tries to check in the file, ignoring any failure.
        /// </summary>
        /// <param name="context">The client context.</param>
        /// <param name="file">The file to check in.</param>
        /// <param name="checkInMessage">The check in comment.</param>
        /// <param name="checkInType">The check in type.</param>
        private void TryCheckIn(ClientContext context, File file, string checkInMessage, CheckinType checkInType)
        {
            try
            {
                file.CheckIn(checkInMessage, checkInType);
                // Up to 5 attempts are made with a 30000 delay setting. Every exception is
                // swallowed, so the caller never learns whether the check-in took effect.
                ClientContextExtension.ExecuteQueryWithIncrementalRetry(context, 5, 30000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries to check out the file, ignoring any failure.
        /// </summary>
        /// <param name="context">The client context.</param>
        /// <param name="file">The file to check out.</param>
        private void TryCheckOut(ClientContext context, File file)
        {
            try
            {
                file.CheckOut();
                // Failures are swallowed just as in TryCheckIn. A file that is already checked out
                // or locked is silently left as it is.
                ClientContextExtension.ExecuteQueryWithIncrementalRetry(context, 5, 30000);
            }
            catch
            {
            }
        }

        #endregion

        #region Result Classes
        public class SearchResultFolder
        {
            private List<SearchResultFolder> _subFolders;

            public string Id { get; set; }
            public string Name { get; set; }
            public string ParentPath { get; set; }
            public string Path { get; set; }
            public string ParentRelativePath { get; set; }
            public string RelativePath { get; set; }

            public bool HasSubFolders { get; set; }

            public List<SearchResultFolder> SubFolders
            {
                get
                {
                    // The list is created on first access, so SubFolders is never null.
                    if (_subFolders == null) _subFolders = new List<SearchResultFolder>();
                    return _subFolders;
                }
            }
        }

        public class SearchResultItem
        {
            private List<SearchResultItem> _subFolders;

            public string Id { get; set; }
            public string Name { get; set; }

            public string IsContainer { get; set; }
            public string ParentPath { get; set; }
            public string Path { get; set; }

            public bool HasSubFolders { get; set; }

            public List<SearchResultItem> SubFolders
            {
                get
                {
                    if (_subFolders == null) _subFolders = new List<SearchResultItem>();
                    return _subFolders;
                }
            }
        }

        /// <summary>
        /// Compares folders
        /// </summary>
        public class DistinctItemComparer : IEqualityComparer<SearchResultFolder>
        {
            public bool Equals(SearchResultFolder x, SearchResultFolder y)
            {

                // Two folders are equal when both Path and ParentPath match, ignoring case. A null
                // Path or ParentPath throws.
                return x.Path.ToLower() == y.Path.ToLower() &&
                        x.ParentPath.ToLower() == y.ParentPath.ToLower();
            }

            public int GetHashCode(SearchResultFolder obj)
            {
                // The hash uses the same lowercased values as Equals, so equal folders always hash
                // alike.
                return obj.Path.ToLower().GetHashCode() ^
                       obj.ParentPath.ToLower().GetHashCode();
            }
        }

        /// <summary>
        /// Compares file items
        /// </summary>
        private class DistinctItemComparerItem : IEqualityComparer<SearchResultItem>
        {
            public bool Equals(SearchResultItem x, SearchResultItem y)
            {

                return x.Path.ToLower() == y.Path.ToLower() &&
                        x.ParentPath.ToLower() == y.ParentPath.ToLower();
            }

            public int GetHashCode(SearchResultItem obj)
            {
                return obj.Path.ToLower().GetHashCode() ^
                       obj.ParentPath.ToLower().GetHashCode();
            }
        }

        public class SizeDateKeyObject
        {
            public SizeDateKeyObject(long size, DateTime date)
            {
                Size = size;
                Date = date;
            }

            public long Size { get; set; }
            public DateTime Date { get; set; }
        }
        #endregion
    }
}
