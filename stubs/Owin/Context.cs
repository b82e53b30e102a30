// Stand-in for the package Microsoft.Owin (PathString, IOwinContext over the OWIN environment),
// written for this project: the NuGet feed used here does not serve it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public struct PathString
    {
        public static readonly PathString Empty = new PathString(string.Empty);

        /// <summary>
        /// No check is made on the value in this stub. Microsoft.Owin's constructor throws
        /// ArgumentException for a non-empty value that does not start with '/'.
        /// </summary>
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            string value = Value ?? "", start = other.Value ?? "";
            bool match = value.StartsWith(start, StringComparison.OrdinalIgnoreCase) && (value.Length == start.Length || value[start.Length] == '/');
            remaining = match ? new PathString(value.Substring(start.Length)) : Empty;
            return match;
        }

        public override bool Equals(object obj) => obj is PathString && string.Equals(ToString(), obj.ToString(), StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        /// <summary>
        /// This stub returns the raw, unescaped value, where Microsoft.Owin returns the escaped
        /// form from ToUriComponent. Equals and GetHashCode here both go through this string.
        /// </summary>
        public override string ToString() => Value ?? "";
        public static bool operator ==(PathString left, PathString right) => left.Equals(right);
        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);
    }

    public interface IHeaderDictionary
    {
        string Get(string key);
        void Set(string key, string value);
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IDictionary<string, object> Environment { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }
        string Scheme { get; }
        PathString Path { get; }
        IHeaderDictionary Headers { get; }
        IPrincipal User { get; set; }
        Stream Body { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        IHeaderDictionary Headers { get; }
        string ContentType { get; set; }
        Stream Body { get; }
        Task WriteAsync(string text);
    }

    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }
        /// <summary>
        /// In this stub, Request and Response are this same object. Microsoft.Owin hands out
        /// separate OwinRequest and OwinResponse wrappers over the same environment.
        /// </summary>
        public IOwinRequest Request => this;
        public IOwinResponse Response => this;

        string IOwinRequest.Method => Get<string>(Environment, "owin.RequestMethod");
        string IOwinRequest.Scheme => Get<string>(Environment, "owin.RequestScheme");
        PathString IOwinRequest.Path => new PathString(Get<string>(Environment, "owin.RequestPath"));
        IHeaderDictionary IOwinRequest.Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>(Environment, "owin.RequestHeaders"));
        Stream IOwinRequest.Body => Get<Stream>(Environment, "owin.RequestBody");

        IPrincipal IOwinRequest.User
        {
            get { return Get<IPrincipal>(Environment, "server.User"); }
            set { Environment["server.User"] = value; }
        }

        int IOwinResponse.StatusCode
        {
            get { return Get<int?>(Environment, "owin.ResponseStatusCode") ?? 200; }
            set { Environment["owin.ResponseStatusCode"] = value; }
        }

        IHeaderDictionary IOwinResponse.Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>(Environment, "owin.ResponseHeaders"));
        Stream IOwinResponse.Body => Get<Stream>(Environment, "owin.ResponseBody");

        string IOwinResponse.ContentType
        {
            get { return Response.Headers.Get("Content-Type"); }
            set { Response.Headers.Set("Content-Type", value); }
        }

        Task IOwinResponse.WriteAsync(string text) => Response.Body.WriteAsync(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));

        internal static T Get<T>(IDictionary<string, object> env, string key) => env.TryGetValue(key, out object value) && value is T ? (T)value : default(T);

        private sealed class HeaderDictionary : IHeaderDictionary
        {
            private readonly IDictionary<string, string[]> _store;

            public HeaderDictionary(IDictionary<string, string[]> store)
            {
                _store = store;
            }

            public string Get(string key) => _store.TryGetValue(key, out string[] values) && values != null ? string.Join(",", values) : null;

            public void Set(string key, string value)
            {
                _store.Remove(key);
                if (value != null)
                {
                    _store[key] = new[] { value };
                }
            }
        }
    }
}
