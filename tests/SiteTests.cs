/*
 * Checks site and web access on a fresh site for each test: lookups of the connected site and web,
 * creating, listing and deleting a sub-web, and the storage usage figures.
 */
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class SiteTests
    {
        [Fact]
        public void GetSiteAndGetWeb_ReturnTheContextsSiteAndWeb()
        {
            string path;
            string url = Sites.NewUrl(out path);
            SharePointCrud crud = Sites.Connect(url);

            Assert.Equal(url, crud.GetSite().Url);
            // The test expects the connected site's path back even though a different URL is
            // passed.
            Assert.Equal(path, crud.GetSiteByUrl("https://localhost/sites/other").ServerRelativeUrl);
            Assert.Equal(path, crud.GetWeb().ServerRelativeUrl);
        }

        [Fact]
        public void Webs_AreCreatedListedAndDeleted()
        {
            string path;
            SharePointCrud crud = Sites.Connect(Sites.NewUrl(out path));

            Assert.True(crud.CreateWeb(new WebCreationInformation { Url = "team", Title = "Team" }));
            Assert.Equal(new[] { path + "/team" }, crud.GetWebs().Select(w => w.ServerRelativeUrl));
            // A second web at the same URL fails and leaves the message "Site already in use!".
            Assert.False(crud.CreateWeb(new WebCreationInformation { Url = "team", Title = "Again" }));
            Assert.Equal("Site already in use!", crud.Message);
            Assert.True(crud.CreateFolder(path + "/team/Shared Documents/inside"));
            Assert.True(crud.DeleteWeb("team"));
            Assert.Empty(crud.GetWebs());
            // The web is already gone, so deleting it again by its full path returns false.
            Assert.False(crud.DeleteWeb(path + "/team"));
        }

        [Fact]
        public void GetSiteUsage_MeasuresTheStoredFiles()
        {
            string path;
            SharePointCrud crud = Sites.Connect(Sites.NewUrl(out path));
            crud.CreateFile(path + "/Shared Documents/a.bin", new byte[1024 * 1024]);
            crud.CreateFile(path + "/SitePages/b.bin", new byte[1024 * 1024]);

            var usage = crud.GetSiteUsage();
            // Two files of one MiB each give 2.0 megabytes used; with 1024 as total storage, the
            // percentage is 2 / 1024 * 100, compared to six decimal places.
            Assert.Equal(2.0, usage["StorageUsed"], 6);
            Assert.Equal(2.0 / 1024 * 100, usage["PercentageUsed"], 6);
            Assert.Equal(1024.0, usage["TotalStorage"], 6);
        }
    }
}
