/*
 * These tests drive SharePointCrud's connection and folder operations against the in-memory site
 * store, often twice through a Theory: once in cloud mode and once with the on-premises flag set.
 * Each test takes its site from Sites.NewUrl or Sites.New. The store keeps sites for the whole
 * process, keyed by URL, so a test sees leftovers only if it reuses a URL. Besides return values,
 * the tests check the Message text the library leaves after a call. The throttling tests hook the
 * context's ExecutingWebRequest event to make requests fail.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class ConnectAndFolderTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Authenticate_AcceptsUrlAndCredentials(bool onPrem)
        {
            string path;
            SharePointCrud crud = new SharePointCrud(Sites.NewUrl(out path), Sites.User, "secret", false, onPrem);

            Assert.True(crud.Authenticate());
            Assert.True(crud.IsAuthenticated);
            Assert.Equal("successfully authenticated!", crud.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AuthenticateWithContext_UsesTheGivenContext(bool onPrem)
        {
            string path;
            // The on-premises flag is set after construction here rather than passed in. The
            // site's own path resolves to a folder because the store's FindFolder matches web URLs
            // before it looks at lists.
            SharePointCrud crud = new SharePointCrud(new ClientContext(Sites.NewUrl(out path))) { UseOnPrem = onPrem };

            Assert.True(crud.AuthenticateWithContext());
            Assert.Equal(path, crud.GetFolder(path).ServerRelativeUrl);
            Assert.True(crud.CreateFolder(path + "/Shared Documents/a"));
            Assert.True(crud.DeleteFolder(path + "/Shared Documents/a"));
            Assert.Equal("Folder successfully deleted!", crud.Message);
            Assert.True(crud.FolderExists(path + "/Shared Documents"));
            Assert.False(crud.FolderExists(path + "/Shared Documents/a"));
        }

        [Fact]
        public void MissingCredentials_RefuseAuthenticationAndEveryJob()
        {
            string path;
            // An empty password is expected to fail authentication with "Credentials missing!". A
            // later job such as GetFolder then returns null with "Not authenticated!". The
            // parameterless constructor at the end fails in the same way.
            SharePointCrud crud = new SharePointCrud(Sites.NewUrl(out path), Sites.User, "");

            Assert.False(crud.Authenticate());
            Assert.Equal("Credentials missing!", crud.Message);
            Assert.Null(crud.GetFolder(path));
            Assert.Equal("Not authenticated!", crud.Message);
            SharePointCrud defaults = new SharePointCrud();
            Assert.False(defaults.Authenticate());
            Assert.Equal("Credentials missing!", defaults.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateFolder_CreatesMissingParents(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);

            // Neither a nor b exists beforehand, so this call must create both parents. The lookup
            // below with a doubled slash expects the library to collapse it to a single one.
            Assert.True(crud.CreateFolder(documents + "/a/b/c"));
            Assert.True(crud.FolderExists(documents + "/a/b"));
            Folder folder = crud.GetFolder(documents + "//a/b/c");
            Assert.Equal(documents + "/a/b/c", folder.ServerRelativeUrl);
            Assert.Equal("c", folder.Name);
            // The count of subfolders is asserted only in cloud mode.
            if (!onPrem) Assert.Single(crud.GetFolder(documents + "/a").Folders);
        }

        [Fact]
        public void FolderExists_IsFalseForAMissingFolder()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);

            Assert.False(crud.FolderExists(documents + "/missing"));
            Assert.Equal("File not found!", crud.Message);
            Assert.Null(crud.GetFolder(documents + "/missing"));
        }

        [Fact]
        public void CreateFolderFromFolderArray_CreatesEachInOrder()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);

            // The array is handled in order, so x exists before x/y is made. The second call
            // expects false for p/q, whose parent p was never made; unlike CreateFolder, the array
            // form does not create parents.
            Assert.True(crud.CreateFolderFromFolderArray(new[] { documents + "/x", documents + "/x/y" }));
            Assert.True(crud.FolderExists(documents + "/x/y"));
            Assert.False(crud.CreateFolderFromFolderArray(new[] { documents + "/p/q" }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RenameFolder_MovesTheFolderWithItsContent(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);
            // Writing a file under the missing folders old and inner is expected to create them,
            // which the rename below depends on.
            crud.CreateFile(documents + "/old/inner/f.txt", new byte[] { 1 });

            // The file moves with its folder because the store's SItem.Move rewrites the URL of
            // every item below the old folder.
            Assert.NotNull(crud.RenameFolder(documents + "/old", documents + "/new"));
            Assert.True(crud.FileExists(documents + "/new/inner/f.txt"));
            Assert.False(crud.FolderExists(documents + "/old"));
            // Once the folder has moved, a second rename of the old path finds nothing: it returns
            // null with "File not found!".
            Assert.Null(crud.RenameFolder(documents + "/old", documents + "/other"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void DeleteFolderAndRecycleFolder_RemoveTheFolderAndItsContent()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            crud.CreateFile(documents + "/d/f.txt", new byte[] { 1 });
            crud.CreateFolder(documents + "/r/s");

            // Deleting a folder removes the files inside it, and recycling removes its subfolders.
            // A second delete of the same path fails with "File not found!".
            Assert.True(crud.DeleteFolder(documents + "/d"));
            Assert.False(crud.FileExists(documents + "/d/f.txt"));
            Assert.True(crud.RecycleFolder(documents + "/r"));
            Assert.False(crud.FolderExists(documents + "/r/s"));
            Assert.False(crud.DeleteFolder(documents + "/d"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void FolderExists_TriesAThrottledBatchAgain()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            // throttles starts at 1, so only the first web request throws the throttling error and
            // every later one goes through. FolderExists must retry to return true.
            int throttles = 1;
            crud.Context.ExecutingWebRequest += (s, e) => { if (throttles-- > 0) throw Sites.Throttled(); };

            Assert.True(crud.FolderExists(documents));
            // After the throttled first request, a missing folder still gives false with the
            // normal not-found message.
            Assert.False(crud.FolderExists(documents + "/missing"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void FolderExists_WhenTheTriesRunOut_ClearsAuthentication()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            // Here every request is throttled, so the library is expected to give up with a
            // message starting "Maximum retry attempts 5" and to clear IsAuthenticated.
            crud.Context.ExecutingWebRequest += (s, e) => { throw Sites.Throttled(); };

            Assert.False(crud.FolderExists(documents));
            Assert.False(crud.IsAuthenticated);
            Assert.StartsWith("Maximum retry attempts 5", crud.Message);
        }

        [Fact]
        public void FolderExists_DoesNotRetryOtherWebErrors()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            int calls = 0;
            // calls counts requests. A WebException that is not throttling must be tried exactly
            // once, and it leaves the session authenticated.
            crud.Context.ExecutingWebRequest += (s, e) => { calls++; throw new System.Net.WebException("The remote name could not be resolved"); };

            Assert.False(crud.FolderExists(documents));
            Assert.Equal(1, calls);
            Assert.True(crud.IsAuthenticated);
        }

        [Fact]
        public void UrlHelpers_ReturnTheServerRelativePart()
        {
            // The URL helpers are called on a context alone, with no credentials and no
            // authentication.
            SharePointCrud crud = new SharePointCrud(new ClientContext("https://localhost/sites/a"));

            // The first helper keeps the query string and percent-encodes the space. The second
            // decodes %20 and drops the query.
            Assert.Equal("/sites/a/Doc%20Lib/x.docx?v=1", crud.GetServerRelativeUrlFromFullUrl("https://localhost/sites/a/Doc Lib/x.docx?v=1"));
            Assert.Equal("/sites/a/Doc Lib/x.docx", crud.GetServerRelativeUrlFromFullUrlNonEncoded("https://localhost/sites/a/Doc%20Lib/x.docx?v=1"));
        }

        [Fact]
        public void GenerateTree_GivesEveryItemItsChildren()
        {
            // A Parent of 0 matches no Id, so item 1 is the only root.
            var items = new[] { new { Id = 1, Parent = 0 }, new { Id = 2, Parent = 1 }, new { Id = 3, Parent = 1 }, new { Id = 4, Parent = 2 } };

            List<KeyValuePair<int, int[]>> tree = items.GenerateTree(i => i.Id, i => i.Parent,
                (i, children) => new KeyValuePair<int, int[]>(i.Id, children.Select(c => c.Id).ToArray())).ToList();

            // GenerateTree yields one entry per item in input order, each paired with the ids of
            // its direct children. tree[3] is item 4, which has none.
            Assert.Equal(new[] { 1, 2, 3, 4 }, tree.Select(t => t.Key));
            Assert.Equal(new[] { 2, 3 }, tree[0].Value);
            Assert.Equal(new[] { 4 }, tree[1].Value);
            Assert.Empty(tree[3].Value);
        }
    }
}
