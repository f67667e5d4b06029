/*
 * Exercises SharePointCrud's list-level methods: site columns and content types, creating and
 * removing lists, list fields and the default view, list items, and CAML-based library listings,
 * paged or not. Most tests connect with Sites.Connect to the URL from Sites.NewUrl. Its out path
 * is the server-relative site path, which the tests extend to build library paths such as path
 * plus "/Shared Documents". Seed writes items straight through ClientContext, so reads can be
 * checked against items that SharePointCrud did not create. Listings are compared in order through
 * Refs, so each expected ordering is part of the contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    // Site columns, content types, lists, list fields, list items and CAML listings.
    public class ListTests
    {
        // Adds items to a list straight through the client library, as a caller of the library
        // would before it hands an item to SharePointCrud.
        static void Seed(string siteUrl, string listTitle, params string[] titles)
        {
            // The context authenticates as Sites.User.
            ClientContext context = new ClientContext(siteUrl) { Credentials = new NetworkCredential(Sites.User, "secret") };
            List list = context.Web.Lists.GetByTitle(listTitle);
            foreach (string title in titles)
            {
                // Each item is added with default creation information and only Title set.
                ListItem item = list.AddItem(new ListItemCreationInformation());
                item["Title"] = title;
                item.Update();
            }
            // A single ExecuteQuery after the loop sends all the added items in one batch.
            context.ExecuteQuery();
        }

        static List<string> Refs(IEnumerable<ListItem> items)
        {
            // FileRef holds each item's server-relative path, which makes ordered path lists easy
            // to compare.
            return items.Select(i => (string)i["FileRef"]).ToList();
        }

        [Fact]
        public void SiteColumnsAndContentTypes_AreFoundByTitleNameAndDescription()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);

            // GetColumn finds a site column by its display title, Name, whose internal name is
            // FileLeafRef.
            Assert.Equal("FileLeafRef", crud.GetColumn("Name").InternalName);
            // GetContentType matches on the description, while GetContentTypeByName matches on the
            // name.
            Assert.Equal("Document", crud.GetContentType("Create a new document.").Name);
            Assert.Equal("0x0120", crud.GetContentTypeByName("Folder").StringId);
            Assert.Contains("Wiki Page", crud.GetContentTypes().Select(c => c.Name));
            // The Documents library's content types, in this order.
            Assert.Equal(new[] { "Document", "Folder" }, crud.GetListContentTypes("Documents").Select(c => c.Name));
            // Missing content types give null and "Content Type not found!", but a missing list in
            // GetListContentTypes reports "File not found!".
            Assert.Null(crud.GetContentTypeByName("Invoice"));
            Assert.Equal("Content Type not found!", crud.Message);
            Assert.Null(crud.GetContentType("An invoice."));
            Assert.Equal("Content Type not found!", crud.Message);
            Assert.Null(crud.GetListContentTypes("Invoices"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Lists_AreCreatedFoundAndRemoved(bool onPrem)
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url, onPrem);

            // This overload takes a ListCreationInformation and creates a GenericList here.
            List orders = crud.CreateList(new ListCreationInformation { Title = "Orders", TemplateType = (int)ListTemplateType.GenericList });
            // The site-URL overload creates Returns, which is recycled at once by its id;
            // RecycleList returns true.
            Assert.True(crud.RecycleList(crud.CreateList(url, "Returns").Id));
            Assert.Equal("Orders", crud.GetList(orders.Id).Title);
            // GetList also accepts the list's server-relative URL.
            Assert.Equal(orders.Id, crud.GetList(path + "/Lists/Orders").Id);
            Assert.Equal(orders.Id, crud.GetListByName("Orders").Id);
            // GetLists returns the lists in this order, and Returns is absent after being
            // recycled.
            Assert.Equal(new[] { "Documents", "Site Pages", "Orders" }, crud.GetLists().Select(l => l.Title));
            // A second Orders with another template returns null rather than throwing.
            Assert.Null(crud.CreateList(new ListCreationInformation { Title = "Orders", TemplateType = 100 }));
            // After deletion, GetListByName gives null with "File not found!", and a second
            // DeleteList returns false.
            Assert.True(crud.DeleteList(orders.Id));
            Assert.Null(crud.GetListByName("Orders"));
            Assert.Equal("File not found!", crud.Message);
            Assert.False(crud.DeleteList(orders.Id));
            // Creating Returns again through the site-URL overload after it was recycled throws an
            // Exception instead of returning a list.
            Assert.Throws<Exception>(() => crud.CreateList(url, "Returns"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateList_BySiteUrlAndName_CreatesOnlyAMissingList(bool onPrem)
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url, onPrem);

            // The site-URL overload builds a CustomGrid list.
            List created = crud.CreateList(url, "Clients");
            Assert.Equal((int)ListTemplateType.CustomGrid, created.BaseTemplate);
            // A second call returns the existing list with the same id, and only one Clients list
            // exists.
            Assert.Equal(created.Id, crud.CreateList(url, "Clients").Id);
            Assert.Single(crud.GetLists().Where(l => l.Title == "Clients"));
        }

        [Fact]
        public void ListFields_AreFoundAndCreated()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            // The list id is kept as the lookup target further down.
            Guid orders = crud.CreateList(url, "Orders").Id;

            // The list's fields include the system field FileLeafRef.
            Assert.Contains("FileLeafRef", crud.GetListFields("Orders").Select(f => f.InternalName));
            Assert.Equal("Title", crud.GetListField("Orders", "Title").InternalName);
            // Looking a field up by static name FileLeafRef gives the field titled Name.
            Assert.Equal("Name", crud.GetListFieldByStaticName("Orders", "FileLeafRef").Title);
            // A field that is not present yields null.
            Assert.Null(crud.GetListField("Orders", "Due"));
            // The internal name drops the space from the display name, so "Due Date" becomes
            // DueDate.
            Field due = crud.CreateListField("Orders", "Due Date", "DateTime");
            Assert.Equal("DueDate", due.InternalName);
            Assert.Equal("DateTime", due.TypeAsString);
            // Creating an existing field again returns that field with the same Id, even without a
            // type argument.
            Assert.Equal(due.Id, crud.CreateListField("Orders", "Due Date").Id);
            // A true fourth argument makes the field hidden.
            Assert.True(crud.CreateListField("Orders", "Secret", "Text", true).Hidden);
            // An apostrophe and an ampersand survive in the title.
            Assert.Equal("Buyer's & Co", crud.CreateListField("Orders", "Buyer's & Co").Title);
            // A lookup to the Title field of the Orders list. The static name is the display name
            // without spaces plus Lookup, so "Customer's Id" gives Customer'sIdLookup.
            Field customer = crud.CreateListFieldLookup("Orders", "Customer's Id", orders, "Title");
            Assert.Equal("Customer'sIdLookup", customer.StaticName);
            Assert.Equal("Lookup", customer.TypeAsString);
            // A hyperlink field: spaces are removed and Link appended, so "Home & Page" gives
            // Home&PageLink, with type URL.
            Field home = crud.CreateListFieldHyperlink("Orders", "Home & Page");
            Assert.Equal("Home&PageLink", home.StaticName);
            Assert.Equal("URL", home.TypeAsString);
            // A missing list gives null fields.
            Assert.Null(crud.GetListFields("Invoices"));
        }

        [Fact]
        public void DefaultView_HoldsTheFieldsAddedToIt()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            crud.CreateList(url, "Orders");
            crud.CreateListField("Orders", "Amount", "Number");

            // The new list's default view holds Title, and the added Amount field is appended to
            // it.
            Assert.Equal(new[] { "Title", "Amount" }, crud.GetDefaultViewFields("Orders"));
            Assert.True(crud.DefaultViewContainsField("Orders", "Amount"));
            // Created is not in the default view, and a missing list gives false.
            Assert.False(crud.DefaultViewContainsField("Orders", "Created"));
            Assert.False(crud.DefaultViewContainsField("Invoices", "Amount"));
        }

        [Fact]
        public void ExcludeSystemFieldsExpressions_LoadOnlyUserFields()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            Guid orders = crud.CreateList(url, "Orders").Id;
            crud.CreateListField("Orders", "Amount", "Number");
            Seed(url, "Orders", "first");

            // Builds load expressions from the list's fields; four come back for this list with
            // its one added field.
            var expressions = SharePointCrud.ExcludeSystemFieldsExpressions(crud.GetListFields("Orders"));
            ClientContext context = new ClientContext(url);
            ListItem item = context.Web.Lists.GetById(orders).GetItemById(1);
            // Item 1 is loaded with only those expressions, and Title is among the values that
            // arrive.
            context.Load(item, expressions);
            context.ExecuteQuery();

            Assert.Equal(4, expressions.Length);
            Assert.Equal("first", item["Title"]);
        }

        [Fact]
        public void ListItems_AreCreatedReadAndRemoved()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            Guid orders = crud.CreateList(url, "Orders").Id;
            Seed(url, "Orders", "first");

            // Item 1 is the one Seed created.
            ListItem first = crud.GetListItem(orders, 1);
            Assert.Equal("first", first["Title"]);
            // CreateListItem copies an existing item into the list as a new item, which gets id 2.
            Assert.Equal(2, crud.CreateListItem(orders, first).Id);
            // CreateListItems returns one created item per input, two here, which become ids 3 and
            // 4.
            Assert.Equal(2, crud.CreateListItems(orders, new List<ListItem> { first, first }).Count);
            Assert.Equal(new[] { 1, 2, 3, 4 }, crud.GetListItems(orders).Select(i => i.Id));
            // Deleting 2 and recycling 3 leaves 1 and 4.
            Assert.True(crud.DeleteListItem(orders, 2));
            Assert.True(crud.RecycleListItem(orders, 3));
            Assert.Equal(new[] { 1, 4 }, crud.GetListItems(orders).Select(i => i.Id));
            Assert.Null(crud.GetListItem(orders, 2));
            Assert.Equal("File not found!", crud.Message);
            // A value for a column that does not exist makes CreateListItem return null and add
            // nothing.
            first["Missing"] = "x";
            Assert.Null(crud.CreateListItem(orders, first));
            Assert.Equal(new[] { 1, 4 }, crud.GetListItems(orders).Select(i => i.Id));
        }

        [Fact]
        public void UpdateListItem_WritesAllOrTheListedFields_AndUrlsWhole()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            Guid orders = crud.CreateList(url, "Orders").Id;
            // Note is created as a hyperlink field so that a FieldUrlValue can be written to it.
            crud.CreateListFieldHyperlink("Orders", "Note");
            Seed(url, "Orders", "first");

            ListItem item = crud.GetListItem(orders, 1);
            item["Title"] = "all";
            // A null field list writes every field of the given item.
            Assert.Equal("all", crud.UpdateListItem(orders, 1, item, null)["Title"]);
            item["Title"] = "not listed";
            item["Note"] = new FieldUrlValue { Url = "https://localhost/", Description = "Home" };
            // With a field list, only Note is written; the new Title value is ignored and stays
            // "all".
            ListItem updated = crud.UpdateListItem(orders, 1, item, new[] { "Note" });
            Assert.Equal("all", updated["Title"]);
            Assert.Equal("https://localhost/", ((FieldUrlValue)updated["Note"]).Url);
            // Item id 9 does not exist, so the update returns null.
            Assert.Null(crud.UpdateListItem(orders, 9, item, null));
        }

        [Fact]
        public void GetListItemsPaged_ReadsEveryPage()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);
            Guid orders = crud.CreateList(url, "Orders").Id;
            Seed(url, "Orders", "first");
            // 5000 copies of item 1 plus the seeded item give 5001 items.
            crud.CreateListItems(orders, Enumerable.Repeat(crud.GetListItem(orders, 1), 5000).ToList());

            List<ListItem> items = crud.GetListItemsPaged(orders, new List<string> { "Created" });
            Assert.Equal(5001, items.Count);
            // The distinct ids show that no item was returned twice across pages.
            Assert.Equal(5001, items.Select(i => i.Id).Distinct().Count());
        }

        [Fact]
        public void ListItemQueries_InALibrary_ReadFoldersAndFilesBelowAFolder()
        {
            string path;
            string url = Sites.NewUrl(out path);
            string d = path + "/Shared Documents";
            SharePointCrud crud = Sites.Connect(url);
            // The library's list is found by its title, Documents.
            Guid documents = crud.GetListByName("Documents").Id;
            crud.CreateFile(d + "/f/a.txt", new byte[] { 1 });
            crud.CreateFile(d + "/f/g/b.txt", new byte[] { 2 });

            // Without a query, GetListItemsRecursive returns only f's direct children: the file
            // a.txt and the folder g.
            Assert.Equal(new[] { d + "/f/a.txt", d + "/f/g" }, Refs(crud.GetListItemsRecursive(documents, d + "/f")));
            // With a RecursiveAll view, the nested b.txt is included as well.
            Assert.Equal(new[] { d + "/f/a.txt", d + "/f/g", d + "/f/g/b.txt" }, Refs(crud.GetListItemsRecursive(documents, d + "/f", "<View Scope='RecursiveAll'></View>")));
            // GetListItemsRecursivePaged from the library root returns the folders f and g, and no
            // files.
            Assert.Equal(new[] { d + "/f", d + "/f/g" }, Refs(crud.GetListItemsRecursivePaged(documents, d)));
            // GetListItemsPagedDeep returns every folder and file in the library.
            Assert.Equal(new[] { d + "/f", d + "/f/a.txt", d + "/f/g", d + "/f/g/b.txt" }, Refs(crud.GetListItemsPagedDeep(documents, new List<string> { "FileRef" })));
            // GetListItemsPaged with no fields returns only the top-level folder f here.
            Assert.Equal(new[] { d + "/f" }, Refs(crud.GetListItemsPaged(documents, new List<string>())));
        }

        [Fact]
        public void PagedLibraryListings_SplitFoldersAndFiles()
        {
            string path;
            string url = Sites.NewUrl(out path);
            string d = path + "/Shared Documents";
            SharePointCrud crud = Sites.Connect(url);
            crud.CreateFile(d + "/f/b.txt", new byte[] { 1 });
            crud.CreateFile(d + "/f/g/c.txt", new byte[] { 2 });
            crud.CreateFile(d + "/a.txt", new byte[] { 3 });

            // GetFoldersPaged lists folders at any depth.
            Assert.Equal(new[] { d + "/f", d + "/f/g" }, Refs(crud.GetFoldersPaged("Documents")));
            // GetFilesPaged lists every file, in this order: the files under f first, then the
            // root a.txt.
            Assert.Equal(new[] { d + "/f/b.txt", d + "/f/g/c.txt", d + "/a.txt" }, Refs(crud.GetFilesPaged("Documents", "agent")));
            // With an empty folder path, the root file comes first.
            Assert.Equal(new[] { d + "/a.txt", d + "/f/b.txt", d + "/f/g/c.txt" }, Refs(crud.GetFilesPagedFromFolderPath("Documents", "", "agent")));
            // With true, GetListFilesFast includes files in sub folders; with false, it returns
            // only f's own files.
            Assert.Equal(new[] { d + "/f/b.txt", d + "/f/g/c.txt" }, Refs(crud.GetListFilesFast(d, d + "/f", true)));
            Assert.Equal(new[] { d + "/f/b.txt" }, Refs(crud.GetListFilesFast(d, d + "/f", false)));
            // A missing library gives null.
            Assert.Null(crud.GetFilesPaged("Invoices", "agent"));
        }

        [Fact]
        public void GetFilesPagedAndFiltered_KeepsTheTaxYearAndFilesWithout()
        {
            string path;
            string url = Sites.NewUrl(out path);
            string d = path + "/Shared Documents";
            SharePointCrud crud = Sites.Connect(url);
            // TaxYear is created with no type argument.
            crud.CreateListField("Documents", "TaxYear");
            crud.CreateFile(d + "/2020.txt", new byte[] { 1 });
            crud.CreateFile(d + "/2021.txt", new byte[] { 2 });
            crud.CreateFile(d + "/none.txt", new byte[] { 3 });
            crud.UpdateFileColumns(d + "/2020.txt", new Dictionary<string, string> { { "TaxYear", "2020" } });
            crud.UpdateFileColumns(d + "/2021.txt", new Dictionary<string, string> { { "TaxYear", "2021" } });

            // Filtering on 2020 keeps the matching file and the file with no TaxYear, and drops
            // 2021.
            Assert.Equal(new[] { d + "/2020.txt", d + "/none.txt" }, Refs(crud.GetFilesPagedAndFiltered("Documents", "agent", "2020")));
        }

        [Fact]
        public void GetFilePathsMostRecent_ListsFilesNewestFirst()
        {
            string path;
            string url = Sites.NewUrl(out path);
            string d = path + "/Shared Documents";
            SharePointCrud crud = Sites.Connect(url);
            crud.CreateFile(d + "/old.txt", new byte[] { 1 });
            crud.CreateFile(d + "/f/new.txt", new byte[] { 1, 2 });
            // The newer file sits in sub folder f, so the expected order shows sorting by date
            // rather than by path.
            crud.UpdateFileModifiedDate(d + "/old.txt", new DateTime(2020, 1, 1));
            crud.UpdateFileModifiedDate(d + "/f/new.txt", new DateTime(2022, 1, 1));

            // The first argument is prefixed to each server-relative path to form the key.
            var files = crud.GetFilePathsMostRecent("https://localhost", d, "Documents", "");
            Assert.Equal(new[] { "https://localhost" + d + "/f/new.txt", "https://localhost" + d + "/old.txt" }, files.Select(f => f.Key));
            // Value.Size is the byte count, 2 for the two-byte file, and Value.Date is its
            // modified time.
            Assert.Equal(2, files[0].Value.Size);
            Assert.Equal(new DateTime(2022, 1, 1), files[0].Value.Date);
        }

        [Fact]
        public void GetFolderPathsWithListQuery_GivesEachFolderItsSubFolders()
        {
            string path;
            string url = Sites.NewUrl(out path);
            string d = path + "/Shared Documents";
            SharePointCrud crud = Sites.Connect(url);
            // Creating f/g/h creates all three levels; k and k2 have no sub folders.
            crud.CreateFolder(d + "/f/g/h");
            crud.CreateFolder(d + "/k");
            crud.CreateFolder(d + "/k2");

            // Takes the library's absolute URL.
            var folders = crud.GetFolderPathsWithListQuery(url + "/Shared Documents");
            // RelativePath is relative to the site, and the folders come back in this order.
            Assert.Equal(new[] { "/Shared Documents/f", "/Shared Documents/f/g", "/Shared Documents/f/g/h", "/Shared Documents/k", "/Shared Documents/k2" }, folders.Select(f => f.RelativePath));
            // The entry for f lists both g and h, so SubFolders reaches below direct children.
            Assert.Equal(new[] { "g", "h" }, folders[0].SubFolders.Select(s => s.Name));
            // ParentPath is absolute: the parent of g is f under the site URL.
            Assert.Equal(url + "/Shared Documents/f", folders[1].ParentPath);
            // k has no sub folders.
            Assert.False(folders[3].HasSubFolders);
        }
    }
}
