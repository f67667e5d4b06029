/*
 * Reads, creates, updates, deletes, recycles and changes the status of tasks in a SharePoint list
 * through the client object model, and pages through search results for a content type. Each
 * public method checks IsAuthenticated first and then works through the stored Context. The task
 * methods load the web and build the list path from its server-relative URL before they touch the
 * list. Failures are caught and written to the shared HasErrors, Message, InnerException and
 * StackTrace properties by CustomFileException or LogErrorMessage, and the method returns null or
 * false. Success sets the same properties through LogMessage, and every method that writes
 * replaces Context after a successful ExecuteQuery.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.Search.Query;
using SollaRo.CommonServicesReference.CommonClasses;
using System.Diagnostics;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region Task CRUD operations
        /// <summary>
        /// Takes three round trips: the web for its ServerRelativeUrl, the list for its Id, then
        /// the item itself. On any failure CustomFileException records a mapped message and null is
        /// returned. When not authenticated, only the error is recorded and null is returned.
        /// Context is read here but not replaced.
        /// </summary>
        public ListItem GetTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // The braces below only scope the block; the context stays in the Context
                    // property and is not disposed here.
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        // ServerRelativeUrl can be read only after the web has been loaded and the
                        // query executed, so this round trip has to come before the list path is
                        // built.
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        // For example, a server-relative URL of /sites/team and a taskFolderName
                        // of Tasks give the list path /sites/team/Lists/Tasks.
                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        // The list is loaded first, so that its Id can be read below.
                        clientContext.ExecuteQuery();

                        ListItem task = web.Lists.GetById(taskList.Id).GetItemById(taskId);         
                        clientContext.Load(task);                                                 
                        clientContext.ExecuteQuery();                                                

                        // The success message is set only after all three round trips have
                        // succeeded, so a caller can read Message and HasErrors to learn the
                        // outcome.
                        LogMessage("Tasks successfully retrieved!");
                        return task;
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

        /// <summary>
        /// Finds a task by Title instead of by id. It fetches the list's items and compares each
        /// Title with taskTitle exactly, case included. The loop does not stop at a match, so when
        /// several items share the title, the last one in the returned order is the one kept.
        /// </summary>
        public ListItem GetTask(string taskFolderName, string taskTitle)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();
                        
                        CamlQuery query = new CamlQuery
                        {
                            ViewXml = ""
                        };                      
                        
                        // The items come back in one batch, so the comparison loop below runs
                        // locally without further server calls.
                        ListItemCollection taskItems = web.Lists.GetById(taskList.Id).GetItems(query);
                        clientContext.Load(taskItems);                                                 
                        clientContext.ExecuteQuery();

                        
                        ListItem taskListItem = taskItems[0];
                        taskListItem = null;

                        foreach (ListItem item in taskItems)
                        {
                            if (item["Title"].ToString() == taskTitle)
                            {
                                taskListItem = item;
                            }
                        }

                        // The chosen item is loaded again in the same context, which costs one
                        // more round trip before it is returned.
                        clientContext.Load(taskListItem);
                        clientContext.ExecuteQuery();

                        LogMessage("Tasks successfully retrieved!");
                        return taskListItem;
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

        /// <summary>
        /// Builds a new item from the arguments and sends the add, the field writes and the load in
        /// a single ExecuteQuery. The defaults are 0.0 percent complete, priority "(2) Normal" and
        /// status "Not Started". The list is not loaded first because AddItem works on the list
        /// proxy, so only the web needs its own round trip. If the call fails, Context is left as
        /// it was, because the replacement comes after ExecuteQuery.
        /// </summary>
        public ListItem CreateTask(string taskFolderName, string taskName, DateTime startDate, DateTime dueDate, double percentComplete = 0.0, string description = "", string priority = "(2) Normal", string status = "Not Started")
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));

                        // The leaf name is the task name, so it matches the Title written below.
                        ListItemCreationInformation listItemCreationInformation = new ListItemCreationInformation
                        {
                            UnderlyingObjectType = FileSystemObjectType.File,
                            LeafName = taskName
                        };



                        ListItem listItem = taskList.AddItem(listItemCreationInformation);
                        listItem["Title"] = taskName;
                        listItem["StartDate"] = startDate;
                        listItem["DueDate"] = dueDate;
                        // PercentComplete is written as a fraction, so 0.5 means half done;
                        // CompleteTask writes 1 for a finished task.
                        listItem["PercentComplete"] = percentComplete;
                        listItem["Body"] = description;
                        listItem["Priority"] = priority;
                        listItem["Status"] = status;

                        // Update only marks the field writes for saving; they reach the server
                        // with the ExecuteQuery two lines below, together with the add.
                        listItem.Update();
                        clientContext.Load(listItem);
                        clientContext.ExecuteQuery();
                        // A fresh context is stored for the next call on this instance.
                        Context = GetSharePointContext();
                        LogMessage("Task successfully created!");
                        return listItem;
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

        /// <summary>
        /// Copies an existing item into the list. The new item's object type comes from the source,
        /// its leaf name from the source's Title, and every entry in the source's FieldValues is
        /// written under the same key. The source must have a Title value, because the leaf name is
        /// built from it. FieldValues holds only what was loaded for the source, so fields that
        /// were not retrieved there are not copied.
        /// </summary>
        public ListItem CreateTask(string taskFolderName, ListItem taskListItem)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));

                        ListItemCreationInformation listItemCreationInformation = new ListItemCreationInformation
                        {
                            UnderlyingObjectType = taskListItem.FileSystemObjectType,
                            LeafName = taskListItem["Title"].ToString()
                        };
                        

                                                         
                        ListItem listItem = taskList.AddItem(listItemCreationInformation);
                        // The keys are the field names held in FieldValues, so the target list
                        // needs fields with the same names.
                        foreach (var item in taskListItem.FieldValues)
	                    {
                            listItem[item.Key] = item.Value;
	                    }
                        listItem.Update();
                        clientContext.Load(listItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully created!");
                        return listItem;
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

        /// <summary>
        /// Overwrites the item with id taskId with every field value of taskListItem, keyed by
        /// field name; fields the source does not hold keep their server values. Apart from loading
        /// the web, the lookup, the writes, Update and Load all travel in one ExecuteQuery. An
        /// unknown id therefore shows up as the exception of that call and leads to a null return.
        /// </summary>
        public ListItem UpdateTask(string taskFolderName, int taskId, ListItem taskListItem)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));

                        ListItem targetListItem = taskList.GetItemById(taskId);
                        

                        foreach (var item in taskListItem.FieldValues)
                        {
                            targetListItem[item.Key] = item.Value;
                        }
                        targetListItem.Update();
                        clientContext.Load(targetListItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully updated!");
                        return targetListItem;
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

        /// <summary>
        /// Loads the list to read its Id, gets the item through GetListItem and removes it with
        /// DeleteObject. Unlike Recycle in RecycleTask, DeleteObject does not send the item to the
        /// recycle bin. DeleteObject only queues the deletion; the ExecuteQuery that follows sends
        /// it, and true is returned only after that call succeeds.
        /// </summary>
        public bool DeleteTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        ListItem taskListItem = GetListItem(taskList.Id, taskId);

                        taskListItem.DeleteObject();

                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully deleted!");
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

        /// <summary>
        /// Follows the same path as DeleteTask but calls Recycle, so the item goes to the recycle
        /// bin and can be restored from there. The value returned by Recycle is not read.
        /// </summary>
        public bool RecycleTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        ListItem taskListItem = GetListItem(taskList.Id, taskId);

                        taskListItem.Recycle();

                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully recycled!");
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

        /// <summary>
        /// Moves a task to "In Progress". The current Status is read first, which needs its own
        /// round trip. "In Progress" and "Completed" are refused: an error is recorded, false is
        /// returned and no write is sent. Any other value, including "Not Started", is overwritten.
        /// The comparison is exact, so a status that differs only in case is not caught by either
        /// case.
        /// </summary>
        public bool StartTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));

                        ListItem taskListItem = taskList.GetItemById(taskId);
                        clientContext.Load(taskListItem);
                        clientContext.ExecuteQuery();

                        switch (taskListItem["Status"].ToString())
                        {
                            case "In Progress":
                                TaskAlreadyStartedException();
                                return false;

                            case "Completed":
                                TaskAlreadyCompletedException();
                                return false;
                        }

                        taskListItem["Status"] = "In Progress";

                        // The new status reaches the server only here; Context is replaced and
                        // true returned only after this round trip succeeds.
                        taskListItem.Update();
                        clientContext.Load(taskListItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully started!");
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

        /// <summary>
        /// Marks a task done unless its status is "Completed" or "Not Started". Those two are
        /// refused with a recorded error and a false return, so a task still at "Not Started" has
        /// to go through StartTask first. Any other status, such as "In Progress", is accepted.
        /// </summary>
        public bool CompleteTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    ClientContext clientContext = Context;
                    {

                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        List taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));

                        ListItem taskListItem = taskList.GetItemById(taskId);
                        clientContext.Load(taskListItem);
                        clientContext.ExecuteQuery();

                        switch (taskListItem["Status"].ToString())
                        {
                            case "Completed":
                                TaskAlreadyCompletedException();
                                return false;

                            case "Not Started":
                                TaskNotStartedException();
                                return false;
                        }

                        // 1 is the fraction for fully complete. It is set together with the
                        // status, so both change in the same write.
                        taskListItem["PercentComplete"] = 1;
                        taskListItem["Status"] = "Completed";

                        taskListItem.Update();
                        clientContext.Load(taskListItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully completed!");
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

        #endregion

        #region Error logging
        /// <summary>
        /// Records a failure in the shared status properties: HasErrors becomes true, Message takes
        /// the exception's message, InnerException takes the inner exception's message or null, and
        /// StackTrace takes the trace. The helpers below never throw the exceptions they build, so
        /// for them StackTrace is null. They also pass new Exception() as the inner exception, so
        /// InnerException holds the default message of a bare Exception.
        /// </summary>
        private void LogErrorMessage(Exception ex)
        {
            HasErrors = true;
            Message = ex.Message;
            InnerException = ex.InnerException != null ? ex.InnerException.Message : null;
            StackTrace = ex.StackTrace;
        }

        /// <summary>
        /// Records success and clears whatever an earlier failure left. HasErrors becomes false,
        /// InnerException null, and StackTrace an empty string rather than null.
        /// </summary>
        private void LogMessage(string message)
        {
            HasErrors = false;
            Message = message;
            InnerException = null;
            StackTrace = string.Empty;
        }

        /// <summary>
        /// Each helper from here on builds an exception with a fixed message only to hand it to
        /// LogErrorMessage; none of them throws.
        /// </summary>
        private void NoCredentialsException()
        {
            Exception e = new Exception("Credentials missing!", new Exception());
            LogErrorMessage(e);
        }

        private void NotAuthenticatedException()
        {
            Exception e = new Exception("Not authenticated!", new Exception());
            LogErrorMessage(e);
        }

        private void FileNotFoundException()
        {
            Exception e = new Exception("File not found!", new Exception());
            LogErrorMessage(e);
        }

        /// <summary>
        /// This overload keeps the server's own message, so the column name it contains is
        /// preserved in Message.
        /// </summary>
        private void ColumnNotFoundException(string message)
        {
            Exception e = new Exception(message, new Exception());
            LogErrorMessage(e);
        }

        private void ColumnNotFoundException()
        {
            Exception e = new Exception("Column not found!", new Exception());
            LogErrorMessage(e);
        }

        private void FileNotNewerException()
        {
            Exception e = new Exception("File being uploaded is not newer!", new Exception());
            LogErrorMessage(e);
        }

        private void FileApprovalNotSetException()
        {
            Exception e = new Exception("File Approval is not set!", new Exception());
            LogErrorMessage(e);
        }

        private void FileNotPublishedException()
        {
            Exception e = new Exception("File is not published!", new Exception());
            LogErrorMessage(e);
        }

        private void FileCheckedOutException()
        {
            Exception e = new Exception("File is checked out!", new Exception());
            LogErrorMessage(e);
        }

        private void FileNotCheckedOutException()
        {
            Exception e = new Exception("File is not checked out!", new Exception());
            LogErrorMessage(e);
        }

        private void ContentTypeNotFoundException()
        {
            Exception e = new Exception("Content Type not found!", new Exception());
            LogErrorMessage(e);
        }

        private void ObjectNotFoundException()
        {
            Exception e = new Exception("Object not found!", new Exception());
            LogErrorMessage(e);
        }

        private void FileExistsException()
        {
            Exception e = new Exception("File exists!", new Exception());
            LogErrorMessage(e);
        }

        private void SiteExistsException()
        {
            Exception e = new Exception("Site already in use!", new Exception());
            LogErrorMessage(e);
        }

        private void TaskAlreadyStartedException()
        {
            Exception e = new Exception("Task already started!", new Exception());
            LogErrorMessage(e);
        }

        private void TaskAlreadyCompletedException()
        {
            Exception e = new Exception("Task already completed!", new Exception());
            LogErrorMessage(e);
        }

        private void TaskNotStartedException()
        {
            Exception e = new Exception("Task not started yet!", new Exception());
            LogErrorMessage(e);
        }

        /// <summary>
        /// Maps a caught exception to one of the helper messages by searching its lowercased
        /// message for known phrases. The groups are tried in a fixed order and the first match
        /// wins. True means a mapped message was recorded; false means the raw exception was
        /// recorded through LogErrorMessage. The callers in this file ignore the return value.
        /// </summary>
        private bool CustomFileException(Exception ex)
        {
            // The column test runs first because "does not exist" also belongs to the file group
            // below. For example, "Column 'Foo' does not exist." keeps its own text through
            // ColumnNotFoundException. "List 'Tasks' does not exist." does not start with column,
            // so it falls through and becomes "File not found!".
            if (ex.Message.ToLower().StartsWith("column") && ex.Message.ToLower().IndexOf("does not exist") >= 0)
            {
                ColumnNotFoundException(ex.Message);
                return true;
            }
            else
            {
                string[] cannotOpen = new string[] { "cannot open", "file not found", "does not exist" };
                foreach (string item in cannotOpen)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileNotFoundException();
                        return true;
                    }
                }

                string[] approvalNotSet = new string[] { "you can only approve" };
                foreach (string item in approvalNotSet)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileApprovalNotSetException();
                        return true;
                    }
                }

                string[] notPublished = new string[] { "you can only unpublish" };
                foreach (string item in notPublished)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileNotPublishedException();
                        return true;
                    }
                }

                // This group has to come before the "checked out" group, because that phrase is
                // contained in "not checked out". Otherwise "The file is not checked out." would
                // be reported as checked out.
                string[] notCheckedOut = new string[] { "not checked out" };
                foreach (string item in notCheckedOut)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileNotCheckedOutException();
                        return true;
                    }
                }

                string[] checkedOut = new string[] { "checked out" };
                foreach (string item in checkedOut)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileCheckedOutException();
                        return true;
                    }
                }

                // An access denial is recorded with the same text as a failed authentication
                // check, "Not authenticated!".
                string[] accessDenied = new string[] { "access denied" };
                foreach (string item in accessDenied)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        NotAuthenticatedException();
                        return true;
                    }
                }

                string[] objectNotFound = new string[] { "from null object" };
                foreach (string item in objectNotFound)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        ObjectNotFoundException();
                        return true;
                    }
                }

                string[] exists = new string[] { "already exists" };
                foreach (string item in exists)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        FileExistsException();
                        return true;
                    }
                }

                // "already in use" is tested after "already exists", so a message that contains
                // both phrases is reported as an existing file.
                string[] sites = new string[] { "already in use" };
                foreach (string item in sites)
                {
                    if (ex.Message.ToLower().Contains(item))
                    {
                        SiteExistsException();
                        return true;
                    }
                }
            }
            // Reached only when no phrase matched; the original message, inner message and stack
            // trace are recorded unchanged.
            LogErrorMessage(ex);
            return false;
        }


        #endregion

        /// <summary>
        /// Runs a keyword search for list items that are not documents, filtered to the given
        /// content type, and pages through the results 500 rows at a time. Failures go straight to
        /// LogErrorMessage, so search errors keep their raw message instead of the mapping done by
        /// CustomFileException. On failure null is returned; otherwise the list is returned after
        /// the paging loop ends.
        /// </summary>
        public List<Client> GetClientsWithSearch(string contentTypeId)
        {
            if (IsAuthenticated)
            {
                List<Client> clients = new List<Client>();

                try
                {
                    int startRow = 0;
                    ClientContext clientContext = Context;
                    {
                        // The content type id is placed between single quotes in the query text
                        // exactly as given, so its value becomes part of the query.
                        var standardSearchQuery = $"(contentclass:STS_ListItem AND IsDocument:False) ContentTypeId: '{contentTypeId}'";

                        var executor = new SearchExecutor(clientContext);

                        ClientResult<ResultTableCollection> results;

                        do
                        {

                            // The pages start at rows 0, 500, 1000 and so on.
                            KeywordQuery keywordQuery = GetClientSearchQuery(clientContext, standardSearchQuery, startRow, 500);
                            // ExecuteQuery on the executor only queues the search. results.Value
                            // is filled only by the context's ExecuteQuery on the next line, so
                            // both calls are needed for each page.
                            results = executor.ExecuteQuery(keywordQuery);
                            clientContext.ExecuteQuery();

                            // Only the first result table of each response is read, both here and
                            // in the loop condition.
                            List<IDictionary<string, object>> resultList = results.Value[0].ResultRows.ToList();

                            object resultItem;
                            foreach (var item in resultList)
                            {
                                item.TryGetValue("Title", out resultItem);
                            }
                            // The loop stops after the first page that has no rows, so one extra
                            // query is always sent. With 1200 results and 500 rows per page,
                            // requests start at 0, 500, 1000 and 1500, and the last one returns
                            // nothing.
                            startRow += 500;
                        }

                        while (results.Value[0].ResultRows.Any());

                        // The success message is set only after the empty page has ended the loop;
                        // an exception on any page skips it and returns null instead.
                        LogMessage("Files successfully retrieved!");
                    }
                    return clients;
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }
    }
}
