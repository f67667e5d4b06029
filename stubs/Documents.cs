// Stand-in, not SharePoint: sites, webs, folders, files, versions and users of the stand-in client
// library. Every call queues work on its context; the work runs against Store.cs at ExecuteQuery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    /// <summary>
    /// Offline, which CSOM also defines, is absent here.
    /// </summary>
    public enum CheckOutType { Online = 0, None = 2 }

    [Flags]
    public enum MoveOperations { None = 0, Overwrite = 1 }

    /// <summary>
    /// Only WikiPage exists here; CSOM also defines other page types.
    /// </summary>
    public enum TemplateFileType { WikiPage = 1 }

    public class Site : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Url", e => ((SSite)e).Url },
            { "ServerRelativeUrl", e => ((SSite)e).RootWeb.Url },
            { "Usage", e => new UsageInfo { Storage = ((SSite)e).Storage(), StoragePercentageUsed = (double)((SSite)e).Storage() / Store.Quota } },
        };

        internal Site(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public string Url { get { return Get<string>("Url"); } }
        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }
        public UsageInfo Usage { get { return Get<UsageInfo>("Usage"); } }

        // Takes a site-relative or a server-relative URL.
        public Web OpenWeb(string strUrl)
        {
            return new Web(Ctx, () =>
            {
                SSite site = (SSite)Resolver();
                string url = site.MakeServerRelative(strUrl, site.RootWeb);
                SWeb web = site.AllWebs().FirstOrDefault(w => Store.Same(w.Url, url));
                if (web == null) throw new ServerException("There is no Web named \"" + url + "\".");
                return web;
            });
        }
    }

    public class UsageInfo : ClientValueObject
    {
        public long Storage { get; internal set; }
        public double StoragePercentageUsed { get; internal set; }
    }

    public class WebCreationInformation
    {
        public string Url { get; set; }
        public string Title { get; set; }
    }

    public class Web : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "ServerRelativeUrl", e => ((SWeb)e).Url },
        };

        FolderCollection folders;
        ListCollection lists;
        FieldCollection fields;
        ContentTypeCollection contentTypes;
        WebCollection webs;

        internal Web(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }

        public FolderCollection Folders
        {
            get { return Child(ref folders, (c, r) => new FolderCollection(c, r), e => ((SWeb)e).Site.FindFolder(((SWeb)e).Url)); }
        }

        public ListCollection Lists
        {
            get { return Child(ref lists, (c, r) => new ListCollection(c, r), e => e); }
        }

        public FieldCollection Fields
        {
            get { return Child(ref fields, (c, r) => new FieldCollection(c, r), e => e); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return Child(ref contentTypes, (c, r) => new ContentTypeCollection(c, r), e => e); }
        }

        public WebCollection Webs
        {
            get { return Child(ref webs, (c, r) => new WebCollection(c, r), e => e); }
        }

        internal SSite SiteOf(object e)
        {
            return ((SWeb)e).Site;
        }

        internal string Relative(object e, string url)
        {
            return SiteOf(e).MakeServerRelative(url, (SWeb)e);
        }

        public Folder GetFolderByServerRelativePath(ResourcePath serverRelativePath)
        {
            return GetFolderByServerRelativeUrl(serverRelativePath.DecodedUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Ctx, () =>
            {
                object e = Resolver();
                SFolder folder = SiteOf(e).FindFolder(Relative(e, serverRelativeUrl));
                if (folder == null) throw Store.NotFound();
                return folder;
            });
        }

        public File GetFileByServerRelativePath(ResourcePath serverRelativePath)
        {
            return GetFileByServerRelativeUrl(serverRelativePath.DecodedUrl);
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Ctx, () =>
            {
                object e = Resolver();
                SItem file = SiteOf(e).FindFile(Relative(e, serverRelativeUrl));
                if (file == null) throw Store.NotFound();
                return file;
            });
        }

        public File GetFileById(Guid uniqueId)
        {
            return new File(Ctx, () =>
            {
                SItem file = SiteOf(Resolver()).FindFile(uniqueId);
                if (file == null) throw Store.NotFound();
                return file;
            });
        }

        public List GetList(string strUrl)
        {
            return new List(Ctx, () =>
            {
                object e = Resolver();
                string url = Relative(e, strUrl);
                SList list = SiteOf(e).AllLists().FirstOrDefault(l => Store.Same(l.RootUrl, url));
                if (list == null) throw new ServerException("List '" + url + "' does not exist at site with URL '" + SiteOf(e).Url + "'.");
                return list;
            });
        }

        public void DeleteObject()
        {
            Run(e =>
            {
                SWeb web = (SWeb)e;
                // A web that still has subwebs is removed together with them here, where
                // SharePoint refuses to delete a web that has subsites.
                if (web.Parent == null) throw new ServerException("The root web of a site can not be deleted.");
                web.Parent.Webs.Remove(web);
            });
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientContext context, Func<object> resolver) : base(context, () => ((SWeb)resolver()).Webs)
        {
            Parent = resolver;
        }

        readonly Func<object> Parent;

        internal override Web Make(object entity)
        {
            return new Web(Ctx, () => entity);
        }

        public Web Add(WebCreationInformation parameters)
        {
            SWeb created = null;
            Ctx.Queue(() =>
            {
                SWeb parent = (SWeb)Parent();
                string url = Store.Combine(parent.Url, parameters.Url);
                if (parent.Site.AllWebs().Any(w => Store.Same(w.Url, url)))
                {
                    throw new ServerException("The Web site address \"" + url + "\" is already in use.");
                }
                created = new SWeb(parent.Site, parent, url);
                parent.Webs.Add(created);
            });
            return new Web(Ctx, () => created);
        }
    }

    public class User : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Title", e => e },
            { "LoginName", e => e },
        };

        internal User(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        /// <summary>
        /// Title and LoginName both give the same stored user name here, unlike SharePoint, where
        /// LoginName is a claims login distinct from the display name.
        /// </summary>
        public string Title { get { return Get<string>("Title"); } }
        public string LoginName { get { return Get<string>("LoginName"); } }
    }

    /// <summary>
    /// No values are ever loaded here, so the FieldValues that CSOM's PropertyValues carries is
    /// missing.
    /// </summary>
    public class PropertyValues : ClientObject
    {
        internal PropertyValues(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members
        {
            get { return new Dictionary<string, Func<object, object>>(); }
        }
    }

    public class FolderCollectionAddParameters
    {
        public bool Overwrite { get; set; }
    }

    public class Folder : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Name", e => Store.Leaf(((SFolder)e).Url) },
            { "ServerRelativeUrl", e => ((SFolder)e).Url },
        };

        FileCollection files;
        FolderCollection folders;
        ListItem listItemAllFields;
        Folder parentFolder;
        PropertyValues properties;

        internal Folder(ClientContext context, Func<object> resolver) : base(context, () =>
        {
            SFolder folder = (SFolder)resolver();
            if (folder != null && folder.Item != null && folder.Item.Deleted) throw Store.NotFound();
            return folder;
        })
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public string Name { get { return Get<string>("Name"); } }
        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }

        public FileCollection Files
        {
            get { return Child(ref files, (c, r) => new FileCollection(c, r), e => e); }
        }

        public FolderCollection Folders
        {
            get { return Child(ref folders, (c, r) => new FolderCollection(c, r), e => e); }
        }

        public ListItem ListItemAllFields
        {
            get { return Child(ref listItemAllFields, (c, r) => new ListItem(c, r), e => ((SFolder)e).Item); }
        }

        public Folder ParentFolder
        {
            get
            {
                return Child(ref parentFolder, (c, r) => new Folder(c, r), e =>
                {
                    SFolder folder = (SFolder)e;
                    return folder.Url == "/" ? null : folder.Web.Site.FindFolder(Store.Parent(folder.Url));
                });
            }
        }

        public PropertyValues Properties
        {
            get { return Child(ref properties, (c, r) => new PropertyValues(c, r), e => e); }
        }

        public void MoveTo(string newUrl)
        {
            Run(e =>
            {
                SFolder folder = (SFolder)e;
                string url = folder.Web.Site.MakeServerRelative(newUrl, folder.Web);
                SFolder target = folder.Web.Site.FindFolder(Store.Parent(url));
                if (folder.Item == null || target == null || target.List == null) throw Store.NotFound();
                if (folder.Web.Site.FindFolder(url) != null || folder.Web.Site.FindFile(url) != null)
                {
                    throw new ServerException("A file or folder with the name " + url + " already exists.");
                }
                folder.Item.MoveTo(target.List, url);
            });
        }

        public void DeleteObject()
        {
            Run(e =>
            {
                SFolder folder = (SFolder)e;
                if (folder.Item == null) throw new ServerException("Cannot remove the root folder of a list or a web.");
                folder.Item.Delete();
            });
        }

        /// <summary>
        /// Recycle here only deletes and returns nothing, so there is no recycle bin to restore
        /// from, unlike SharePoint, where the folder goes to the recycle bin and the id of that
        /// entry comes back.
        /// </summary>
        public void Recycle()
        {
            DeleteObject();
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        readonly Func<object> owner;

        internal FolderCollection(ClientContext context, Func<object> resolver) : base(context, () => ((SFolder)resolver()).SubFolders().ToList())
        {
            owner = resolver;
        }

        internal override Folder Make(object entity)
        {
            return new Folder(Ctx, () => entity);
        }

        // Adds a folder at a URL relative to this folder, or server-relative; an existing one is
        // returned as it is.
        public Folder Add(string url)
        {
            return AddUsingPath(ResourcePath.FromDecodedUrl(url), new FolderCollectionAddParameters { Overwrite = true });
        }

        public Folder AddUsingPath(ResourcePath path, FolderCollectionAddParameters parameters)
        {
            SFolder created = null;
            Ctx.Queue(() =>
            {
                SFolder parent = (SFolder)owner();
                SSite site = parent.Web.Site;
                string url = path.DecodedUrl.StartsWith("/") ? path.DecodedUrl.TrimEnd('/') : Store.Combine(parent.Url, path.DecodedUrl).TrimEnd('/');
                created = site.FindFolder(url);
                if (created != null)
                {
                    if (!parameters.Overwrite) throw new ServerException("A file or folder with the name " + url + " already exists.");
                    return;
                }
                SFolder container = site.FindFolder(Store.Parent(url));
                if (container == null || container.List == null) throw Store.NotFound();
                created = new SFolder { Web = container.Web, List = container.List, Item = container.List.Add(url, true, Ctx.UserName) };
            });
            return new Folder(Ctx, () => created);
        }
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public Stream ContentStream { get; set; }
        public byte[] Content { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileInformation
    {
        internal FileInformation(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        readonly Func<object> owner;

        internal FileCollection(ClientContext context, Func<object> resolver) : base(context, () => ((SFolder)resolver()).Children(false).ToList())
        {
            owner = resolver;
        }

        internal override File Make(object entity)
        {
            return new File(Ctx, () => entity);
        }

        public File Add(FileCreationInformation parameters)
        {
            byte[] content = parameters.Content ?? File.ReadAll(parameters.ContentStream);
            SItem created = null;
            Ctx.Queue(() =>
            {
                SFolder folder = (SFolder)owner();
                string url = parameters.Url.Contains("/") ? folder.Web.Site.MakeServerRelative(parameters.Url, folder.Web) : Store.Combine(folder.Url, parameters.Url);
                created = File.Put(folder.Web.Site, url, content, parameters.Overwrite, Ctx.UserName);
            });
            return new File(Ctx, () => created);
        }

        public File AddTemplateFile(string urlOfFile, TemplateFileType templateFileType)
        {
            // The template type is ignored and an empty file is added, unlike SharePoint, which
            // creates a wiki page with its default content.
            return Add(new FileCreationInformation { Url = urlOfFile, Content = new byte[0] });
        }
    }

    public class File : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Name", e => ((SItem)e).Leaf },
            { "ServerRelativeUrl", e => ((SItem)e).Url },
            { "UniqueId", e => ((SItem)e).UniqueId },
            { "Length", e => (long)((SItem)e).Content.Length },
            { "Exists", e => true },
            { "TimeCreated", e => ((SItem)e).Values["Created"] },
            { "TimeLastModified", e => ((SItem)e).Values["Modified"] },
            { "CheckOutType", e => ((SItem)e).CheckedOutTo != null ? CheckOutType.Online : CheckOutType.None },
            { "UIVersionLabel", e => ((SItem)e).Label },
            { "LinkingUrl", e => "" },
        };

        User author;
        User modifiedBy;
        User checkedOutByUser;
        User lockedByUser;
        ListItem listItemAllFields;
        FileVersionCollection versions;

        internal File(ClientContext context, Func<object> resolver) : base(context, () =>
        {
            SItem file = (SItem)resolver();
            if (file == null || file.Deleted) throw Store.NotFound();
            return file;
        })
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public string Name { get { return Get<string>("Name"); } }
        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }
        public Guid UniqueId { get { return Get<Guid>("UniqueId"); } }
        public long Length { get { return Get<long>("Length"); } }
        public bool Exists { get { return Get<bool>("Exists"); } }
        public DateTime TimeCreated { get { return Get<DateTime>("TimeCreated"); } }
        public DateTime TimeLastModified { get { return Get<DateTime>("TimeLastModified"); } }
        public CheckOutType CheckOutType { get { return Get<CheckOutType>("CheckOutType"); } }
        public string UIVersionLabel { get { return Get<string>("UIVersionLabel"); } }
        public string LinkingUrl { get { return Get<string>("LinkingUrl"); } }

        public User Author
        {
            get { return Child(ref author, (c, r) => new User(c, r), e => ((SItem)e).Values["Author"]); }
        }

        public User ModifiedBy
        {
            get { return Child(ref modifiedBy, (c, r) => new User(c, r), e => ((SItem)e).Values["Editor"]); }
        }

        public User CheckedOutByUser
        {
            get { return Child(ref checkedOutByUser, (c, r) => new User(c, r), e => ((SItem)e).CheckedOutTo); }
        }

        public User LockedByUser
        {
            get { return Child(ref lockedByUser, (c, r) => new User(c, r), e => ((SItem)e).CheckedOutTo); }
        }

        public ListItem ListItemAllFields
        {
            get { return Child(ref listItemAllFields, (c, r) => new ListItem(c, r), e => e); }
        }

        public FileVersionCollection Versions
        {
            get { return Child(ref versions, (c, r) => new FileVersionCollection(c, r), e => e); }
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        // Stores content at a server-relative URL: a new file, or new content for an existing one.
        internal static SItem Put(SSite site, string url, byte[] content, bool overwrite, string user)
        {
            SItem existing = site.FindFile(url);
            if (existing != null)
            {
                if (!overwrite) throw new ServerException("A file with the name " + url + " already exists.");
                existing.Write(content, user);
                return existing;
            }
            SFolder folder = site.FindFolder(Store.Parent(url));
            if (folder == null || folder.List == null) throw Store.NotFound();
            return folder.List.Add(url, false, user, content);
        }

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            byte[] content = ReadAll(stream);
            lock (Store.Lock)
            {
                SSite site = context.SiteData;
                Put(site, site.MakeServerRelative(serverRelativeUrl, site.RootWeb), content, overwriteIfExists, context.UserName);
            }
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            lock (Store.Lock)
            {
                SSite site = context.SiteData;
                SItem file = site.FindFile(site.MakeServerRelative(serverRelativeUrl, site.RootWeb));
                if (file == null) throw Store.NotFound();
                return new FileInformation(new MemoryStream(file.Content));
            }
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> result = new ClientResult<Stream>();
            Run(e => result.Value = new MemoryStream(((SItem)e).Content));
            return result;
        }

        public void CheckOut()
        {
            Run(e => ((SItem)e).CheckOut(Ctx.UserName));
        }

        public void UndoCheckOut()
        {
            Run(e => ((SItem)e).UndoCheckOut());
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            // The comment is dropped; SharePoint keeps a check-in comment with the version.
            Run(e => ((SItem)e).CheckIn(checkInType));
        }

        public void Publish(string comment)
        {
            // The comment is dropped here, as in UnPublish and Approve, where SharePoint records
            // it.
            Run(e => ((SItem)e).Publish());
        }

        public void UnPublish(string comment)
        {
            Run(e => ((SItem)e).UnPublish());
        }

        public void Approve(string comment)
        {
            Run(e => ((SItem)e).Approve());
        }

        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            Run(e =>
            {
                SItem file = (SItem)e;
                SSite site = file.List.Web.Site;
                Put(site, site.MakeServerRelative(strNewUrl, file.List.Web), file.Content, bOverWrite, Ctx.UserName);
            });
        }

        public void MoveTo(string newUrl, MoveOperations flags)
        {
            Run(e =>
            {
                SItem file = (SItem)e;
                SSite site = file.List.Web.Site;
                string url = site.MakeServerRelative(newUrl, file.List.Web);
                SItem existing = site.FindFile(url);
                if (existing == file) return;
                if (existing != null)
                {
                    if ((flags & MoveOperations.Overwrite) == 0) throw new ServerException("A file with the name " + url + " already exists.");
                    existing.Delete();
                }
                SFolder folder = site.FindFolder(Store.Parent(url));
                if (folder == null || folder.List == null) throw Store.NotFound();
                file.MoveTo(folder.List, url);
            });
        }

        public void MoveToUsingPath(ResourcePath newPath, MoveOperations moveOperations)
        {
            MoveTo(newPath.DecodedUrl, moveOperations);
        }

        public void DeleteObject()
        {
            Run(e => ((SItem)e).Delete());
        }

        public void Recycle()
        {
            // As with Folder.Recycle, this only deletes and returns nothing, where CSOM returns
            // the id of the recycle bin entry.
            DeleteObject();
        }
    }

    public class FileVersion : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "ID", e => V(e).Id },
            { "VersionLabel", e => V(e).Label },
        };

        internal FileVersion(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        static SVersion V(object e)
        {
            return ((KeyValuePair<SItem, SVersion>)e).Value;
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public int ID { get { return Get<int>("ID"); } }
        public string VersionLabel { get { return Get<string>("VersionLabel"); } }

        public void DeleteObject()
        {
            Run(e =>
            {
                KeyValuePair<SItem, SVersion> pair = (KeyValuePair<SItem, SVersion>)e;
                pair.Key.Versions.Remove(pair.Value);
            });
        }
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        readonly Func<object> owner;

        internal FileVersionCollection(ClientContext context, Func<object> resolver)
            : base(context, () => ((SItem)resolver()).Versions.Select(v => new KeyValuePair<SItem, SVersion>((SItem)resolver(), v)).ToList())
        {
            owner = resolver;
        }

        internal override FileVersion Make(object entity)
        {
            return new FileVersion(Ctx, () => entity);
        }

        KeyValuePair<SItem, SVersion> Find(int versionId)
        {
            SItem file = (SItem)owner();
            SVersion version = file.Versions.FirstOrDefault(v => v.Id == versionId);
            if (version == null) throw new ServerException("Version " + versionId + " does not exist.");
            return new KeyValuePair<SItem, SVersion>(file, version);
        }

        public FileVersion GetById(int versionid)
        {
            return new FileVersion(Ctx, () => Find(versionid));
        }

        public void DeleteByID(int vid)
        {
            Ctx.Queue(() =>
            {
                KeyValuePair<SItem, SVersion> pair = Find(vid);
                pair.Key.Versions.Remove(pair.Value);
            });
        }
    }
}
