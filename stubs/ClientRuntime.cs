// Stand-in, not SharePoint: the client runtime of the stand-in client library (context, batches,
// the load rule, results and errors). Calls on client objects queue work; ExecuteQuery runs it
// against the in-memory server in Store.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        internal readonly List<Action> Pending = new List<Action>();
        Web web;
        Site site;

        public ClientContext(string webFullUrl)
        {
            // As in CSOM, a URL that is not absolute (an empty one too) throws here.
            new Uri(webFullUrl, UriKind.Absolute);
            Url = webFullUrl;
        }

        public string Url { get; private set; }
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// Stored but never read here; CSOM applies it as the timeout of each request it sends.
        /// </summary>
        public int RequestTimeout { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public Web Web
        {
            get { return web ?? (web = new Web(this, () => SiteData.RootWeb)); }
        }

        public Site Site
        {
            get { return site ?? (site = new Site(this, () => SiteData)); }
        }

        internal SSite SiteData
        {
            get { return Store.GetSite(Url); }
        }

        // The user that the credentials carry; sign-in itself is not rebuilt.
        internal string UserName
        {
            get
            {
                NetworkCredential network = Credentials as NetworkCredential;
                if (network != null) return network.UserName;
                SharePointOnlineCredentials online = Credentials as SharePointOnlineCredentials;
                return online != null ? online.UserName : "System Account";
            }
        }

        internal void Queue(Action action)
        {
            Pending.Add(action);
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Expression[] bodies = retrievals.Select(r => r.Body).ToArray();
            Queue(() => Loader.Load(clientObject, bodies));
        }

        public void ExecuteQuery()
        {
            // Raised before the request is sent: a handler that throws stops the request, and the
            // queued work stays for the next try.
            EventHandler<WebRequestEventArgs> handler = ExecutingWebRequest;
            if (handler != null)
            {
                // This request is built only to hand to the handler and is never sent, so headers
                // or other changes a handler makes reach nothing, unlike CSOM, which sends this
                // request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Url));
                handler(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            }
            List<Action> batch = Pending.ToList();
            Pending.Clear();
            // The batch runs in memory and never answers with HTTP 429 or 503, so no throttling
            // WebException comes from it, unlike SharePoint Online.
            lock (Store.Lock)
            {
                foreach (Action action in batch) action();
            }
        }

        public void Dispose()
        {
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        public WebRequestExecutor(HttpWebRequest request)
        {
            WebRequest = request;
        }

        public HttpWebRequest WebRequest { get; private set; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        /// <summary>
        /// The password is dropped and no sign-in is ever checked, so any password, an empty one
        /// too, is accepted here, unlike SharePoint Online, where a wrong password fails when the
        /// request is sent.
        /// </summary>
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
        }

        public string UserName { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, "");
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException(string name)
            : base("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    public class CollectionNotInitializedException : InvalidOperationException
    {
        public CollectionNotInitializedException()
            : base("The collection has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ClientValueObject
    {
    }

    public class ClientValueObjectCollection<T> : ClientValueObject, IEnumerable<T>
    {
        internal List<T> Items = new List<T>();

        public T this[int index] { get { return Items[index]; } }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ResourcePath
    {
        public string DecodedUrl { get; private set; }

        public static ResourcePath FromDecodedUrl(string decodedUrl)
        {
            return new ResourcePath { DecodedUrl = decodedUrl };
        }
    }

    /// <summary>
    /// A proxy for a server object. Its scalar members can be read once an executed load covered
    /// them; the server object itself is found by Resolver when the batch runs.
    /// </summary>
    public abstract class ClientObject
    {
        internal readonly ClientContext Ctx;
        internal Func<object> Resolver;
        internal readonly Dictionary<string, object> Loaded = new Dictionary<string, object>();

        internal ClientObject(ClientContext context, Func<object> resolver)
        {
            Ctx = context;
            Resolver = resolver;
        }

        public bool? ServerObjectIsNull { get; internal set; }

        // Scalar members and how each is read off the server object.
        internal abstract IDictionary<string, Func<object, object>> Members { get; }

        protected T Get<T>(string name)
        {
            object value;
            if (!Loaded.TryGetValue(name, out value)) throw new PropertyOrFieldNotInitializedException(name);
            return (T)value;
        }

        internal virtual void LoadAll(object entity)
        {
            foreach (KeyValuePair<string, Func<object, object>> member in Members) Loaded[member.Key] = member.Value(entity);
        }

        // A child proxy that stands for the server object this one leads to.
        internal T Child<T>(ref T field, Func<ClientContext, Func<object>, T> make, Func<object, object> navigate) where T : ClientObject
        {
            return field ?? (field = make(Ctx, () => navigate(Resolver())));
        }

        internal void Run(Action<object> work)
        {
            Ctx.Queue(() => work(Resolver()));
        }
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        internal List<T> Items;

        internal ClientObjectCollection(ClientContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override IDictionary<string, Func<object, object>> Members
        {
            get { return new Dictionary<string, Func<object, object>>(); }
        }

        internal abstract T Make(object entity);

        internal override void LoadAll(object entity)
        {
            Items = ((IEnumerable)entity).Cast<object>().Select(e =>
            {
                T item = Make(e);
                item.LoadAll(e);
                return item;
            }).ToList();
        }

        internal List<T> Checked
        {
            get
            {
                if (Items == null) throw new CollectionNotInitializedException();
                return Items;
            }
        }

        public int Count { get { return Checked.Count; } }
        public T this[int index] { get { return Checked[index]; } }

        public IEnumerator<T> GetEnumerator()
        {
            return Checked.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // Runs a load when its batch executes: the object itself, or the members that the retrieval
    // expressions name (f => f.Author, f => f.ListItemAllFields[name], f => f.ListItemAllFields.Id).
    internal static class Loader
    {
        internal static void Load(ClientObject target, Expression[] bodies)
        {
            if (bodies.Length == 0) LoadObject(target);
            foreach (Expression body in bodies) Apply(target, Strip(body));
        }

        static Expression Strip(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert) e = ((UnaryExpression)e).Operand;
            return e;
        }

        static void Apply(ClientObject root, Expression e)
        {
            MemberExpression member = e as MemberExpression;
            if (member != null)
            {
                ClientObject owner = Walk(root, member.Expression);
                PropertyInfo property = (PropertyInfo)member.Member;
                if (typeof(ClientObject).IsAssignableFrom(property.PropertyType)) LoadObject((ClientObject)property.GetValue(owner));
                else LoadMember(owner, property.Name);
                return;
            }
            MethodCallExpression call = e as MethodCallExpression;
            // A call such as an indexer loads every scalar member of the object it is called on
            // here, where CSOM brings back only the named value.
            LoadObject(Walk(root, call != null ? call.Object : e));
        }

        static ClientObject Walk(ClientObject root, Expression e)
        {
            e = Strip(e);
            MemberExpression member = e as MemberExpression;
            if (member == null) return root;
            return (ClientObject)((PropertyInfo)member.Member).GetValue(Walk(root, member.Expression));
        }

        static void LoadObject(ClientObject target)
        {
            object entity = target.Resolver();
            target.ServerObjectIsNull = entity == null;
            if (entity != null) target.LoadAll(entity);
        }

        static void LoadMember(ClientObject target, string name)
        {
            object entity;
            try
            {
                entity = target.Resolver();
            }
            catch (ServerException) when (name == "Exists" && target is File)
            {
                // Loading only Exists of a missing file succeeds, with Exists false.
                target.Loaded["Exists"] = false;
                return;
            }
            target.ServerObjectIsNull = entity == null;
            if (entity != null) target.Loaded[name] = target.Members[name](entity);
        }
    }
}
