/*
 * Exercises the search-based listing, file, count and client queries of SharePointCrud against a
 * small document library that is built fresh for each test. The constructor creates a new site and
 * writes three files of 3, 1 and 2 bytes into nested client folders, plus one empty folder. It
 * also sets their modified dates so that return.pdf is the oldest and summary report.docx the
 * newest. Paths are passed in with literal spaces but come back percent-encoded, so expected
 * values are built with Encoded. The last test adds 500 files to check that results spanning many
 * entries are read in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    // The search jobs over a site with nested folders and files, some with spaces in their names.
    public class SearchTests
    {
        readonly string url;
        /// <summary>
        /// Server-relative library path with literal spaces, used by the create and update calls.
        /// </summary>
        readonly string documents;
        readonly SharePointCrud crud;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own site and never sees
        /// files that another test added.
        /// </summary>
        public SearchTests()
        {
            string path;
            url = Sites.NewUrl(out path);
            documents = path + "/Shared Documents";
            crud = Sites.Connect(url);
            crud.CreateFile(documents + "/Client A/Tax 2020/return.pdf", new byte[] { 1, 2, 3 });
            crud.CreateFile(documents + "/Client A/notes.txt", new byte[] { 1 });
            crud.CreateFile(documents + "/Client B/summary report.docx", new byte[] { 1, 2 });
            crud.CreateFolder(documents + "/Client B/Empty Folder");
            // Distinct dates give the most-recent query a fixed order: summary report.docx, then
            // notes.txt, then return.pdf.
            crud.UpdateFileModifiedDate(documents + "/Client A/Tax 2020/return.pdf", new DateTime(2021, 1, 1));
            crud.UpdateFileModifiedDate(documents + "/Client A/notes.txt", new DateTime(2022, 1, 1));
            crud.UpdateFileModifiedDate(documents + "/Client B/summary report.docx", new DateTime(2023, 1, 1));
        }

        /// <summary>
        /// Returns the absolute, percent-encoded form that search results carry; the tail must
        /// already be encoded, for example "/Client%20A/notes.txt".
        /// </summary>
        string Encoded(string tail)
        {
            return url + "/Shared%20Documents" + tail;
        }

        [Fact]
        public void GetFolderPathsWithSearch_ListsFoldersWithTheirSubFolders()
        {
            // Client A2 shares the "Client A" prefix and sits between Client A and Client B in the
            // expected sorted list.
            crud.CreateFolder(documents + "/Client A2");
            List<SharePointCrud.SearchResultFolder> folders = crud.GetFolderPathsWithSearch(url + "/Shared Documents");

            Assert.Equal(new[] { "/Shared%20Documents/Client%20A", "/Shared%20Documents/Client%20A/Tax%202020", "/Shared%20Documents/Client%20A2", "/Shared%20Documents/Client%20B", "/Shared%20Documents/Client%20B/Empty%20Folder" },
                folders.Select(f => f.RelativePath));
            // Client A's only child folder is given as an absolute path, while RelativePath above
            // starts at the library.
            Assert.Equal(new[] { Encoded("/Client%20A/Tax%202020") }, folders[0].SubFolders.Select(f => f.Path));
            Assert.Equal(Encoded("/Client%20A"), folders[1].ParentPath);
            Assert.False(folders[4].HasSubFolders);
        }

        [Fact]
        public void GetAllItemsPathsWithSearch_ListsFilesAndFolders()
        {
            crud.CreateFolder(documents + "/Client A2");
            // The search is rooted at Client A, yet the expected items include Client A2, whose
            // path begins with the same text; names stay encoded, and IsContainer is the string
            // "True" or "False".
            List<SharePointCrud.SearchResultItem> items = crud.GetAllItemsPathsWithSearch(url + "/Shared Documents/Client A");

            Assert.Equal(new[] { "Client%20A", "notes.txt", "Tax%202020", "return.pdf", "Client%20A2" }, items.Select(i => i.Name));
            Assert.Equal(new[] { "True", "False", "True", "False", "True" }, items.Select(i => i.IsContainer));
            Assert.Equal(3, items[0].SubFolders.Count);
        }

        [Fact]
        public void GetFilePathsWithSearch_ListsTheDocumentsBelowAFolder()
        {
            // Only files are returned, sorted by path, from every nesting level; the empty folder
            // yields an empty list rather than an error.
            Assert.Equal(new[] { Encoded("/Client%20A/notes.txt"), Encoded("/Client%20A/Tax%202020/return.pdf"), Encoded("/Client%20B/summary%20report.docx") },
                crud.GetFilePathsWithSearch(url + "/Shared Documents"));
            Assert.Empty(crud.GetFilePathsWithSearch(url + "/Shared Documents/Client B/Empty Folder"));
        }

        [Fact]
        public void GetFilePathsWithSearch_ByBaseAndActualFolder_GivesSizes()
        {
            // The actual-folder argument is given in lower case yet still selects Client A's
            // files; each value is the file size in bytes (notes.txt 1, return.pdf 3).
            List<KeyValuePair<string, long>> files = crud.GetFilePathsWithSearch(url + "/Shared Documents", Encoded("/client%20a"), 0);

            Assert.Equal(new[] { Encoded("/Client%20A/notes.txt"), Encoded("/Client%20A/Tax%202020/return.pdf") }, files.Select(f => f.Key));
            Assert.Equal(new[] { 1L, 3L }, files.Select(f => f.Value));
        }

        [Fact]
        public void GetFilePathsWithSearch_WithExtraQueryAndProperties_ReturnsTriplets()
        {
            // The extra query text, with its leading space, narrows results to pdf files, and the
            // requested properties come back in Third in the order listed.
            List<Triplet> files = crud.GetFilePathsWithSearch(url + "/Shared Documents", url, 0, " FileExtension:pdf", new List<string> { "Filename", "Author" });

            Triplet file = Assert.Single(files);
            Assert.Equal(Encoded("/Client%20A/Tax%202020/return.pdf"), file.First);
            Assert.Equal(3L, file.Second);
            Assert.Equal(new[] { "return.pdf", Sites.User }, ((List<KeyValuePair<string, object>>)file.Third).Select(p => p.Value));
            // An unbalanced parenthesis in the extra query makes the search throw a plain
            // Exception.
            Assert.Throws<Exception>(() => crud.GetFilePathsWithSearch(url, url, 0, " (Filename:x", new List<string>()));
        }

        [Fact]
        public void GetFilePathsWithSearchMostRecent_IsNewestFirstAndCut()
        {
            // Files are sorted by modified date, newest first, then cut to two, so return.pdf, the
            // oldest, is dropped.
            var recent = crud.GetFilePathsWithSearchMostRecent(url, url + "/Shared Documents", 0, 2);

            Assert.Equal(new[] { Encoded("/Client%20B/summary%20report.docx"), Encoded("/Client%20A/notes.txt") }, recent.Select(r => r.Key));
            Assert.Equal(new DateTime(2023, 1, 1), recent[0].Value.Date);
            Assert.Equal(2, recent[0].Value.Size);
            // The uppercase filter still selects return.pdf, and a limit above the file count
            // returns fewer entries without error.
            Assert.Equal(new[] { Encoded("/Client%20A/Tax%202020/return.pdf") },
                crud.GetFilePathsWithSearchMostRecent(url, url + "/Shared Documents", 0, 5, "RETURN").Select(r => r.Key));
        }

        [Fact]
        public void GetFolderFileCountWithSearch_CountsEveryDocumentBelow()
        {
            // Only documents count: three files across the library, and two under Client A
            // including the one in Tax 2020.
            Assert.Equal(3, crud.GetFolderFileCountWithSearch(url + "/Shared Documents"));
            Assert.Equal(2, crud.GetFolderFileCountWithSearch(url + "/Shared Documents/Client A"));
        }

        [Fact]
        public void GetClientsWithSearch_PagesThroughTheItemsAndReturnsItsList()
        {
            // Three items are added directly through the client object model, so the list holds
            // entries of its first content type.
            crud.CreateList(url, "Clients");
            ClientContext context = new ClientContext(url);
            List clients = context.Web.Lists.GetByTitle("Clients");
            for (int i = 0; i < 3; i++) clients.AddItem(new ListItemCreationInformation()).Update();
            context.ExecuteQuery();
            string contentTypeId = crud.GetListContentTypes("Clients").First().StringId;

            // Success is judged by HasErrors and Message, which are set even when the result is
            // empty.
            Assert.Empty(crud.GetClientsWithSearch(contentTypeId));
            Assert.False(crud.HasErrors);
            Assert.Equal("Files successfully retrieved!", crud.Message);
        }

        [Fact]
        public void SearchJobs_ReadEveryPageOfResults()
        {
            // The 500 extra files plus the three from the constructor make 503, so the counts
            // match only if every page of results is read.
            for (int i = 0; i < 500; i++) crud.CreateFile(documents + "/Many/f" + i + ".txt", new byte[] { 1 });

            Assert.Equal(500, crud.GetFilePathsWithSearch(url + "/Shared Documents/Many").Count);
            Assert.Equal(503, crud.GetFilePathsWithSearch(url + "/Shared Documents").Count);
            Assert.Equal(503, crud.GetFolderFileCountWithSearch(url + "/Shared Documents"));
        }
    }
}
