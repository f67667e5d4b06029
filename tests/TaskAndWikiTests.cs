/*
 * Covers task list operations and wiki page creation. Each test makes its own site, and WithTasks
 * also adds a list named Tasks from the Tasks template. Tasks can then be created, read by id or
 * title, updated, moved through their status and removed. The wiki test writes HTML to a temporary
 * file and checks what is stored in the page's Wiki Content column. It also covers refusal on an
 * existing name, overwrite on request and failure for a missing local file. In the failing cases
 * shown, calls return false or null and leave the reason in Message.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class TaskAndWikiTests
    {
        static SharePointCrud WithTasks()
        {
            string path;
            SharePointCrud crud = Sites.Connect(Sites.NewUrl(out path));
            crud.CreateList(new ListCreationInformation { Title = "Tasks", TemplateType = (int)ListTemplateType.Tasks });
            return crud;
        }

        [Fact]
        public void Tasks_AreCreatedAndFoundByIdAndTitle()
        {
            SharePointCrud crud = WithTasks();
            DateTime due = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // A new task starts as "Not Started", and the description lands in Body, as the copy
            // below shows.
            ListItem task = crud.CreateTask("Tasks", "Write report", DateTime.UtcNow, due, description: "Quarterly");
            Assert.Equal("Not Started", task["Status"]);
            // A UTC due date reads back equal.
            Assert.Equal(due, crud.GetTask("Tasks", task.Id)["DueDate"]);
            // This overload copies an existing task, found here by title, into a new item.
            ListItem copy = crud.CreateTask("Tasks", crud.GetTask("Tasks", "Write report"));
            Assert.Equal("Quarterly", copy["Body"]);
            Assert.Equal(new[] { "Write report", "Write report" }, crud.GetTasks("Tasks").Select(t => t["Title"]));
            // With two tasks of the same title, the title lookup returns the later-created one.
            Assert.Equal(copy.Id, crud.GetTask("Tasks", "Write report").Id);
            Assert.Null(crud.GetTask("Tasks", "Nothing"));
            // An unknown list gives null and the same "File not found!" message as a missing file.
            Assert.Null(crud.GetTask("Chores", 1));
            Assert.Equal("File not found!", crud.Message);
        }

        [Fact]
        public void UpdateTask_WritesTheGivenItemsFields()
        {
            SharePointCrud crud = WithTasks();
            ListItem task = crud.CreateTask("Tasks", "Draft", DateTime.UtcNow, DateTime.UtcNow);
            crud.CreateTask("Tasks", "Other", DateTime.UtcNow, DateTime.UtcNow);

            task["Title"] = "Final";
            // The item's changed fields are written to the task with the given id; the other task,
            // id 2, keeps its title.
            Assert.Equal("Final", crud.UpdateTask("Tasks", task.Id, task)["Title"]);
            Assert.Equal("Other", crud.GetTask("Tasks", 2)["Title"]);
        }

        [Fact]
        public void StartAndCompleteTask_FollowTheTaskStatus()
        {
            SharePointCrud crud = WithTasks();
            int id = crud.CreateTask("Tasks", "Job", DateTime.UtcNow, DateTime.UtcNow).Id;

            // Status order: completing needs a started task, and starting twice fails. Once a task
            // is complete, neither call succeeds, and completion sets PercentComplete to 1.0.
            Assert.False(crud.CompleteTask("Tasks", id));
            Assert.Equal("Task not started yet!", crud.Message);
            Assert.True(crud.StartTask("Tasks", id));
            Assert.Equal("In Progress", crud.GetTask("Tasks", id)["Status"]);
            Assert.False(crud.StartTask("Tasks", id));
            Assert.Equal("Task already started!", crud.Message);
            Assert.True(crud.CompleteTask("Tasks", id));
            Assert.Equal(1.0, Convert.ToDouble(crud.GetTask("Tasks", id)["PercentComplete"]));
            Assert.False(crud.CompleteTask("Tasks", id));
            Assert.Equal("Task already completed!", crud.Message);
            Assert.False(crud.StartTask("Tasks", id));
            Assert.Equal("Task already completed!", crud.Message);
        }

        [Fact]
        public void DeleteTaskAndRecycleTask_RemoveTheTask()
        {
            SharePointCrud crud = WithTasks();
            int first = crud.CreateTask("Tasks", "One", DateTime.UtcNow, DateTime.UtcNow).Id;
            int second = crud.CreateTask("Tasks", "Two", DateTime.UtcNow, DateTime.UtcNow).Id;

            // Deleting and recycling both take the task out of GetTasks; a second delete of the
            // same id returns false.
            Assert.True(crud.DeleteTask("Tasks", first));
            Assert.True(crud.RecycleTask("Tasks", second));
            Assert.Empty(crud.GetTasks("Tasks"));
            Assert.False(crud.DeleteTask("Tasks", first));
        }

        [Fact]
        public void CreateWikiPage_StoresTheBodyOfTheHtmlFile()
        {
            string path;
            SharePointCrud crud = Sites.Connect(Sites.NewUrl(out path));
            string html = Sites.LocalFile("<html><head><title>t</title></head>\n<body>\n<p>Hello</p>\n</body>\n</html>");

            Assert.True(crud.CreateWikiPage("Site Pages", "home.aspx", html));
            // Only the body element is kept, with its line breaks removed.
            Assert.Equal("<body><p>Hello</p></body>", crud.GetFileColumn(path + "/SitePages/home.aspx", "Wiki Content"));
            // An existing page name is refused unless the overwrite flag is passed, as below.
            Assert.False(crud.CreateWikiPage("Site Pages", "home.aspx", html));
            Assert.Equal("File exists!", crud.Message);
            System.IO.File.WriteAllText(html, "<html><body>Again</body></html>");
            Assert.True(crud.CreateWikiPage("Site Pages", "home.aspx", html, true));
            Assert.Equal("<body>Again</body>", crud.GetFileColumn(path + "/SitePages/home.aspx", "Wiki Content"));
            // A missing local file gives false and "File not found!".
            Assert.False(crud.CreateWikiPage("Site Pages", "other.aspx", html + ".missing"));
            Assert.Equal("File not found!", crud.Message);
        }
    }
}
