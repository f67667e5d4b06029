/*
 * Shared helpers for the tests. Each test site gets a unique URL, and Connect authenticates a
 * SharePointCrud for it. The remaining methods convert text to and from bytes, write temporary
 * local files and build a throttling WebException. Tests call NewUrl and then Connect, or call
 * New, which does both and also returns the library path. The user constant is the only state
 * shared between calls.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using SharePointCrudLibrary;

namespace SharePointCrudLibrary.Tests
{
    // Each test works on a new, empty stand-in site of its own.
    internal static class Sites
    {
        /// <summary>
        /// The search tests expect this name as the Author of uploaded files.
        /// </summary>
        internal const string User = "alice";

        internal static string NewUrl(out string path)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each site path is unique and
            // needs no encoding.
            path = "/sites/t" + Guid.NewGuid().ToString("N");
            return "https://localhost" + path;
        }

        internal static SharePointCrud Connect(string url, bool onPrem = false)
        {
            SharePointCrud crud = new SharePointCrud(url, User, "secret", false, onPrem);
            // Throwing here with the library's own message stops a test before any call runs on an
            // unauthenticated client.
            if (!crud.Authenticate()) throw new InvalidOperationException(crud.Message);
            return crud;
        }

        internal static SharePointCrud New(out string documents, bool onPrem = false)
        {
            string path;
            string url = NewUrl(out path);
            documents = path + "/Shared Documents";
            return Connect(url, onPrem);
        }

        internal static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        internal static string Text(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        internal static string LocalFile(string text)
        {
            // The temp file is left in place; the wiki test rewrites it and reuses its path.
            string path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        // The answer of a server that throttles: HTTP 429 with Retry-After 0.
        internal static WebException Throttled()
        {
            // There is no real response to wrap, and skipping the constructors lets the overrides
            // below supply the status and headers.
            ThrottledResponse response = (ThrottledResponse)FormatterServices.GetUninitializedObject(typeof(ThrottledResponse));
            // ProtocolError together with a response lets code that reads WebException.Response
            // see status 429 and its headers.
            return new WebException("The remote server returned an error: (429).", null, WebExceptionStatus.ProtocolError, response);
        }

        // Made without running a constructor; the one below only satisfies the compiler.
        class ThrottledResponse : HttpWebResponse
        {
#pragma warning disable CS0618
            ThrottledResponse(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }
#pragma warning restore CS0618

            public override HttpStatusCode StatusCode { get { return (HttpStatusCode)429; } }
            /// <summary>
            /// A new collection is built on each read.
            /// </summary>
            public override WebHeaderCollection Headers { get { return new WebHeaderCollection { { "Retry-After", "0" } }; } }
        }
    }
}
