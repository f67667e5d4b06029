/*
 * Wraps the SharePoint client object model for file work: upload, read as bytes or stream, copy,
 * move, delete, recycle, metadata loading, check-in/out, publish, unpublish, approve, and
 * existence or check-out tests. Nearly every method follows one shape: test IsAuthenticated, take
 * the shared Context, resolve the file by server-relative path or by Guid, queue loads and
 * actions, run them with ExecuteQuery, log, and return true or the File. Failures are caught and
 * turned into false or null, usually after CustomFileException or LogErrorMessage. Many mutating
 * methods then swap Context for a fresh one from GetSharePointContext; some do so only when
 * Password is non-null. UseOnPrem picks direct HTTP transfer over batched calls in the upload and
 * stream paths.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;
using MoveOperations = Microsoft.SharePoint.Client.MoveOperations;
using Folder = Microsoft.SharePoint.Client.Folder;

namespace SharePointCrudLibrary
{
	public partial class SharePointCrud
	{
		#region Public Interface
		#region Create
		/// <summary>
		/// Create a file in SharePoint
		/// </summary>
		/// <param name="fileUrl">the filepath where you want to store the file in SharePoint - inlcuding the filename itself, e.g. "Documents/TestFile.docx" or "Phrases/NewFile.png"</param>
		/// <param name="filePath">the filepath to the file that should be uploaded to SharePoint</param>
		/// <returns>true or false</returns>
		public bool CreateFile(string fileUrl, string filePath)
		{
			// When IsAuthenticated is false, control skips to NotAuthenticatedException and the
			// method returns false.
			if (IsAuthenticated)
			{
				try
				{
					//getting the file's bytes and creating a FileCreationInformation object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						// FileMode.Open needs the local file to exist already; a missing file
						// throws here and the general catch turns it into false.
						using (FileStream fs = new FileStream(filePath, FileMode.Open))
						{
							Web web = context.Web;

							//Make sure the folder path is created
							int lastIndex = fileUrl.LastIndexOf("/", System.StringComparison.Ordinal);
							// For "Documents/Sub/TestFile.docx" the last slash gives folderPath
							// "Documents/Sub"; a fileUrl with no slash gives an empty folder path.
							string folderPath = lastIndex >= 0 ? fileUrl.Remove(lastIndex) : String.Empty;
							// The folder tree is created before the upload so the target folder
							// resolved below is present when the file is added.
							EnsureFolderTreeExists(folderPath);

							ResourcePath rpath = ResourcePath.FromDecodedUrl(folderPath);
							Folder folder = web.GetFolderByServerRelativePath(rpath);

							// The whole local file is read into memory and wrapped in a
							// MemoryStream, so file size is bounded by available memory rather
							// than streamed.
							Byte[] bytes = StreamToBytes(fs);
							MemoryStream ms = new MemoryStream(bytes);

							Microsoft.SharePoint.Client.File newFile;
							// On-prem uploads go through SaveBinaryDirect, which sends the bytes
							// at once rather than in a batch and overwrites any existing file; the
							// new file is then resolved and passed to TryCheckIn with a minor
							// check-in.
							if (UseOnPrem)
							{
								File.SaveBinaryDirect(context, fileUrl, ms, true);
								ResourcePath fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
								newFile = web.GetFileByServerRelativePath(fileResourcePath);
								TryCheckIn(context, newFile, "Initial upload.", CheckinType.MinorCheckIn);
							}
							else
							{
								// In the cloud branch Files.Add and CheckIn are only queued; both
								// reach the server together in the
								// ExecuteQueryWithIncrementalRetry call below, and Overwrite
								// replaces a file already at fileUrl.
								FileCreationInformation fileCreationInformation = new FileCreationInformation
								{
									Url = fileUrl,
									ContentStream = ms,
									Overwrite = true
								};

								newFile = folder.Files.Add(fileCreationInformation);
								newFile.CheckIn("Initial upload.", CheckinType.MinorCheckIn);

								context.ExecuteQueryWithIncrementalRetry(5, 30000);
							}

							// A fresh context is created here only when a password is held.
							// Without one, Context stays as it is.
							if (Password != null) Context = GetSharePointContext();
							LogMessage("New file successfully created!");
							return true;
						}
					}
				}
				catch (MaximumRetryAttemptedException ex)
				{
					// Exhausted retries clear IsAuthenticated, so every later call on this
					// instance takes the not-authenticated path until it is set again.
					IsAuthenticated = false;
					LogErrorMessage(ex);
					return false;
				}
				catch (Exception ex)
				{
					LogErrorMessage(ex);
					return false;
				}
			}
			NotAuthenticatedException();
			return false;
		}
		#endregion

		#region Retrieve
		/// <summary>
		/// Needs two round trips: the first ExecuteQuery loads the file, so a missing file fails
		/// there; the stream's Value is only filled by the second, after which StreamToBytes
		/// buffers the whole content. Any failure returns null, so callers must check for it.
		/// </summary>
		public byte[] GetFileBytes(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						context.ExecuteQuery();

						//retrieving the file's bytes
						ClientResult<Stream> stream = file.OpenBinaryStream();
						context.ExecuteQuery();
						Byte[] byteArray = StreamToBytes(stream.Value);
						LogMessage("File byte array successfully retrieved!");
						return byteArray;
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
		/// Callers should read the returned stream promptly.
		/// </summary>
		public Stream GetFileStream(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);

						//retrieving the file's bytes

						Stream fileStream = null;

						// On-prem, OpenBinaryDirect fetches the content over HTTP at once;
						// otherwise OpenBinaryStream is queued and read after its batch runs. The
						// file proxy is never loaded, so a missing file surfaces from whichever
						// call fetches the content.
						if (UseOnPrem)
						{
							FileInformation fileInformation = File.OpenBinaryDirect(context, fileUrl);
							fileStream = fileInformation.Stream;
						}
						else
						{
							// The stream's value is filled only once its batch has run.
							ClientResult<Stream> stream = file.OpenBinaryStream();
							context.ExecuteQuery();
							fileStream = stream.Value;
						}

						context.ExecuteQuery();

						LogMessage("File stream successfully retrieved!");
						return fileStream;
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
		#endregion

		#region Move/Copy
		/// <summary>
		/// Load and CopyTo go to the server in one batch. Unlike MoveFile, no folders are created,
		/// so the destination folder must already exist; a missing source or an existing target
		/// with overwriteIfExist false ends as an exception and returns false.
		/// </summary>
		public bool CopyFile(string fileUrl, string newFileUrl, bool overwriteIfExist = false)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);

						//copying the file to the new location
						file.CopyTo(newFileUrl, overwriteIfExist);
						context.ExecuteQuery();
						// After a successful copy, Context is replaced every time, not only when
						// Password is set.
						Context = GetSharePointContext();
						LogMessage("File successfully copied!");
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
		/// The source is loaded in its own batch first, so a missing file fails before any
		/// destination folders are created.
		/// </summary>
		public bool MoveFile(string fileUrl, string newFileUrl, Microsoft.SharePoint.Client.MoveOperations moveOperation = MoveOperations.None)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						context.ExecuteQuery();

						//make sure that the destination folders exist
						string newFileFolder = newFileUrl.Substring(0, newFileUrl.LastIndexOf("/", StringComparison.Ordinal));
						EnsureFolderTreeExists(newFileFolder);

						//moving the file to the new location
						file.MoveTo(newFileUrl, moveOperation);
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully moved!");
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
		/// The whole move runs through this instance's Context and folder creation, and always uses
		/// MoveOperations.Overwrite, so a file already at newFileUrl is replaced.
		/// </summary>
		public bool MoveFileBetweenCenters(SharePointCrud destCrud, string fileUrl, string newFileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					Microsoft.SharePoint.Client.ClientContext srcContext = Context;
					{
						Web web = srcContext.Web;
						ResourcePath fileUri = ResourcePath.FromDecodedUrl(fileUrl);
						ResourcePath newFileUri = ResourcePath.FromDecodedUrl(newFileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(fileUri);
						srcContext.Load(file);
						srcContext.ExecuteQuery();

						//make sure that the destination folders exist
						string newFileFolder = newFileUrl.Substring(0, newFileUrl.LastIndexOf("/", StringComparison.Ordinal));
						EnsureFolderTreeExists(newFileFolder);

						// The target is passed as a ResourcePath built from the decoded URL rather
						// than as a plain string.
						file.MoveToUsingPath(newFileUri, MoveOperations.Overwrite);
						srcContext.ExecuteQuery();

						Context = GetSharePointContext();
						LogMessage("File successfully moved!");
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
		/// Use this version and return the file if you want the File to end up in a folder other than the library root
		/// </summary>
		/// <returns>Microsoft.SharePoint.Client.File</returns>
		public Microsoft.SharePoint.Client.File MoveFileByIdReturnFile(Guid fileId, string newFileUrl, Microsoft.SharePoint.Client.MoveOperations moveOperation = MoveOperations.Overwrite)
		{
			// Load and move share one batch, and no destination folders are created first. Because
			// the Guid stays with the file after a move, the file is fetched again by the same id,
			// and only LinkingUrl and Name are loaded on the returned File. Context is not
			// replaced, so the returned File stays bound to the current Context.
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						Microsoft.SharePoint.Client.File file = web.GetFileById(fileId);
						context.Load(file);
						ResourcePath newFileUri = ResourcePath.FromDecodedUrl(newFileUrl);
						file.MoveToUsingPath(newFileUri, moveOperation);
						context.ExecuteQuery();

						//Verify file has moved
						var movedFile = web.GetFileById(fileId);
						context.Load(movedFile, p => p.LinkingUrl, f => f.Name);
						context.ExecuteQuery();

						LogMessage("File successfully moved!");
						return movedFile;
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
		#endregion

		#region Delete/Recycle
		/// <summary>
		/// DeleteObject removes the file outright in the same batch as the load, whereas
		/// RecycleFile below sends it to the recycle bin.
		/// </summary>
		public bool DeleteFile(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.DeleteObject();
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully deleted!");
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
		/// Recycle is queued with the load and both run in one ExecuteQuery; on success Context is
		/// replaced.
		/// </summary>
		public bool RecycleFile(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.Recycle();
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully recycled!");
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
		#endregion

		#region Get File Info
		/// <summary>
		/// Only the properties loaded here can be read from the returned File.
		/// </summary>
		public Microsoft.SharePoint.Client.File GetFile(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						//load the properties of interest
						context.Load(file, f => f.Author, f => f.CheckedOutByUser, f => f.ListItemAllFields, f => f.LockedByUser, f => f.ModifiedBy);
						context.ExecuteQuery();
						LogMessage("File successfully retrieved!");
						return file;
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
		/// Only default properties are loaded, so reading Author, ModifiedBy or the list item on
		/// the returned File throws, because those were never requested.
		/// </summary>
		public Microsoft.SharePoint.Client.File GetFileBasic(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						context.ExecuteQuery();
						LogMessage("File successfully retrieved!");
						return file;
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
		/// Same loads as GetFile, but the file is found by its Guid, which stays valid after moves
		/// and renames.
		/// </summary>
		public Microsoft.SharePoint.Client.File GetFileById(Guid fileId)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						Microsoft.SharePoint.Client.File file = web.GetFileById(fileId);
						context.Load(file);
						//load the properties of interest
						context.Load(file, f => f.Author, f => f.CheckedOutByUser, f => f.ListItemAllFields, f => f.LockedByUser, f => f.ModifiedBy);
						context.ExecuteQuery();
						LogMessage("File successfully retrieved!");
						return file;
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
		/// Loads the default properties plus the list item's fields and Id, which gives callers the
		/// item's metadata columns.
		/// </summary>
		public Microsoft.SharePoint.Client.File GetFileAllProperties(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						context.Load(file, f => f.ListItemAllFields, f => f.ListItemAllFields.Id);
						context.ExecuteQuery();
						LogMessage("File successfully retrieved!");
						return file;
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
		#endregion

		#region Check-in/out
		/// <summary>
		/// On success Context is replaced only when Password is held, matching CreateFile and
		/// CheckInFile.
		/// </summary>
		public bool CheckOutFile(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.CheckOut();
						context.ExecuteQuery();
						if (Password != null) Context = GetSharePointContext();
						LogMessage("File successfully checked out!");
						return true;
					}
				}
				catch (Exception)
				{
					// Failure becomes false without CustomFileException or any log call, unlike
					// most methods here.
					return false;
				}
			}
			NotAuthenticatedException();
			return false;
		}

		/// <summary>
		/// UndoCheckOut is queued with the load, and Context is replaced after every success.
		/// </summary>
		public bool UndoCheckOutFile(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.UndoCheckOut();
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File check-out successfully undone!");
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
		/// With no arguments the check-in has an empty comment and is a minor check-in.
		/// </summary>
		public bool CheckInFile(string fileUrl, string comment = "", CheckinType type = CheckinType.MinorCheckIn)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.CheckIn(comment, type);
						context.ExecuteQuery();
						if (Password != null) Context = GetSharePointContext();
						LogMessage("File successfully checked in!");
						return true;
					}
				}
				catch (Exception)
				{
					// As in CheckOutFile, the exception is dropped and only false is returned.
					return false;
				}
			}
			NotAuthenticatedException();
			return false;
		}
		#endregion

		#region Miscellaneous
		/// <summary>
		/// Any failure, whether a missing file, an access error or exhausted retries, returns
		/// false, so false does not tell an absent file from an unreachable one; unlike CreateFile,
		/// running out of retries leaves IsAuthenticated unchanged.
		/// </summary>
		public bool FileExists(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						context.ExecuteQueryWithIncrementalRetry(5, 30000);
						LogMessage("File exists!");
						return true;
					}
				}
				catch (MaximumRetryAttemptedException ex)
				{
					CustomFileException(ex);
					return false;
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

		public bool FileCheckedOut(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						// Only CheckOutType and CheckedOutByUser are loaded; any CheckOutType
						// other than None counts as checked out.
						context.Load(file, t => t.CheckOutType, u => u.CheckedOutByUser);
						context.ExecuteQuery();
						if (file.CheckOutType != CheckOutType.None)
						{
							LogMessage("File is checked out!");
							return true;
						}
						// A file that is not checked out calls FileNotCheckedOutException and
						// returns false, the same result as a failed lookup.
						FileNotCheckedOutException();
						return false;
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
		/// Publish is queued with the load and both run in one batch; on success Context is
		/// replaced.
		/// </summary>
		public bool PublishFile(string fileUrl, string comment = "")
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.Publish(comment);
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully published!");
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
		/// Same flow as PublishFile with UnPublish; the comment defaults to empty.
		/// </summary>
		public bool UnPublishFile(string fileUrl, string comment = "")
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.UnPublish(comment);
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully unpublished!");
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
		/// Approve follows the same load, act, execute and context-replace sequence as PublishFile.
		/// </summary>
		public bool ApproveFile(string fileUrl, string comment = "")
		{
			if (IsAuthenticated)
			{
				try
				{
					//loading the file object
					Microsoft.SharePoint.Client.ClientContext context = Context;
					{
						Web web = context.Web;
						ResourcePath rpath = ResourcePath.FromDecodedUrl(fileUrl);
						Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativePath(rpath);
						context.Load(file);
						file.Approve(comment);
						context.ExecuteQuery();
						Context = GetSharePointContext();
						LogMessage("File successfully approved!");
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

		#endregion
		#endregion
	}
}
