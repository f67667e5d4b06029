// Stand-in, not SharePoint: the in-memory SharePoint server behind the stand-in client library.
// Sites live in a static store keyed by site URL; every ClientContext for that URL sees the same
// site. Written from the library's callers and shared/STANDIN.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    internal static class Store
    {
        internal static readonly object Lock = new object();
        // The quota that Site.Usage measures against: 1 GiB.
        internal const long Quota = 1L << 30;
        static readonly Dictionary<string, SSite> sites = new Dictionary<string, SSite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// In this stub any URL gets a site, made on its first request and kept for the process;
        /// SharePoint instead reports an error for a site URL that does not exist.
        /// </summary>
        internal static SSite GetSite(string url)
        {
            Uri uri = new Uri(url);
            string path = uri.AbsolutePath.TrimEnd('/');
            string key = uri.Scheme + "://" + uri.Authority + path;
            lock (Lock)
            {
                SSite site;
                if (!sites.TryGetValue(key, out site))
                {
                    site = new SSite { Url = key, Authority = uri.Scheme + "://" + uri.Authority };
                    site.RootWeb = new SWeb(site, null, Uri.UnescapeDataString(path == "" ? "/" : path));
                    sites[key] = site;
                }
                return site;
            }
        }

        internal static string Combine(string folder, string leaf)
        {
            return folder.TrimEnd('/') + "/" + leaf.TrimStart('/');
        }

        internal static string Parent(string url)
        {
            int i = url.TrimEnd('/').LastIndexOf('/');
            return i <= 0 ? "/" : url.Substring(0, i);
        }

        internal static string Leaf(string url)
        {
            return url.Substring(url.TrimEnd('/').LastIndexOf('/') + 1);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Below(string url, string folder)
        {
            return url.StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static ServerException NotFound()
        {
            return new ServerException("File Not Found.");
        }
    }

    internal class SSite
    {
        internal string Url;
        internal string Authority;
        internal SWeb RootWeb;
        internal int NextDocId = 1;

        internal IEnumerable<SWeb> AllWebs()
        {
            return RootWeb.WithDescendants();
        }

        internal IEnumerable<SList> AllLists()
        {
            return AllWebs().SelectMany(w => w.Lists);
        }

        // Absolute URL of a server-relative one, which is how search shows paths.
        internal string Absolute(string serverRelativeUrl)
        {
            return Authority + serverRelativeUrl;
        }

        internal string MakeServerRelative(string url, SWeb web)
        {
            url = url.Replace('\\', '/');
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            }
            return url.StartsWith("/") ? url.TrimEnd('/') : Store.Combine(web.Url, url).TrimEnd('/');
        }

        internal SList ListOf(string url)
        {
            return AllLists().Where(l => Store.Same(l.RootUrl, url) || Store.Below(url, l.RootUrl))
                .OrderByDescending(l => l.RootUrl.Length).FirstOrDefault();
        }

        internal SFolder FindFolder(string url)
        {
            SWeb web = AllWebs().FirstOrDefault(w => Store.Same(w.Url, url));
            if (web != null) return new SFolder { Web = web, RootUrl = web.Url };
            SList list = ListOf(url);
            if (list == null) return null;
            if (Store.Same(list.RootUrl, url)) return new SFolder { Web = list.Web, List = list, RootUrl = list.RootUrl };
            SItem item = list.Items.FirstOrDefault(i => i.IsFolder && Store.Same(i.Url, url));
            return item == null ? null : new SFolder { Web = list.Web, List = list, Item = item };
        }

        internal SItem FindFile(string url)
        {
            SList list = ListOf(url);
            return list == null ? null : list.Items.FirstOrDefault(i => !i.IsFolder && Store.Same(i.Url, url));
        }

        internal SItem FindFile(Guid uniqueId)
        {
            return AllLists().SelectMany(l => l.Items).FirstOrDefault(i => !i.IsFolder && i.UniqueId == uniqueId);
        }

        internal long Storage()
        {
            return AllLists().SelectMany(l => l.Items).Where(i => i.Content != null).Sum(i => (long)i.Content.Length);
        }
    }

    internal class SWeb
    {
        internal SSite Site;
        internal SWeb Parent;
        internal string Url;
        internal List<SWeb> Webs = new List<SWeb>();
        internal List<SList> Lists = new List<SList>();
        internal List<SField> Fields;
        internal List<SContentType> ContentTypes;

        // A new web holds what a new document centre holds: "Documents", "Site Pages", the
        // built-in site columns and content types.
        internal SWeb(SSite site, SWeb parent, string url)
        {
            Site = site;
            Parent = parent;
            Url = url;
            Fields = SField.SystemFields().Concat(SField.TaskFields()).Concat(new[] { new SField("WikiField", "Wiki Content", "Note") }).ToList();
            ContentTypes = new List<SContentType>
            {
                new SContentType("0x01", "Item", "Create a new list item."),
                new SContentType("0x0101", "Document", "Create a new document."),
                new SContentType("0x0120", "Folder", "Create a new folder."),
                new SContentType("0x0108", "Task", "Track a work item that you or your team needs to complete."),
                new SContentType("0x010108", "Wiki Page", "Create a wiki page."),
            };
            SList documents = AddList("Documents", (int)ListTemplateType.DocumentLibrary, "Shared Documents");
            documents.EnableMinorVersions = documents.ForceCheckout = documents.EnableModeration = true;
            SList pages = AddList("Site Pages", (int)ListTemplateType.WebPageLibrary, "SitePages");
            pages.AddField(new SField("WikiField", "Wiki Content", "Note"));
        }

        internal IEnumerable<SWeb> WithDescendants()
        {
            return new[] { this }.Concat(Webs.SelectMany(w => w.WithDescendants()));
        }

        internal SContentType ContentType(string id)
        {
            return ContentTypes.First(c => c.Id == id);
        }

        internal SList AddList(string title, int template, string urlName = null)
        {
            if (Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
            }
            bool library = template == (int)ListTemplateType.DocumentLibrary || template == (int)ListTemplateType.WebPageLibrary;
            SList list = new SList
            {
                Web = this,
                Title = title,
                Template = template,
                IsLibrary = library,
                RootUrl = Store.Combine(Url, library ? (urlName ?? title) : "Lists/" + (urlName ?? title)),
                Fields = SField.SystemFields().ToList(),
            };
            string main = template == (int)ListTemplateType.DocumentLibrary ? "0x0101"
                : template == (int)ListTemplateType.WebPageLibrary ? "0x010108"
                : template == (int)ListTemplateType.Tasks ? "0x0108" : "0x01";
            list.ContentTypes.Add(ContentType(main).ForList(list));
            list.ContentTypes.Add(ContentType("0x0120").ForList(list));
            if (template == (int)ListTemplateType.Tasks)
            {
                foreach (SField field in SField.TaskFields()) list.AddField(field);
            }
            Lists.Add(list);
            return list;
        }
    }

    internal class SFolder
    {
        internal SWeb Web;
        internal SList List;
        internal SItem Item;
        internal string RootUrl;

        internal string Url { get { return Item != null ? Item.Url : RootUrl; } }

        internal IEnumerable<SItem> Children(bool folders)
        {
            if (List == null) return Enumerable.Empty<SItem>();
            return List.Items.Where(i => i.IsFolder == folders && Store.Same(i.DirUrl, Url));
        }

        internal IEnumerable<SFolder> SubFolders()
        {
            if (List != null) return Children(true).Select(i => new SFolder { Web = Web, List = List, Item = i });
            return Web.Lists.Where(l => Store.Same(Store.Parent(l.RootUrl), Url))
                .Select(l => new SFolder { Web = Web, List = l, RootUrl = l.RootUrl });
        }
    }

    internal class SField
    {
        internal Guid Id = Guid.NewGuid();
        internal string InternalName;
        internal string StaticName;
        internal string Title;
        internal string Type;
        internal bool Hidden;

        internal SField(string internalName, string title, string type, bool hidden = false)
        {
            InternalName = StaticName = internalName;
            Title = title;
            Type = type;
            Hidden = hidden;
        }

        // Fields that SharePoint computes itself: a write to one of them is ignored.
        internal static readonly string[] Computed = { "ID", "UniqueId", "FileRef", "FileDirRef", "FSObjType", "ContentTypeId", "File_x0020_Size" };

        internal static IEnumerable<SField> SystemFields()
        {
            yield return new SField("ID", "ID", "Counter");
            yield return new SField("Title", "Title", "Text");
            yield return new SField("Created", "Created", "DateTime");
            yield return new SField("Modified", "Modified", "DateTime");
            yield return new SField("Author", "Created By", "User");
            yield return new SField("Editor", "Modified By", "User");
            yield return new SField("ContentTypeId", "Content Type ID", "ContentTypeId", true);
            yield return new SField("UniqueId", "Unique Id", "Lookup", true);
            yield return new SField("FileRef", "URL Path", "Lookup", true);
            yield return new SField("FileDirRef", "Path", "Lookup", true);
            yield return new SField("FileLeafRef", "Name", "File");
            yield return new SField("FSObjType", "Item Type", "Lookup", true);
            yield return new SField("File_x0020_Size", "File Size", "Lookup", true);
        }

        internal static IEnumerable<SField> TaskFields()
        {
            yield return new SField("StartDate", "Start Date", "DateTime");
            yield return new SField("DueDate", "Due Date", "DateTime");
            yield return new SField("PercentComplete", "% Complete", "Number");
            yield return new SField("Body", "Description", "Note");
            yield return new SField("Priority", "Priority", "Choice");
            yield return new SField("Status", "Task Status", "Choice");
        }
    }

    internal class SContentType
    {
        internal string Id;
        internal string Name;
        internal string Description;

        internal SContentType(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        internal SContentType ForList(SList list)
        {
            return new SContentType(Id + "00" + list.Id.ToString("N").ToUpperInvariant(), Name, Description);
        }
    }

    internal class SList
    {
        internal SWeb Web;
        internal Guid Id = Guid.NewGuid();
        internal string Title;
        internal int Template;
        internal bool IsLibrary;
        internal string RootUrl;
        internal bool EnableMinorVersions;
        internal bool ForceCheckout;
        internal bool EnableModeration;
        internal List<SField> Fields;
        internal List<SContentType> ContentTypes = new List<SContentType>();
        internal List<SItem> Items = new List<SItem>();
        internal List<string> ViewFields = new List<string> { "Title" };
        internal int NextId = 1;

        internal SField Field(string name)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void AddField(SField field, bool addToDefaultView = false)
        {
            Fields.Add(field);
            if (addToDefaultView) ViewFields.Add(field.InternalName);
            foreach (SItem item in Items)
            {
                if (!item.Values.ContainsKey(field.InternalName)) item.Values[field.InternalName] = null;
            }
        }

        internal SItem Item(int id)
        {
            SItem item = Items.FirstOrDefault(i => i.Id == id);
            if (item == null) throw new ServerException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        // Adds a file, folder or list item at a server-relative URL inside this list.
        internal SItem Add(string url, bool folder, string user, byte[] content = null)
        {
            SItem item = new SItem { List = this, Id = NextId++, DocId = Web.Site.NextDocId++, IsFolder = folder, Content = folder ? null : content };
            DateTime now = DateTime.UtcNow;
            foreach (SField field in Fields) item.Values[field.InternalName] = null;
            item.Values["ID"] = item.Id;
            item.Values["UniqueId"] = item.UniqueId;
            item.Values["Created"] = now;
            item.Values["Modified"] = now;
            item.Values["Author"] = user;
            item.Values["Editor"] = user;
            item.Values["FSObjType"] = folder ? "1" : "0";
            item.Values["ContentTypeId"] = ContentTypes[folder ? 1 : 0].Id;
            if (!IsLibrary && !folder) url = Store.Combine(RootUrl, item.Id + "_.000");
            item.Move(url);
            if (!folder && IsLibrary)
            {
                item.Major = EnableMinorVersions ? 0 : 1;
                item.Minor = EnableMinorVersions ? 1 : 0;
                item.NeverCheckedIn = ForceCheckout;
                if (ForceCheckout) item.CheckedOutTo = user;
            }
            Items.Add(item);
            return item;
        }
    }

    internal class SVersion
    {
        internal int Id;
        internal string Label;
        internal byte[] Content;
    }

    internal class SItem
    {
        internal SList List;
        internal int Id;
        internal int DocId;
        internal Guid UniqueId = Guid.NewGuid();
        internal bool IsFolder;
        internal bool Deleted;
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal byte[] Content;
        internal byte[] ContentAtCheckOut;
        internal string CheckedOutTo;
        internal bool NeverCheckedIn;
        internal int Major;
        internal int Minor;
        internal List<SVersion> Versions = new List<SVersion>();

        internal string Url { get { return (string)Values["FileRef"]; } }
        internal string DirUrl { get { return (string)Values["FileDirRef"]; } }
        internal string Leaf { get { return (string)Values["FileLeafRef"]; } }
        internal DateTime Modified { get { return (DateTime)Values["Modified"]; } }
        internal string Label { get { return Major + "." + Minor; } }

        internal void Move(string url)
        {
            string old = Values.ContainsKey("FileRef") ? Url : null;
            Values["FileRef"] = url;
            Values["FileDirRef"] = Store.Parent(url);
            Values["FileLeafRef"] = Store.Leaf(url);
            Values["File_x0020_Size"] = Content == null ? null : Content.Length.ToString();
            if (IsFolder && old != null)
            {
                foreach (SItem child in List.Items.Where(i => Store.Below(i.Url, old)).ToList())
                {
                    child.Move(url + child.Url.Substring(old.Length));
                }
            }
        }

        // Moves the item, and a folder's content, into another list.
        internal void MoveTo(SList target, string url)
        {
            if (target != List)
            {
                List<SItem> moving = List.Items.Where(i => i == this || Store.Below(i.Url, Url)).ToList();
                foreach (SItem item in moving)
                {
                    List.Items.Remove(item);
                    item.List = target;
                    item.Id = target.NextId++;
                    item.Values["ID"] = item.Id;
                    target.Items.Add(item);
                }
            }
            Move(url);
        }

        internal void Delete()
        {
            foreach (SItem item in List.Items.Where(i => i == this || Store.Below(i.Url, Url)).ToList())
            {
                item.Deleted = true;
                List.Items.Remove(item);
            }
        }

        internal void Touch(string user)
        {
            Values["Modified"] = DateTime.UtcNow;
            Values["Editor"] = user;
        }

        internal void KeepVersion()
        {
            Versions.Add(new SVersion { Id = Major * 512 + Minor, Label = Label, Content = Content });
        }

        // A write of new content: in place while checked out, else as a new version.
        internal void Write(byte[] content, string user)
        {
            if (CheckedOutTo == null && List.IsLibrary)
            {
                KeepVersion();
                if (List.EnableMinorVersions) Minor++;
                else { Major++; Minor = 0; }
            }
            Content = content;
            Values["File_x0020_Size"] = content.Length.ToString();
            Touch(user);
        }

        internal void CheckOut(string user)
        {
            if (CheckedOutTo != null)
            {
                throw new ServerException("The file \"" + Url + "\" is checked out for editing by " + CheckedOutTo + ".");
            }
            CheckedOutTo = user;
            ContentAtCheckOut = Content;
        }

        internal void UndoCheckOut()
        {
            RequireCheckedOut();
            if (ContentAtCheckOut != null) Content = ContentAtCheckOut;
            CheckedOutTo = null;
        }

        internal void CheckIn(CheckinType type)
        {
            RequireCheckedOut();
            bool first = NeverCheckedIn;
            if (type == CheckinType.MajorCheckIn || (type == CheckinType.MinorCheckIn && !List.EnableMinorVersions && !first))
            {
                if (!first) KeepVersion();
                Major++;
                Minor = 0;
            }
            else if (type == CheckinType.MinorCheckIn && !first)
            {
                KeepVersion();
                Minor++;
            }
            NeverCheckedIn = false;
            CheckedOutTo = null;
        }

        internal void RequireCheckedOut()
        {
            if (CheckedOutTo == null)
            {
                throw new ServerException("The file \"" + Url + "\" is not checked out.");
            }
        }

        internal void Publish()
        {
            if (Minor == 0) throw new ServerException("You can only publish a minor version.");
            KeepVersion();
            Major++;
            Minor = 0;
        }

        internal void UnPublish()
        {
            if (Minor != 0 || Major == 0) throw new ServerException("You can only unpublish a published major version.");
            KeepVersion();
            Major--;
            Minor = Versions.Where(v => v.Id / 512 == Major).Select(v => v.Id % 512).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// In this stub Approve only checks that content approval is on and records no approval
        /// state; in SharePoint, approving changes the item's moderation status to approved.
        /// </summary>
        internal void Approve()
        {
            if (!List.EnableModeration) throw new ServerException("You can only approve items in a list that has content approval enabled.");
        }

        // Writes field values as ListItem.Update does.
        // Every field is checked before any is written; an added item joins its list here.
        internal void Update(Dictionary<string, object> values, string user)
        {
            string missing = values.Keys.FirstOrDefault(k => List.Field(k) == null);
            if (missing != null) throw new ServerException("Column '" + missing + "' does not exist. It may have been deleted by another user.");
            foreach (KeyValuePair<string, object> pair in values)
            {
                SField field = List.Field(pair.Key);
                if (SField.Computed.Contains(field.InternalName, StringComparer.OrdinalIgnoreCase)) continue;
                object value = pair.Value is DateTime ? ToUtc((DateTime)pair.Value) : pair.Value;
                if (field.InternalName == "FileLeafRef")
                {
                    if (List.IsLibrary && value != null) Move(Store.Combine(DirUrl, value.ToString()));
                    continue;
                }
                Values[field.InternalName] = value;
            }
            if (!values.Keys.Contains("Modified", StringComparer.OrdinalIgnoreCase)) Values["Modified"] = DateTime.UtcNow;
            if (!values.Keys.Contains("Editor", StringComparer.OrdinalIgnoreCase)) Values["Editor"] = user;
            if (!List.Items.Contains(this)) List.Items.Add(this);
        }

        static DateTime ToUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
