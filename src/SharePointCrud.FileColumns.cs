/*
 * Reads and writes the list-item fields of SharePoint files through the CSOM client context, lists
 * files, and uploads files while keeping their timestamps. Each public method first checks
 * IsAuthenticated and works on the shared Context: it queues loads and changes, then sends them
 * with ExecuteQuery. Failures go to CustomFileException or LogErrorMessage, and the method returns
 * false or null. After a successful update, several methods replace Context with a new one from
 * GetSharePointContext when Password is set. Uploads call FileExists to choose between updating an
 * existing file and creating a new one.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace SharePointCrudLibrary
{
	public partial class SharePointCrud
	{
        // Update single file column
        public bool UpdateFileColumn(string fileUrl, string columnName, string columnValue = null)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						// RequestTimeout is in milliseconds, so 3600000 allows one hour per
						// request.
						ctx.RequestTimeout = 3600000;
						Web web = ctx.Web;

						// GetColumn maps the given name to a Field. A null result sends control to
						// the else branch, which writes nothing.
						Field column = GetColumn(columnName);

						if (column != null)
						{
							var columnInternalName = column.InternalName;

							// FromDecodedUrl takes the path unescaped, so names that contain
							// characters such as % or # are passed as they are.
							ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
							var file = web.GetFileByServerRelativePath(resourcePath);
							// Only the one field of the list item is requested. Nothing is sent
							// until ExecuteQuery.
							ctx.Load(file, i => i.ListItemAllFields[columnInternalName]);

							// Check-out, the field change and the check-in are queued in this
							// order, and the single ExecuteQuery below sends them as one batch.
							// The edit happens on the checked-out file and is saved as a minor
							// version.
							file.CheckOut();

							ListItem item = file.ListItemAllFields;
							// With the default columnValue, null is written to the field.
							item[columnInternalName] = columnValue;

							item.Update();
							file.CheckIn($"File column {columnName} updated!", CheckinType.MinorCheckIn);

							// This one round trip runs the load, check-out, update and check-in.
							// An error from any of them lands in the catch block.
							ctx.ExecuteQuery();

							// A new context is built for the next call. This only happens when a
							// password is stored; otherwise Context stays as it is.
							if (Password != null) Context = GetSharePointContext();

							LogMessage("File column successfully updated!");
							return true;
						}
						else
						{
							ColumnNotFoundException();
							return false;
						}
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update single file column - Maintain previous modified date
		public bool UpdateFileColumnMaintainModifiedDate(string fileUrl, string columnName, string columnValue = null, bool maintainModifiedDate = false)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;

						Field column = GetColumn(columnName);

						if (column != null)
						{
							var columnInternalName = column.InternalName;

							ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
							var file = web.GetFileByServerRelativePath(resourcePath);
							// Modified is loaded together with the target column so that its
							// current value can be written back.
							ctx.Load(file, i => i.ListItemAllFields[columnInternalName], i => i.ListItemAllFields["Modified"]);
							// The previous modified date is read first, to be written back with the column.
							if (maintainModifiedDate) ctx.ExecuteQuery();

							file.CheckOut();

							ListItem item = file.ListItemAllFields;
							item[columnInternalName] = columnValue;
							// Reassigning Modified to the value read by the earlier ExecuteQuery
							// sends the old date with the update. When maintainModifiedDate is
							// false, neither that query nor this line runs, so no earlier value is
							// loaded.
							if (maintainModifiedDate) item["Modified"] = item["Modified"];

							item.Update();
							file.CheckIn($"File column {columnName} updated!", CheckinType.MinorCheckIn);

							ctx.ExecuteQuery();

							if (Password != null) Context = GetSharePointContext();

							LogMessage("File column successfully updated!");
							return true;
						}
						else
						{
							ColumnNotFoundException();
							return false;
						}
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update single file column - Maintain previous modified date - Do not get internal name
		public bool UpdateFileColumnMaintainModifiedDateDontUseInternalName(string fileUrl, string columnName, string columnValue = null, bool maintainModifiedDate = false)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						// The caller's name is used directly as the internal field name, with no
						// GetColumn lookup. There is no column-not-found branch, so an unknown
						// name fails at ExecuteQuery and returns false through the catch block.
						var columnInternalName = columnName;

						Web web = ctx.Web;

						ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
						var file = web.GetFileByServerRelativePath(resourcePath);
						ctx.Load(file, i => i.ListItemAllFields[columnInternalName], i => i.ListItemAllFields["Modified"]);
						// The previous modified date is read first, to be written back with the column.
						if (maintainModifiedDate) ctx.ExecuteQuery();

						file.CheckOut();

						ListItem item = file.ListItemAllFields;
						item[columnInternalName] = columnValue;
						if (maintainModifiedDate) item["Modified"] = item["Modified"];

						item.Update();
						file.CheckIn($"File column {columnName} updated!", CheckinType.MinorCheckIn);

						ctx.ExecuteQuery();

						if (Password != null) Context = GetSharePointContext();

						LogMessage("File column successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update single file column using Guid fileId
		public bool UpdateFileColumnUseFileId(Guid fileId, string columnName, string columnValue, string httpDecorate)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;
						// The handler stays attached to the shared context after this method
						// returns. Every later request on that context carries this User-Agent
						// until Context is replaced.
						ctx.ExecutingWebRequest += (sender, e) =>
						{
							e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
						};

						var columnInternalName = columnName;

						// The file is found by its unique id rather than by path, so renames and
						// moves do not affect the lookup.
						var file = web.GetFileById(fileId);
						ctx.Load(file, i => i.ListItemAllFields[columnInternalName]);

						file.CheckOut();

						ListItem item = file.ListItemAllFields;
						item[columnInternalName] = columnValue;

						item.Update();
						file.CheckIn($"File column {columnName} updated!", CheckinType.MinorCheckIn);

						ctx.ExecuteQuery();

						if (Password != null) Context = GetSharePointContext();

						LogMessage("File column successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update multiple file columns - takes a dictionary as a parameter
		public bool UpdateFileColumns(string fileUrl, Dictionary<string, string> columnsAndValues)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						ctx.RequestTimeout = 3600000;
						Web web = ctx.Web;

						// Set Item values
						ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
						var file = web.GetFileByServerRelativePath(resourcePath);
						var item = file.ListItemAllFields;
						// The item's load is only queued, and the values below are set on the
						// client object before it runs.
						ctx.Load(item);

						// Keys are used as internal field names exactly as given. There is no
						// check-out or check-in here.
						foreach (var kvp in columnsAndValues)
						{
							item[kvp.Key] = kvp.Value;
						}

						item.Update();
						// All values go in one request, so an error on any column throws from here
						// and the method returns false.
						ctx.ExecuteQuery();

						if (Password != null) Context = GetSharePointContext();

						LogMessage("File columns successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update multiple file columns one by one - takes a dictionary as a parameter
		public bool UpdateFileColumnsOneByOne(string fileUrl, Dictionary<string, string> columnsAndValues)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;

						// Set item values
						ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
						var file = web.GetFileByServerRelativePath(resourcePath);
						var item = file.ListItemAllFields;
						ctx.Load(item);

						// Each pair is sent in its own request, so a failing column does not stop
						// the columns after it.
						foreach (var kvp in columnsAndValues)
						{
							try
							{
								item[kvp.Key] = kvp.Value;
								item.Update();
								ctx.ExecuteQuery();
							}
							catch (Exception)
							{
								// Reset the file/itm as the below declarations error out after each failure for some reason.
								file = web.GetFileByServerRelativePath(resourcePath);
								item = file.ListItemAllFields;
								ctx.Load(item);
								// The item is reloaded before the next pair. If this reload
								// throws, the outer catch ends the method with false.
								ctx.ExecuteQuery();
							}
						}

						// The method reaches this point and returns true even when some columns
						// failed inside the loop.
						if (Password != null) Context = GetSharePointContext();

						LogMessage("File columns successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Get single file column
		public string GetFileColumn(string fileUrl, string columnName)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;

						Field column = GetColumn(columnName);

						if (column != null)
						{
							var columnInternalName = column.InternalName;

							ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
							var file = web.GetFileByServerRelativePath(resourcePath);
							ctx.Load(file, i => i.ListItemAllFields[columnInternalName]);

							// The round trip must finish before the item's value can be read
							// below.
							ctx.ExecuteQuery();

							ListItem item = file.ListItemAllFields;
							// An empty field gives null, and calling ToString on it throws. The
							// catch block turns that into a null return.
							var columnValue = item[column.InternalName].ToString();

							LogMessage("File column successfully retrieved!");
							return columnValue;
						}
						else
						{
							ColumnNotFoundException();
							return null;
						}
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return null;
				}
			}
			else
			{
				NotAuthenticatedException();
				return null;
			}
		}

		// Update File Created Date
		public bool UpdateFileCreatedDate(string fileUrl, DateTime date)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;
						ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
						var file = web.GetFileByServerRelativePath(resourcePath);
						// Both the file and its list item are loaded in the same batch as the
						// Created change. There is no check-out, and Context is not replaced
						// afterwards.
						ctx.Load(file);
						ctx.Load(file, f => f.ListItemAllFields);
						var listItem = file.ListItemAllFields;

						// The DateTime is assigned as given, with its Kind unchanged.
						listItem["Created"] = date;
						listItem.Update();

						ctx.ExecuteQuery();

						LogMessage("File successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Update File Modified Date
		public bool UpdateFileModifiedDate(string fileUrl, DateTime date)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						Web web = ctx.Web;
						ResourcePath resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
						var file = web.GetFileByServerRelativePath(resourcePath);
						ctx.Load(file);
						ctx.Load(file, f => f.ListItemAllFields);
						var listItem = file.ListItemAllFields;

						// This works like UpdateFileCreatedDate but writes the Modified field.
						listItem["Modified"] = date;
						listItem.Update();

						ctx.ExecuteQuery();

						LogMessage("File successfully updated!");
						return true;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Write fileStream to a byte array
		private byte[] StreamToBytes(Stream stream)
		{
			// The buffer is 102400 bytes. A 250,000-byte stream is copied in reads of at most
			// 102400 bytes, for example 102400, 102400 and 45200, and the loop stops when Read
			// returns 0. Reading starts at the stream's current position, and the caller keeps
			// ownership of the stream.
			byte[] buffer = new byte[102400];
			using (MemoryStream memoryStream = new MemoryStream())
			{
				int read = 0;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					memoryStream.Write(buffer, 0, read);
				}
				return memoryStream.ToArray();
			}
		}

		// Get list files fast
		public IEnumerable<ListItem> GetListFilesFast(string listUrl, string folderPath, bool recursive)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						// The Where clause keeps rows whose FSObjType is 0, which are files rather
						// than folders. Rows are sorted by FileLeafRef, and only the six listed
						// fields are returned.
						string camlString = @"<View Scope='RecursiveAll'>  
                            <Query> 
                                <Where>
                                    <Eq>
                                        <FieldRef Name='FSObjType' />
                                        <Value Type='Integer'>0</Value>
                                    </Eq>
                                </Where>
                                <OrderBy>
                                    <FieldRef Name='FileLeafRef' />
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
                            </ViewFields> 
                        </View>";

						CamlQuery camlQuery = new CamlQuery();
						// The query is limited to this folder.
						camlQuery.FolderServerRelativeUrl = folderPath;
						camlQuery.ViewXml = camlString;

						if (!recursive)
						{
							// String.Replace removes both Scope attributes, on View and on
							// ViewAttributes. The query then uses the default scope, which covers
							// only the folder's direct contents.
							camlQuery.ViewXml = camlString.Replace(" Scope='RecursiveAll'", string.Empty);
						}

						// List
						var list = GetList(listUrl);
						var items = list.GetItems(camlQuery);

						ctx.Load(items);
						ctx.ExecuteQuery();

						if (Password != null) Context = GetSharePointContext();

						LogMessage("Files successfully returned!");
						// The items are already loaded, so they can still be read after the
						// context is replaced.
						return items;
					}
				}
				catch (Exception ex)
				{
					CustomFileException(ex);
					return null;
				}
			}
			else
			{
				NotAuthenticatedException();
				return null;
			}
		}

		// Uploads file and Maintains Modified and created date
		public bool UploadFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
		{
			if (IsAuthenticated)
			{
				// The existence check picks the path to take, and the date strings are passed
				// through unchanged.
				if(FileExists(fileUrl))
					return UpdateFileRetainDates(fileUrl, filePath, dateCreated, dateModified);
				else
					return CreateFileRetainDates(fileUrl, filePath, dateCreated, dateModified);
            }
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}

		// Updates file and Maintains Modified and created date
		private bool UpdateFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
		{
			if (IsAuthenticated)
			{
				try
				{
					ClientContext ctx = Context;
					{
						// FileMode.Open requires the local file to exist. Otherwise the
						// constructor throws, and the general catch returns false.
						using (FileStream fs = new FileStream(filePath, FileMode.Open))
						{
							Web web = ctx.Web;
							var lastIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
							// For "/sites/a/docs/x.txt", lastIndex points at the last slash and
							// folderUrl becomes "/sites/a/docs". A URL with no slash gives an
							// empty folder URL.
							var folderUrl = lastIndex >= 0 ? fileUrl.Remove(lastIndex) : string.Empty;
							EnsureFolderTreeExists(folderUrl);

							Folder folder = web.GetFolderByServerRelativeUrl(folderUrl);
							var file = web.GetFileByServerRelativeUrl(fileUrl);
							ctx.Load(file, f => f.TimeLastModified);
							// The arguments are a retry count of 5 and a delay of 30000. Running
							// out of retries throws MaximumRetryAttemptedException, which is
							// handled below.
							ctx.ExecuteQueryWithIncrementalRetry(5, 30000);

							var localLastWriteTime = System.IO.File.GetLastWriteTimeUtc(filePath);
							var destinationLastWriteTime = file.TimeLastModified;

							// Both times are cut to whole seconds before they are compared. For
							// example, a local 10:15:30.900 and a server 10:15:30 both become
							// 10:15:30, so the local file is not newer.
							var localDateInWholeSeconds = new DateTime(localLastWriteTime.Year, localLastWriteTime.Month, localLastWriteTime.Day, localLastWriteTime.Hour, localLastWriteTime.Minute, localLastWriteTime.Second);
							var destinationDateInWholeSeconds = new DateTime(destinationLastWriteTime.Year, destinationLastWriteTime.Month, destinationLastWriteTime.Day, destinationLastWriteTime.Hour, destinationLastWriteTime.Minute, destinationLastWriteTime.Second);

							bool localFileIsNewer = localDateInWholeSeconds > destinationDateInWholeSeconds;

							// The condition comes down to !OverwriteFileIfNewer ||
							// localFileIsNewer. With the flag off the upload always runs; with it
							// on, the upload runs only when the local time is strictly later, and
							// equal seconds go to FileNotNewerException.
							if ((OverwriteFileIfNewer && localFileIsNewer) || !OverwriteFileIfNewer)
							{
								file.CheckOut();

								// Upload file
								byte[] fileContents = StreamToBytes(fs);
								var contents = new MemoryStream(fileContents);
								FileCreationInformation fileCreationInfo = new FileCreationInformation()
								{
									Url = fileUrl,
									ContentStream = contents,
									Overwrite = true
								};

								// With Overwrite set, Add replaces the existing content at
								// fileUrl. The returned file object is the one checked in,
								// together with the queued check-out, in the next request.
								file = folder.Files.Add(fileCreationInfo);
								file.CheckIn("Updated.", CheckinType.MinorCheckIn);

								ctx.ExecuteQueryWithIncrementalRetry(5, 30000);

								// Update modified date
								file.ListItemAllFields["Modified"] = localLastWriteTime;
								file.ListItemAllFields.Update();
								ctx.ExecuteQueryWithIncrementalRetry(5, 30000);

								if (Password != null) Context = GetSharePointContext();

								LogMessage("File successfully updated!");
								return true;
							}
							else
							{
								FileNotNewerException();
								return false;
							}
						}
					}
				}
				catch (MaximumRetryAttemptedException ex)
				{
					// Sometimes the user has to re-auth. Setting IsAuthenticated to false forces that.
					IsAuthenticated = false;

					LogErrorMessage(ex);
					return false;
				}
				catch (Exception ex)
				{
					// Other exceptions are only logged, and IsAuthenticated is left unchanged.
					LogErrorMessage(ex);
					return false;
				}
			}
			else
			{
				NotAuthenticatedException();
				return false;
			}
		}
	}
}
