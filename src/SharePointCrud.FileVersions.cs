/*
 * Uploads a local file with its modification time, and reads or deletes stored versions of
 * SharePoint files, through the shared Context. CreateFileRetainDates derives the folder path from
 * the file URL, makes sure the folder tree exists and uploads the bytes with overwrite. It then
 * sets the Modified value and checks the file in, each in its own round trip, logging rather than
 * failing when either step throws. GetFileVersions loads a file's version collection.
 * DeleteFileVersion removes one version by ID: when UseOnPrem is true it loads the versions and
 * searches them first, otherwise it deletes by GetById directly. DeleteFileVersion always replaces
 * Context afterwards, and CreateFileRetainDates does so only when Password is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint.Client;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region Private Methods

        /// <summary>
        /// This method creates a new file and keeps its last modified date
        /// </summary>
        /// <param name="fileUrl">File server relative URL</param>
        /// <param name="filePath">File full path</param>
        /// <param name="dateCreated">Date of creation of the file</param>
        /// <param name="dateModified">Date of modified time of the file</param>
        /// <returns>True when succeded otherwise false</returns>
        private bool CreateFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = this.Context;
                    {
                        // The local file is opened read-only but with FileShare.ReadWrite, so it
                        // can be read while another process still holds it open for writing. The
                        // using block closes the stream once the method leaves it.
                        using (FileStream _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var _web = _clientContext.Web;

                            // Worked example: fileUrl "/sites/a/Docs/Reports/report.pdf" finds its
                            // last slash before "report.pdf", giving _folderPath
                            // "/sites/a/Docs/Reports". A URL without any slash gives an empty
                            // folder path.
                            int _idx = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                            string _folderPath = (_idx >= 0) ? fileUrl.Remove(_idx) : string.Empty;
                            // The folder tree is ensured before the folder is fetched, so the
                            // upload below has a destination that already exists.
                            EnsureFolderTreeExists(_folderPath);
                            var _folder = _web.GetFolderByServerRelativeUrl(_folderPath);

                            // The timestamp comes from the local file's last write time in UTC and
                            // is later written into the item's Modified field.
                            DateTime _modifyTime = System.IO.File.GetLastWriteTimeUtc(filePath);

                            // The whole file is read into memory, and SharePoint receives a
                            // separate MemoryStream over that copy.
                            byte[] _content = StreamToBytes(_fileStream);
                            var _contentStream = new MemoryStream(_content);

                            FileCreationInformation _newFile = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = _contentStream,
                                Overwrite = true
                            };
                            Microsoft.SharePoint.Client.File _uploadFile = _folder.Files.Add(_newFile);
                            // This first round trip performs the upload. If it fails, control goes
                            // to the outer catches, and neither the metadata update nor the
                            // check-in is attempted.
                            _clientContext.ExecuteQuery();

                            // Setting Modified needs its own ExecuteQuery after the upload. If it
                            // throws, the error is only logged, and the method still goes on to
                            // the check-in and returns true.
                            try
                            {
                                //update metadata
                                _uploadFile.ListItemAllFields["Modified"] = _modifyTime;
                                _uploadFile.ListItemAllFields.Update();
                                _clientContext.ExecuteQuery();
                            }
                            catch (Exception cEx)
                            {
                                this.LogErrorMessage(cEx);
                            }

                            // The check-in runs in its own try, so a failure there is only logged
                            // and does not undo or fail the completed upload.
                            try
                            {
                                //check in
                                _uploadFile.CheckIn("Initial upload.", CheckinType.OverwriteCheckIn);
                                _clientContext.ExecuteQuery();
                            }
                            catch (Exception cEx)
                            {
                                this.LogErrorMessage(cEx);
                            }

                            // A fresh context is built here for later calls; it only happens when a
                            // password is set.
                            if (Password != null)
                                Context = GetSharePointContext();

                            this.LogMessage("New file successfully created!");

                            // True means the upload succeeded. It does not show whether Modified
                            // was set or whether the check-in went through.
                            return true;
                        }
                    }
                }
                catch (MaximumRetryAttemptedException maEx)
                {
                    // Clearing IsAuthenticated sends every later call on this instance into the
                    // NotAuthenticatedException branch until the flag is set again.
                    this.IsAuthenticated = false;
                    this.LogErrorMessage(maEx);
                    return false;
                }
                catch (Exception ex)
                {
                    // Unlike the public methods, this method logs failures with LogErrorMessage
                    // instead of CustomFileException and reports them as false.
                    this.LogErrorMessage(ex);
                    return false;
                }
            }

            this.NotAuthenticatedException();
            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Method for getting the versions of an existing file
        /// </summary>
        /// <param name="fileUrl">File Server Relative Url</param>
        /// <returns>IEnumerable of file versions</returns>
        public IEnumerable<FileVersion> GetFileVersions(string fileUrl)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        // The version collection is reached through the file's server-relative URL
                        // in one query chain. A missing file surfaces when ExecuteQuery runs and
                        // ends in the catch with null.
                        FileVersionCollection fileVersions = _web.GetFileByServerRelativeUrl(fileUrl).Versions;

                        _clientContext.Load(fileVersions);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("File versions successfully retrieved!");

                        // Only the already loaded properties of the collection are usable.
                        return fileVersions;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for deleting an existing file version
        /// </summary>
        /// <param name="fileUrl">File Server Relative Url</param>
        /// <param name="versionId">Version Id in SharePoint</param>
        /// <returns>True when succeded otherwise false</returns>
        public bool DeleteFileVersion(string fileUrl, int versionId)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        FileVersionCollection fileVersions = _web.GetFileByServerRelativeUrl(fileUrl).Versions;

                        // With UseOnPrem, DeleteByID is queued only when a version with that ID
                        // was found. An unknown ID therefore queues nothing, yet the method still
                        // returns true.
                        if (UseOnPrem == true)
                        {
                            // The versions are loaded before they are enumerated.
                            _clientContext.Load(fileVersions);
                            _clientContext.ExecuteQuery();
                            FileVersion fileVersion = fileVersions.FirstOrDefault(x => x.ID == versionId);
                            if (fileVersion != null)
                            {
                                var file = _web.GetFileByServerRelativeUrl(fileUrl);
                                file.Versions.DeleteByID(versionId);
                            }
                        }
                        else
                        {
                            // Otherwise the version is addressed by ID and its deletion is queued
                            // without a prior load, so both steps travel in the single
                            // ExecuteQuery below.
                            var fileVersionToDelete = fileVersions.GetById(versionId);
                            fileVersionToDelete.DeleteObject();
                        }
                        // This round trip sends whichever deletion, if any, was queued above.
                        _clientContext.ExecuteQuery();

                        // A fresh context is built for later calls.
                        Context = GetSharePointContext();
                        this.LogMessage("File versions successfully deleted!");

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return false;
                }
            }

            this.NotAuthenticatedException();
            return false;
        }

        #endregion
    }
}
