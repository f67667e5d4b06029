/*
 * Exercises SharePointCrud's methods for creating, updating, uploading and reading files. Many
 * tests are theories that run once online and once on-premises, through the onPrem flag passed to
 * Sites.New. Content goes in either as bytes from Sites.Bytes or as a local path from
 * Sites.LocalFile. It is checked by reading it back through GetFileBytes or GetFileStream and
 * turning it into text with Sites.Text. Version labels, unique ids and Message texts are asserted
 * after the calls. Together they pin down which calls add a version, which keep the file's id, and
 * which failures leave which message.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary.Tests
{
    // Create, upload, update and read files.
    public class FileTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateFile_FromALocalPath(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);

            // The content comes from a local path, and the missing in folder is created along the
            // way.
            Assert.True(crud.CreateFile(documents + "/in/a.txt", Sites.LocalFile("alpha")));
            Assert.Equal("alpha", Sites.Text(crud.GetFileBytes(documents + "/in/a.txt")));
            // A file created from a path carries the minor draft label 0.1 in both modes.
            Assert.Equal("0.1", crud.GetFile(documents + "/in/a.txt").UIVersionLabel);
            // A local path that does not exist makes CreateFile return false.
            Assert.False(crud.CreateFile(documents + "/in/b.txt", "/no/such/local/file"));
        }

        [Theory]
        [InlineData(false, "book.pdf", "1.0")]
        [InlineData(true, "book.xlsx", "0.1")]
        public void CreateFile_FromBytes_OnlineStoresXlsxAsPdf(bool onPrem, string storedName, string version)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);

            // The doubled slash in the target path has to be tolerated. Online, the .xlsx is
            // stored as book.pdf at 1.0; on-premises the name stays and the label is 0.1, as the
            // inline data give.
            Assert.True(crud.CreateFile(documents + "/x//book.xlsx", Sites.Bytes("cells")));
            File file = crud.GetFile(documents + "/x/" + storedName);
            // Reading through the found file's ServerRelativeUrl works for either stored name.
            Assert.Equal("cells", Sites.Text(crud.GetFileBytes(file.ServerRelativeUrl)));
            Assert.Equal(version, file.UIVersionLabel);
            Assert.Equal(CheckOutType.None, file.CheckOutType);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateFileReturnIdAndReturnFile_GiveTheNewFile(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);

            // One variant returns the new file's unique id and the other returns its File object.
            Guid id = crud.CreateFileReturnId(documents + "/a.txt", Sites.Bytes("a"));
            File file = crud.CreateFileReturnFile(documents + "/b.txt", Sites.Bytes("b"));

            // The id resolves back to the path the file was created at.
            Assert.Equal(documents + "/a.txt", crud.GetFileById(id).ServerRelativeUrl);
            Assert.Equal("b.txt", file.Name);
        }

        /// <summary>
        /// A create followed by three updates, each adding one minor step: online 1.0 becomes 1.3,
        /// on-premises 0.1 becomes 0.4.
        /// </summary>
        [Theory]
        [InlineData(false, "1.3")]
        [InlineData(true, "0.4")]
        public void UpdateFile_FromBytes_WritesANewMinorVersion(bool onPrem, string version)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);
            Guid id = crud.CreateFileReturnId(documents + "/a.txt", Sites.Bytes("one"));

            Assert.True(crud.UpdateFile(documents + "/a.txt", Sites.Bytes("two")));
            // Updates keep the file's identity, so the returned id equals the id from creation.
            Assert.Equal(id, crud.UpdateFileReturnId(documents + "/a.txt", Sites.Bytes("three")));
            Assert.Equal("a.txt", crud.UpdateFileReturnFile(documents + "/a.txt", Sites.Bytes("four")).Name);
            Assert.Equal("four", Sites.Text(crud.GetFileBytes(documents + "/a.txt")));
            Assert.Equal(version, crud.GetFile(documents + "/a.txt").UIVersionLabel);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateFile_FromAPath_WithOverwriteFileIfNewer_WritesOnlyANewerFile(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);
            // The local file is written before the server copy is created, so it counts as older.
            string local = Sites.LocalFile("local");
            crud.CreateFile(documents + "/a.txt", Sites.Bytes("server"));
            // With OverwriteFileIfNewer set, UpdateFile from a path compares the local file's time
            // with the server copy first.
            crud.OverwriteFileIfNewer = true;

            // The older local file is refused with "File being uploaded is not newer!".
            Assert.False(crud.UpdateFile(documents + "/a.txt", local));
            Assert.Equal("File being uploaded is not newer!", crud.Message);
            // Moving the local write time an hour ahead makes the file newer, so the update then
            // goes through.
            System.IO.File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddHours(1));
            Assert.True(crud.UpdateFile(documents + "/a.txt", local));
            Assert.Equal("local", Sites.Text(crud.GetFileBytes(documents + "/a.txt")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadFile_CreatesANewFileAndUpdatesAnExistingOne(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);

            // UploadFile creates a.txt and then updates it, first from bytes and then from a local
            // path.
            Assert.True(crud.UploadFile(documents + "/u/a.txt", Sites.Bytes("new")));
            Assert.True(crud.UploadFile(documents + "/u/a.txt", Sites.LocalFile("path")));
            Assert.Equal("path", Sites.Text(crud.GetFileBytes(documents + "/u/a.txt")));
            // Uploading a new file from a local path works as well.
            Assert.True(crud.UploadFile(documents + "/u/b.txt", Sites.LocalFile("b")));
            Guid id = crud.UploadFileReturnId(documents + "/u/c.txt", Sites.Bytes("c"));
            // Repeated uploads to c.txt keep its unique id, whether the id or the File is
            // returned.
            Assert.Equal(id, crud.UploadFileReturnId(documents + "/u/c.txt", Sites.Bytes("c2")));
            Assert.Equal(id, crud.UploadFileReturnFile(documents + "/u/c.txt", Sites.Bytes("c3")).UniqueId);
            Assert.Equal("d.txt", crud.UploadFileReturnFile(documents + "/u/d.txt", Sites.Bytes("d")).Name);
        }

        [Fact]
        public void UploadFileFromFileArray_UpdatesExistingAndAddsNewFiles()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            crud.CreateFile(documents + "/arr/a.txt", Sites.Bytes("old"));

            // Targets and local paths are paired by index. a.txt already exists and is updated,
            // while b.txt and its sub folder are created.
            Assert.True(crud.UploadFileFromFileArray(new[] { documents + "/arr/a.txt", documents + "/arr/sub/b.txt" }, new[] { Sites.LocalFile("A"), Sites.LocalFile("B") }));
            Assert.Equal("A", Sites.Text(crud.GetFileBytes(documents + "/arr/a.txt")));
            Assert.Equal("B", Sites.Text(crud.GetFileBytes(documents + "/arr/sub/b.txt")));
            // The existing file is updated in place and ends at label 1.1.
            Assert.Equal("1.1", crud.GetFile(documents + "/arr/a.txt").UIVersionLabel);
        }

        [Fact]
        public void UploadFileRetainDates_KeepsTheLocalFilesModifiedTime()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            string local = Sites.LocalFile("dated");
            DateTime written = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // The local file's write time is set to a fixed UTC value before the upload.
            System.IO.File.SetLastWriteTimeUtc(local, written);

            // With dates retained, the server's modified time equals the local write time.
            Assert.True(crud.UploadFileRetainDates(documents + "/r/a.txt", local, "", ""));
            Assert.Equal(written, crud.GetFile(documents + "/r/a.txt").TimeLastModified);
            // While OverwriteFileIfNewer is off, a second upload to the same target replaces its
            // content.
            Assert.True(crud.UploadFileRetainDates(documents + "/r/a.txt", Sites.LocalFile("again"), "", ""));
            Assert.Equal("again", Sites.Text(crud.GetFileBytes(documents + "/r/a.txt")));
            crud.OverwriteFileIfNewer = true;
            // With the flag on, re-uploading the file whose write time was fixed earlier is
            // refused, because it is not newer than the server copy.
            Assert.False(crud.UploadFileRetainDates(documents + "/r/a.txt", local, "", ""));
            Assert.Equal("File being uploaded is not newer!", crud.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetFileStream_ReadsTheContent(bool onPrem)
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents, onPrem);
            crud.CreateFile(documents + "/a.txt", Sites.Bytes("streamed"));

            // Disposing the reader at the end of the using block also disposes the returned
            // stream.
            using (StreamReader reader = new StreamReader(crud.GetFileStream(documents + "/a.txt")))
            {
                Assert.Equal("streamed", reader.ReadToEnd());
            }
            // A missing file gives a null stream and "File not found!".
            Assert.Null(crud.GetFileStream(documents + "/missing.txt"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void GetFile_LoadsTheUsersAndTheListItem()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            Guid id = crud.CreateFileReturnId(documents + "/a.txt", Sites.Bytes("a"));
            crud.UpdateFileColumn(documents + "/a.txt", "Title", "A title");

            // GetFile loads Author, ModifiedBy, CheckedOutByUser and the list item fields, so they
            // can be read without another load.
            File file = crud.GetFile(documents + "/a.txt");
            Assert.Equal(Sites.User, file.Author.Title);
            Assert.Equal(Sites.User, file.ModifiedBy.Title);
            // For a file nobody has checked out, CheckedOutByUser is a null server object rather
            // than a null reference.
            Assert.True(file.CheckedOutByUser.ServerObjectIsNull);
            Assert.Equal("A title", file.ListItemAllFields["Title"]);
            Assert.Equal(Sites.User, crud.GetFileById(id).Author.LoginName);
            // GetFileAllProperties includes the list item, and the only item in the new library
            // has Id 1.
            Assert.Equal(1, crud.GetFileAllProperties(documents + "/a.txt").ListItemAllFields.Id);
            // GetFileBasic does not load Author, so reading its Title throws, while Name is still
            // available.
            Assert.Throws<PropertyOrFieldNotInitializedException>(() => crud.GetFileBasic(documents + "/a.txt").Author.Title);
            Assert.Equal("a.txt", crud.GetFileBasic(documents + "/a.txt").Name);
            // An unknown id gives null and "File not found!".
            Assert.Null(crud.GetFileById(Guid.NewGuid()));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void FileExists_TellsWhetherTheFileIsThere()
        {
            string documents;
            SharePointCrud crud = Sites.New(out documents);
            crud.CreateFile(documents + "/a.txt", Sites.Bytes("a"));

            Assert.True(crud.FileExists(documents + "/a.txt"));
            // FileExists sets "File not found!" when it returns false.
            Assert.False(crud.FileExists(documents + "/b.txt"));
            Assert.Equal("File not found!", crud.Message);
            // GetFileBytes returns null for a missing file.
            Assert.Null(crud.GetFileBytes(documents + "/b.txt"));
        }
    }
}
