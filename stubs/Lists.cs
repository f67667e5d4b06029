// Stand-in, not SharePoint: lists, list items, fields, content types, views and CAML queries of the
// stand-in client library, working against the in-memory server in Store.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Each client object holds a resolver that finds its entity in the in-memory store, and
    /// GetItems filters, sorts and pages a list's items through the small CAML reader at the end of
    /// the file.
    /// </summary>
    public enum ListTemplateType { GenericList = 100, DocumentLibrary = 101, Tasks = 107, WebPageLibrary = 119, CustomGrid = 120 }

    public enum FileSystemObjectType { File = 0, Folder = 1 }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddFieldInternalNameHint = 8 }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int TemplateType { get; set; }
    }

    public class ListItemCreationInformation
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string LeafName { get; set; }
    }

    public class ListItemCollectionPosition : ClientValueObject
    {
        public string PagingInfo { get; set; }
    }

    public class CamlQuery : ClientValueObject
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    public class FieldUrlValue : ClientValueObject
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        readonly Func<object> web;

        internal ListCollection(ClientContext context, Func<object> resolver) : base(context, () => ((SWeb)resolver()).Lists.ToList())
        {
            web = resolver;
        }

        internal override List Make(object entity)
        {
            return new List(Ctx, () => entity);
        }

        SList Find(Func<SList, bool> match, string name)
        {
            SWeb owner = (SWeb)web();
            SList list = owner.Lists.FirstOrDefault(match);
            if (list == null) throw new ServerException("List '" + name + "' does not exist at site with URL '" + owner.Site.Absolute(owner.Url) + "'.");
            return list;
        }

        public List GetByTitle(string title)
        {
            return new List(Ctx, () => Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase), title));
        }

        public List GetById(Guid id)
        {
            return new List(Ctx, () => Find(l => l.Id == id, id.ToString()));
        }

        public List Add(ListCreationInformation parameters)
        {
            SList created = null;
            // The Description of the creation information is not stored, unlike SharePoint, which
            // gives the new list that description.
            Ctx.Queue(() => created = ((SWeb)web()).AddList(parameters.Title, parameters.TemplateType));
            return new List(Ctx, () => created);
        }
    }

    public class List : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Id", e => ((SList)e).Id },
            { "Title", e => ((SList)e).Title },
            { "BaseTemplate", e => ((SList)e).Template },
        };

        Folder rootFolder;
        FieldCollection fields;
        ContentTypeCollection contentTypes;
        View defaultView;

        internal List(ClientContext context, Func<object> resolver) : base(context, () =>
        {
            SList list = (SList)resolver();
            if (list == null || !list.Web.Lists.Contains(list)) throw new ServerException("List does not exist.");
            return list;
        })
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public Guid Id { get { return Get<Guid>("Id"); } }
        public string Title { get { return Get<string>("Title"); } }
        public int BaseTemplate { get { return Get<int>("BaseTemplate"); } }

        public Folder RootFolder
        {
            get { return Child(ref rootFolder, (c, r) => new Folder(c, r), e => ((SList)e).Web.Site.FindFolder(((SList)e).RootUrl)); }
        }

        public FieldCollection Fields
        {
            get { return Child(ref fields, (c, r) => new FieldCollection(c, r), e => e); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return Child(ref contentTypes, (c, r) => new ContentTypeCollection(c, r), e => e); }
        }

        public View DefaultView
        {
            get { return Child(ref defaultView, (c, r) => new View(c, r), e => e); }
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            string viewXml = query.ViewXml;
            string folder = query.FolderServerRelativeUrl;
            ListItemCollectionPosition position = query.ListItemCollectionPosition;
            // ViewFields in the query's XML are ignored and each returned item loads every field
            // of its list, unlike SharePoint, which returns only the fields the query lists.
            return new ListItemCollection(Ctx, () => Caml.Run((SList)Resolver(), viewXml, folder, position));
        }

        public ListItem GetItemById(int id)
        {
            return new ListItem(Ctx, () => ((SList)Resolver()).Item(id));
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            SItem created = null;
            Run(e =>
            {
                SList list = (SList)e;
                bool folder = parameters.UnderlyingObjectType == FileSystemObjectType.Folder;
                string url = Store.Combine(list.RootUrl, parameters.LeafName ?? "");
                created = list.Add(url, folder, Ctx.UserName);
                list.Items.Remove(created);
            });
            return new ListItem(Ctx, () => created);
        }

        /// <summary>
        /// Only resolves the list, so a list that no longer exists throws; there are no settable
        /// list properties here to send, unlike SharePoint, where Update saves changed list
        /// properties.
        /// </summary>
        public void Update()
        {
            Run(e => { });
        }

        public void DeleteObject()
        {
            Run(e =>
            {
                SList list = (SList)e;
                list.Web.Lists.Remove(list);
                foreach (SItem item in list.Items) item.Deleted = true;
            });
        }

        /// <summary>
        /// A plain delete that returns nothing, unlike SharePoint, where Recycle moves the list to
        /// the recycle bin and returns a ClientResult&lt;Guid&gt; holding the recycle bin item's
        /// id.
        /// </summary>
        public void Recycle()
        {
            DeleteObject();
        }
    }

    public class FieldStringValues
    {
        readonly Dictionary<string, string> values;

        internal FieldStringValues(Dictionary<string, string> values)
        {
            this.values = values;
        }

        public string this[string fieldName]
        {
            get
            {
                string value;
                if (!values.TryGetValue(fieldName, out value)) throw new PropertyOrFieldNotInitializedException(fieldName);
                return value;
            }
        }
    }

    public class ListItem : ClientObject
    {
        readonly Dictionary<string, object> fieldValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ListItem(ClientContext context, Func<object> resolver) : base(context, () =>
        {
            SItem item = (SItem)resolver();
            if (item != null && item.Deleted) throw new ServerException("Item does not exist. It may have been deleted by another user.");
            return item;
        })
        {
        }

        internal override IDictionary<string, Func<object, object>> Members
        {
            get
            {
                return new Dictionary<string, Func<object, object>>
                {
                    { "Id", e => ((SItem)e).Id },
                    { "FileSystemObjectType", e => ((SItem)e).IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File },
                };
            }
        }

        // A loaded item holds every field of its list, null where unset, and the same as text.
        internal override void LoadAll(object entity)
        {
            base.LoadAll(entity);
            SItem item = (SItem)entity;
            fieldValues.Clear();
            foreach (SField field in item.List.Fields) fieldValues[field.InternalName] = item.Values[field.InternalName];
            Loaded["FieldValuesAsText"] = new FieldStringValues(fieldValues.ToDictionary(p => p.Key, p => Text(p.Value), StringComparer.OrdinalIgnoreCase));
        }

        internal static string Text(object value)
        {
            if (value == null) return "";
            FieldUrlValue url = value as FieldUrlValue;
            if (url != null) return url.Url + ", " + url.Description;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int Id { get { return Get<int>("Id"); } }
        public FileSystemObjectType FileSystemObjectType { get { return Get<FileSystemObjectType>("FileSystemObjectType"); } }
        public Dictionary<string, object> FieldValues { get { return fieldValues; } }
        public FieldStringValues FieldValuesAsText { get { return Get<FieldStringValues>("FieldValuesAsText"); } }

        public object this[string fieldName]
        {
            get
            {
                object value;
                if (!fieldValues.TryGetValue(fieldName, out value)) throw new PropertyOrFieldNotInitializedException(fieldName);
                return value;
            }
            set
            {
                fieldValues[fieldName] = value;
                pending[fieldName] = value;
            }
        }

        public void Update()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(pending, StringComparer.OrdinalIgnoreCase);
            pending.Clear();
            Run(e => ((SItem)e).Update(values, Ctx.UserName));
        }

        public void DeleteObject()
        {
            Run(e => ((SItem)e).Delete());
        }

        /// <summary>
        /// Deletes outright and returns nothing, unlike SharePoint, where Recycle moves the item to
        /// the recycle bin and returns a ClientResult&lt;Guid&gt;.
        /// </summary>
        public void Recycle()
        {
            DeleteObject();
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        ListItemCollectionPosition position;

        internal ListItemCollection(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override ListItem Make(object entity)
        {
            return new ListItem(Ctx, () => entity);
        }

        internal override void LoadAll(object entity)
        {
            Caml.Page page = (Caml.Page)entity;
            base.LoadAll(page.Items);
            position = page.Next;
        }

        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get
            {
                if (Items == null) throw new PropertyOrFieldNotInitializedException("ListItemCollectionPosition");
                return position;
            }
        }
    }

    public class Field : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "Id", e => ((SField)e).Id },
            { "InternalName", e => ((SField)e).InternalName },
            { "StaticName", e => ((SField)e).StaticName },
            { "Title", e => ((SField)e).Title },
            { "TypeAsString", e => ((SField)e).Type },
            { "Hidden", e => ((SField)e).Hidden },
        };

        internal Field(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public Guid Id { get { return Get<Guid>("Id"); } }
        public string InternalName { get { return Get<string>("InternalName"); } }
        public string StaticName { get { return Get<string>("StaticName"); } }
        public string Title { get { return Get<string>("Title"); } }
        public string TypeAsString { get { return Get<string>("TypeAsString"); } }
        public bool Hidden { get { return Get<bool>("Hidden"); } }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        readonly Func<object> owner;

        internal FieldCollection(ClientContext context, Func<object> resolver) : base(context, () => Of(resolver()).ToList())
        {
            owner = resolver;
        }

        static List<SField> Of(object owner)
        {
            SList list = owner as SList;
            return list != null ? list.Fields : ((SWeb)owner).Fields;
        }

        internal override Field Make(object entity)
        {
            return new Field(Ctx, () => entity);
        }

        public Field GetByTitle(string title)
        {
            return new Field(Ctx, () =>
            {
                SField field = Of(owner()).FirstOrDefault(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase));
                if (field == null) throw new ServerException("Column '" + title + "' does not exist. It may have been deleted by another user.");
                return field;
            });
        }

        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            SField created = null;
            Ctx.Queue(() =>
            {
                object target = owner();
                List<SField> fields = Of(target);
                XElement schema = XElement.Parse(schemaXml);
                string title = (string)schema.Attribute("DisplayName");
                string name = (options & AddFieldOptions.AddFieldInternalNameHint) != 0 ? (string)schema.Attribute("Name") ?? title : title;
                name = name.Replace(" ", "_x0020_");
                string unique = name;
                for (int i = 0; fields.Any(f => string.Equals(f.InternalName, unique, StringComparison.OrdinalIgnoreCase)); i++) unique = name + i;
                created = new SField(unique, title, (string)schema.Attribute("Type") ?? "Text", string.Equals((string)schema.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase));
                created.StaticName = (string)schema.Attribute("StaticName") ?? unique;
                SList list = target as SList;
                if (list != null) list.AddField(created, addToDefaultView);
                else fields.Add(created);
            });
            return new Field(Ctx, () => created);
        }
    }

    public class ContentType : ClientObject
    {
        static readonly Dictionary<string, Func<object, object>> members = new Dictionary<string, Func<object, object>>
        {
            { "StringId", e => ((SContentType)e).Id },
            { "Name", e => ((SContentType)e).Name },
            { "Description", e => ((SContentType)e).Description },
        };

        internal ContentType(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members { get { return members; } }

        public string StringId { get { return Get<string>("StringId"); } }
        public string Name { get { return Get<string>("Name"); } }
        public string Description { get { return Get<string>("Description"); } }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientContext context, Func<object> resolver)
            : base(context, () => { object o = resolver(); SList list = o as SList; return (list != null ? list.ContentTypes : ((SWeb)o).ContentTypes).ToList(); })
        {
        }

        internal override ContentType Make(object entity)
        {
            return new ContentType(Ctx, () => entity);
        }
    }

    public class View : ClientObject
    {
        ViewFieldCollection viewFields;

        internal View(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members
        {
            get { return new Dictionary<string, Func<object, object>>(); }
        }

        public ViewFieldCollection ViewFields
        {
            get { return Child(ref viewFields, (c, r) => new ViewFieldCollection(c, r), e => e); }
        }
    }

    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        List<string> names;

        internal ViewFieldCollection(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members
        {
            get { return new Dictionary<string, Func<object, object>>(); }
        }

        internal override void LoadAll(object entity)
        {
            names = ((SList)entity).ViewFields.ToList();
        }

        List<string> Checked
        {
            get
            {
                if (names == null) throw new CollectionNotInitializedException();
                return names;
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            return Checked.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // CAML as List.GetItems reads it: the View's Scope, Query/Where (Eq, BeginsWith),
    // Query/OrderBy and RowLimit paging.
    internal static class Caml
    {
        internal class Page
        {
            internal List<SItem> Items;
            internal ListItemCollectionPosition Next;
        }

        internal static Page Run(SList list, string viewXml, string folderUrl, ListItemCollectionPosition position)
        {
            XElement view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            string scope = (string)view.Attribute("Scope") ?? "";
            string folder = string.IsNullOrEmpty(folderUrl) ? list.RootUrl : list.Web.Site.MakeServerRelative(folderUrl, list.Web);
            IEnumerable<SItem> items = list.Items.Where(i => scope.StartsWith("Recursive", StringComparison.OrdinalIgnoreCase)
                ? Store.Below(i.Url, folder) && (scope == "RecursiveAll" || !i.IsFolder)
                : Store.Same(i.DirUrl, folder));

            XElement query = view.Element("Query");
            // Only the first child of Where is read, and only Eq and BeginsWith are understood,
            // unlike SharePoint CAML, which also has And, Or, Neq, Gt, Lt, Contains and more.
            XElement where = query == null || query.Element("Where") == null ? null : query.Element("Where").Elements().FirstOrDefault();
            if (where != null) items = items.Where(i => Match(where, i));

            List<XElement> order = query == null || query.Element("OrderBy") == null ? new List<XElement>() : query.Element("OrderBy").Elements("FieldRef").ToList();
            IOrderedEnumerable<SItem> sorted = items.OrderBy(i => 0);
            foreach (XElement field in order)
            {
                string name = (string)field.Attribute("Name");
                bool descending = string.Equals((string)field.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                sorted = descending ? sorted.ThenByDescending(i => Value(i, name), Comparer<object>.Create(Compare))
                    : sorted.ThenBy(i => Value(i, name), Comparer<object>.Create(Compare));
            }
            List<SItem> all = sorted.ThenBy(i => i.Id).ToList();

            // Paging here is by position: PagingInfo carries a row offset after p_Index=, so a
            // page of 5 starting at 0 gives p_Index=5; SharePoint's PagingInfo instead carries the
            // last row's ID and sort values.
            int start = position == null ? 0 : int.Parse(position.PagingInfo.Substring(position.PagingInfo.IndexOf("p_Index=", StringComparison.Ordinal) + 8), CultureInfo.InvariantCulture);
            XElement rowLimit = view.Element("RowLimit");
            int limit = rowLimit == null ? int.MaxValue : int.Parse(rowLimit.Value.Trim(), CultureInfo.InvariantCulture);
            Page page = new Page { Items = all.Skip(start).Take(limit).ToList() };
            if (limit < all.Count - start) page.Next = new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_Index=" + (start + limit) };
            return page;
        }

        static object Value(SItem item, string name)
        {
            object value;
            return item.Values.TryGetValue(name, out value) ? value : null;
        }

        static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a.GetType() == b.GetType() && a is IComparable) return ((IComparable)a).CompareTo(b);
            return string.Compare(ListItem.Text(a), ListItem.Text(b), StringComparison.OrdinalIgnoreCase);
        }

        static bool Match(XElement condition, SItem item)
        {
            string text = ListItem.Text(Value(item, (string)condition.Element("FieldRef").Attribute("Name")));
            string value = condition.Element("Value") == null ? null : condition.Element("Value").Value;
            switch (condition.Name.LocalName)
            {
                case "Eq": return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
                case "BeginsWith": return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
            }
            throw new ServerException("Cannot complete this action. Please try again.");
        }
    }
}
