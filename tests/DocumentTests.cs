/*
 * Exercises SharePointCrud's document operations with xUnit facts and theories. Each test gets its
 * own client and root path d from the Sites helper and creates files under that path. It then
 * calls one operation and reads the resulting state back through FileExists, GetFileBytes, GetFile
 * or GetFileColumn. Failures are checked through the boolean or null result together with the text
 * left in crud.Message, so each expected message string is part of the contract. Version labels
 * depend on the exact order of the check-out, check-in, publish and update calls made before each
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary.Tests
{
    // Merge, copy, move and delete; check-in and check-out; publishing; versions; columns.
    public class DocumentTests
    {
        /// <summary>
        /// Reads the major.minor UI label, such as "1.1", from the file GetFile returns, so version
        /// assertions compare strings rather than numbers.
        /// </summary>
        static string Version(SharePointCrud crud, string url)
        {
            return crud.GetFile(url).UIVersionLabel;
        }

        [Fact]
        public void MergeFolders_WithoutOverwrite_LeavesFilesThatExistInTheTarget()
        {
            string d;
            // Sites.New returns the client and, through d, the root path that every path in the
            // test is built on.
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/src/a.txt", Sites.Bytes("source a"));
            crud.CreateFile(d + "/src/b.txt", Sites.Bytes("b"));
            crud.CreateFile(d + "/src/sub/c.txt", Sites.Bytes("c"));
            // a.txt exists on both sides with different content, so the assertions can tell which
            // copy survives the merge.
            crud.CreateFile(d + "/dst/a.txt", Sites.Bytes("target a"));

            // Without the overwrite flag the merge still reports success, even though one target
            // file is left alone.
            Assert.True(crud.MergeFolders(d + "/src", d + "/dst"));
            Assert.True(crud.FileExists(d + "/dst/b.txt"));
            Assert.True(crud.FileExists(d + "/dst/sub/c.txt"));
            Assert.Equal("target a", Sites.Text(crud.GetFileBytes(d + "/dst/a.txt")));
            // The conflicting source file stays in place because it was neither moved nor allowed
            // to overwrite the target.
            Assert.True(crud.FileExists(d + "/src/a.txt"));
            // The sub folder whose only file moved is gone from the source, while src itself
            // remains because a.txt is still in it.
            Assert.False(crud.FolderExists(d + "/src/sub"));
        }

        [Fact]
        public void MergeFolders_WithOverwrite_MovesEverythingAndDeletesTheSource()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/src/a.txt", Sites.Bytes("source a"));
            crud.CreateFile(d + "/dst/a.txt", Sites.Bytes("target a"));

            // Passing true lets the source a.txt replace the target copy.
            Assert.True(crud.MergeFolders(d + "/src", d + "/dst", true));
            Assert.Equal("source a", Sites.Text(crud.GetFileBytes(d + "/dst/a.txt")));
            // Once every file has moved, the source folder itself is deleted.
            Assert.False(crud.FolderExists(d + "/src"));
            // Merging from a folder that no longer exists returns false.
            Assert.False(crud.MergeFolders(d + "/src", d + "/dst"));
        }

        [Fact]
        public void CopyFile_RefusesAnExistingTargetUnlessOverwriting()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            crud.CreateFile(d + "/b.txt", Sites.Bytes("b"));

            // c.txt does not exist yet, so the plain copy succeeds.
            Assert.True(crud.CopyFile(d + "/a.txt", d + "/c.txt"));
            Assert.Equal("a", Sites.Text(crud.GetFileBytes(d + "/c.txt")));
            // Copying onto the existing b.txt without the overwrite argument fails and leaves
            // "File exists!" in Message.
            Assert.False(crud.CopyFile(d + "/a.txt", d + "/b.txt"));
            Assert.Equal("File exists!", crud.Message);
            // With true as the third argument, b.txt is replaced with a's content.
            Assert.True(crud.CopyFile(d + "/a.txt", d + "/b.txt", true));
            Assert.Equal("a", Sites.Text(crud.GetFileBytes(d + "/b.txt")));
        }

        [Fact]
        public void MoveFile_CreatesTheDestinationFolders()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            crud.CreateFile(d + "/b.txt", Sites.Bytes("b"));

            // Neither x nor y exists beforehand, so MoveFile has to create both folders for the
            // file to land; the source is gone afterwards.
            Assert.True(crud.MoveFile(d + "/a.txt", d + "/x/y/a.txt"));
            Assert.True(crud.FileExists(d + "/x/y/a.txt"));
            Assert.False(crud.FileExists(d + "/a.txt"));
            // The target now exists, so a move without MoveOperations fails with the same message
            // CopyFile uses.
            Assert.False(crud.MoveFile(d + "/b.txt", d + "/x/y/a.txt"));
            Assert.Equal("File exists!", crud.Message);
            // MoveOperations.Overwrite lets b.txt replace the file that was moved in before.
            Assert.True(crud.MoveFile(d + "/b.txt", d + "/x/y/a.txt", MoveOperations.Overwrite));
            Assert.Equal("b", Sites.Text(crud.GetFileBytes(d + "/x/y/a.txt")));
        }

        [Fact]
        public void MoveFileBetweenCenters_MovesWithinThisInstancesWeb()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            // An older archive copy is seeded so the assertions can show that the move replaced
            // it.
            crud.CreateFile(d + "/archive/a.txt", Sites.Bytes("old"));

            // With null as the first argument the move stays within the web this crud instance is
            // connected to, and the existing target is replaced without any overwrite flag.
            Assert.True(crud.MoveFileBetweenCenters(null, d + "/a.txt", d + "/archive/a.txt"));
            Assert.Equal("a", Sites.Text(crud.GetFileBytes(d + "/archive/a.txt")));
            Assert.False(crud.FileExists(d + "/a.txt"));
        }

        [Fact]
        public void MoveFileByIdReturnFile_ReturnsTheMovedFile()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            // The returned id is the file's unique id, which is used below to address the file
            // without a path.
            Guid id = crud.CreateFileReturnId(d + "/a.txt", Sites.Bytes("a"));
            crud.CreateFolder(d + "/to");

            // The destination folder was created up front, and the moved File comes back with its
            // name.
            File moved = crud.MoveFileByIdReturnFile(id, d + "/to/a.txt");
            Assert.Equal("a.txt", moved.Name);
            Assert.True(crud.FileExists(d + "/to/a.txt"));
            // An id that matches no file gives null instead of throwing, with "File not found!" in
            // Message.
            Assert.Null(crud.MoveFileByIdReturnFile(Guid.NewGuid(), d + "/to/b.txt"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void DeleteFileAndRecycleFile_RemoveTheFile()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            crud.CreateFile(d + "/b.txt", Sites.Bytes("b"));

            // DeleteFile and RecycleFile both return true for an existing file, and FileExists
            // then reports the file gone in either case.
            Assert.True(crud.DeleteFile(d + "/a.txt"));
            Assert.True(crud.RecycleFile(d + "/b.txt"));
            Assert.False(crud.FileExists(d + "/a.txt"));
            Assert.False(crud.FileExists(d + "/b.txt"));
            // A second delete fails because the file is already gone, and this is reported as
            // "File not found!".
            Assert.False(crud.DeleteFile(d + "/a.txt"));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void CheckOutAndUndo_TrackTheCheckOut()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));

            Assert.True(crud.CheckOutFile(d + "/a.txt"));
            // FileCheckedOut also sets Message on success, to "File is checked out!", so Message
            // carries state even when nothing failed.
            Assert.True(crud.FileCheckedOut(d + "/a.txt"));
            Assert.Equal("File is checked out!", crud.Message);
            // A second check-out of a file that is already checked out returns false.
            Assert.False(crud.CheckOutFile(d + "/a.txt"));
            // Column updates are refused while the file is checked out, with the same message.
            Assert.False(crud.UpdateFileColumn(d + "/a.txt", "Title", "x"));
            Assert.Equal("File is checked out!", crud.Message);
            Assert.True(crud.UndoCheckOutFile(d + "/a.txt"));
            // After the undo, FileCheckedOut returns false and sets "File is not checked out!".
            Assert.False(crud.FileCheckedOut(d + "/a.txt"));
            Assert.Equal("File is not checked out!", crud.Message);
            // Undoing when nothing is checked out fails with that same message.
            Assert.False(crud.UndoCheckOutFile(d + "/a.txt"));
            Assert.Equal("File is not checked out!", crud.Message);
        }

        [Fact]
        public void CheckInFile_NumbersMinorMajorAndOverwriteCheckIns()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));

            // Each check-in is preceded by a check-out; the final assertion shows that check-in
            // needs a checked-out file.
            crud.CheckOutFile(d + "/a.txt");
            // With no CheckinType the check-in is minor, which gives 1.1 here.
            Assert.True(crud.CheckInFile(d + "/a.txt", "minor"));
            Assert.Equal("1.1", Version(crud, d + "/a.txt"));
            crud.CheckOutFile(d + "/a.txt");
            // OverwriteCheckIn replaces the current version in place, so the label stays 1.1.
            Assert.True(crud.CheckInFile(d + "/a.txt", "same", CheckinType.OverwriteCheckIn));
            Assert.Equal("1.1", Version(crud, d + "/a.txt"));
            crud.CheckOutFile(d + "/a.txt");
            // MajorCheckIn moves to the next major number, from 1.1 to 2.0.
            Assert.True(crud.CheckInFile(d + "/a.txt", "major", CheckinType.MajorCheckIn));
            Assert.Equal("2.0", Version(crud, d + "/a.txt"));
            // The file is no longer checked out, so a further check-in returns false.
            Assert.False(crud.CheckInFile(d + "/a.txt"));
        }

        [Fact]
        public void PublishAndUnPublish_MoveBetweenMinorAndMajorVersions()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            // The update adds a minor version, which gives PublishFile something to publish.
            crud.UpdateFile(d + "/a.txt", Sites.Bytes("b"));

            // Publishing promotes the minor version to the major label 2.0.
            Assert.True(crud.PublishFile(d + "/a.txt", "publish"));
            Assert.Equal("2.0", Version(crud, d + "/a.txt"));
            // Unpublishing drops the file back to a minor label, 1.2 here.
            Assert.True(crud.UnPublishFile(d + "/a.txt"));
            Assert.Equal("1.2", Version(crud, d + "/a.txt"));
            // A second unpublish finds no published version and fails with "File is not
            // published!".
            Assert.False(crud.UnPublishFile(d + "/a.txt"));
            Assert.Equal("File is not published!", crud.Message);
            // Publishing the 1.2 draft works once; the result is major, so publishing again fails
            // with the minor-only message.
            Assert.True(crud.PublishFile(d + "/a.txt"));
            Assert.False(crud.PublishFile(d + "/a.txt"));
            Assert.Equal("You can only publish a minor version.", crud.Message);
        }

        [Fact]
        public void ApproveFile_NeedsContentApproval()
        {
            string path;
            // This test connects through Sites.Connect with the site URL and builds library paths
            // from path, so it can reach both Shared Documents and SitePages.
            SharePointCrud crud = Sites.Connect(Sites.NewUrl(out path));
            crud.CreateFile(path + "/Shared Documents/a.txt", Sites.Bytes("a"));
            crud.CreateFile(path + "/SitePages/p.aspx", Sites.Bytes("p"));

            // Approval in Shared Documents succeeds.
            Assert.True(crud.ApproveFile(path + "/Shared Documents/a.txt", "ok"));
            // SitePages has no content approval set, so ApproveFile returns false with "File
            // Approval is not set!".
            Assert.False(crud.ApproveFile(path + "/SitePages/p.aspx"));
            Assert.Equal("File Approval is not set!", crud.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FileVersions_ListAndDeleteOldVersions(bool onPrem)
        {
            string d;
            // Runs once for each onPrem value, which is passed on to Sites.New.
            SharePointCrud crud = Sites.New(out d, onPrem);
            // One create and two updates leave two earlier versions besides the current one.
            crud.CreateFile(d + "/a.txt", Sites.Bytes("1"));
            crud.UpdateFile(d + "/a.txt", Sites.Bytes("2"));
            crud.UpdateFile(d + "/a.txt", Sites.Bytes("3"));

            List<FileVersion> versions = crud.GetFileVersions(d + "/a.txt").ToList();
            // GetFileVersions lists only the two earlier versions, not the current one.
            Assert.Equal(2, versions.Count);
            // Deleting the first listed version by its ID leaves only the second label.
            Assert.True(crud.DeleteFileVersion(d + "/a.txt", versions[0].ID));
            Assert.Equal(new[] { versions[1].VersionLabel }, crud.GetFileVersions(d + "/a.txt").Select(v => v.VersionLabel));
            // For a missing file, DeleteFileVersion returns false and GetFileVersions returns null
            // rather than an empty sequence.
            Assert.False(crud.DeleteFileVersion(d + "/missing.txt", versions[1].ID));
            Assert.Null(crud.GetFileVersions(d + "/missing.txt"));
        }

        [Fact]
        public void UpdateFileColumn_WritesTheColumnByItsTitle()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));

            // The column is written and read back by its title.
            Assert.True(crud.UpdateFileColumn(d + "/a.txt", "Title", "one"));
            Assert.Equal("one", crud.GetFileColumn(d + "/a.txt", "Title"));
            // The update must leave the file checked in, with CheckOutType None.
            Assert.Equal(CheckOutType.None, crud.GetFile(d + "/a.txt").CheckOutType);
        }

        [Fact]
        public void UpdateFileColumnMaintainModifiedDate_KeepsModifiedOnlyWhenAsked()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            // The modified time is set back to a fixed UTC value, so any later change shows up as
            // a newer time.
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            crud.UpdateFileModifiedDate(d + "/a.txt", old);

            // With true as the last argument, the title changes while TimeLastModified stays at
            // the fixed value.
            Assert.True(crud.UpdateFileColumnMaintainModifiedDate(d + "/a.txt", "Title", "two", true));
            Assert.Equal("two", crud.GetFileColumn(d + "/a.txt", "Title"));
            Assert.Equal(old, crud.GetFile(d + "/a.txt").TimeLastModified);
            // The variant that does not resolve the internal name keeps the modified time as well.
            Assert.True(crud.UpdateFileColumnMaintainModifiedDateDontUseInternalName(d + "/a.txt", "Title", "three", true));
            Assert.Equal("three", crud.GetFileColumn(d + "/a.txt", "Title"));
            Assert.Equal(old, crud.GetFile(d + "/a.txt").TimeLastModified);

            // With false, the modified time moves past the fixed value.
            Assert.True(crud.UpdateFileColumnMaintainModifiedDate(d + "/a.txt", "Title", "four", false));
            Assert.True(crud.GetFile(d + "/a.txt").TimeLastModified > old);
            // The time is reset before the next check so the comparison stays meaningful.
            crud.UpdateFileModifiedDate(d + "/a.txt", old);
            // Called without the flag, the non-internal-name variant also advances the time, so
            // its default does not keep the date.
            Assert.True(crud.UpdateFileColumnMaintainModifiedDateDontUseInternalName(d + "/a.txt", "Title", "five"));
            Assert.True(crud.GetFile(d + "/a.txt").TimeLastModified > old);
        }

        [Fact]
        public void UpdateFileColumnUseFileId_WritesTheColumnOfTheFileWithThatId()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            Guid id = crud.CreateFileReturnId(d + "/a.txt", Sites.Bytes("a"));

            // The file is addressed by the id CreateFileReturnId returned.
            Assert.True(crud.UpdateFileColumnUseFileId(id, "Title", "by id", "agent"));
            Assert.Equal("by id", crud.GetFileColumn(d + "/a.txt", "Title"));
            // An id that matches no file returns false.
            Assert.False(crud.UpdateFileColumnUseFileId(Guid.NewGuid(), "Title", "x", "agent"));
        }

        [Fact]
        public void UpdateFileColumns_WritesAllOrNothing_OneByOneSkipsMissingColumns()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            // One key names a real column and the other a column that does not exist, which tells
            // the two update paths apart.
            var values = new Dictionary<string, string> { { "Title", "kept" }, { "Missing", "x" } };

            // UpdateFileColumns is all-or-nothing: the missing column fails the call, the message
            // names it, and Title is not written either.
            Assert.False(crud.UpdateFileColumns(d + "/a.txt", values));
            Assert.StartsWith("Column 'Missing' does not exist", crud.Message);
            Assert.NotEqual("kept", crud.GetFileColumn(d + "/a.txt", "Title"));
            // UpdateFileColumnsOneByOne skips the missing column, still returns true, and writes
            // Title.
            Assert.True(crud.UpdateFileColumnsOneByOne(d + "/a.txt", values));
            Assert.Equal("kept", crud.GetFileColumn(d + "/a.txt", "Title"));
            // With only existing columns, the all-or-nothing call succeeds.
            Assert.True(crud.UpdateFileColumns(d + "/a.txt", new Dictionary<string, string> { { "Title", "all" } }));
            Assert.Equal("all", crud.GetFileColumn(d + "/a.txt", "Title"));
        }

        [Fact]
        public void FileColumns_ThatDoNotExist_AreReported()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));

            // An unknown column fails the update and yields null on read, and both report "Column
            // not found!".
            Assert.False(crud.UpdateFileColumn(d + "/a.txt", "No Such Column", "x"));
            Assert.Equal("Column not found!", crud.Message);
            Assert.Null(crud.GetFileColumn(d + "/a.txt", "No Such Column"));
            Assert.Equal("Column not found!", crud.Message);
        }

        [Fact]
        public void UpdateFileCreatedAndModifiedDates_SetTheFilesTimes()
        {
            string d;
            SharePointCrud crud = Sites.New(out d);
            crud.CreateFile(d + "/a.txt", Sites.Bytes("a"));
            // Created and modified get distinct UTC values, so swapping the two would fail the
            // assertions.
            DateTime created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            DateTime modified = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc);

            Assert.True(crud.UpdateFileCreatedDate(d + "/a.txt", created));
            Assert.True(crud.UpdateFileModifiedDate(d + "/a.txt", modified));
            // Both times are read from a single GetFile result.
            File file = crud.GetFile(d + "/a.txt");
            Assert.Equal(created, file.TimeCreated);
            Assert.Equal(modified, file.TimeLastModified);
        }
    }
}
