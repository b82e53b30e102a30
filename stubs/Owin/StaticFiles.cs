// Stand-in for the packages Microsoft.Owin.StaticFiles and Microsoft.Owin.FileSystems, written for
// this project: the NuGet feed used here does not serve them. Serves the files under one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;

namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem
    {
        public PhysicalFileSystem(string root)
        {
            Root = root;
        }

        public string Root { get; }

        internal string Map(string subpath)
        {
            try
            {
                string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(Path.Combine(root, subpath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class FileServerOptions
    {
        public PathString RequestPath { get; set; } = PathString.Empty;
        public PhysicalFileSystem FileSystem { get; set; }
    }

    internal static class FileServer
    {
        private static readonly string[] DefaultFiles = { "default.htm", "default.html", "index.htm", "index.html" };

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".txt", "text/plain" }
        };

        public static async Task<bool> TryAnswerAsync(IOwinContext context, FileServerOptions options)
        {
            IOwinRequest request = context.Request;
            IOwinResponse response = context.Response;
            PathString subpath;
            bool get = request.Method == "GET";
            string path = (get || request.Method == "HEAD") && options.FileSystem != null && request.Path.StartsWithSegments(options.RequestPath, out subpath)
                ? options.FileSystem.Map(subpath.Value ?? "") : null;
            if (path != null && Directory.Exists(path))
            {
                if (!request.Path.Value.EndsWith("/"))
                {
                    string query = OwinContext.Get<string>(context.Environment, "owin.RequestQueryString");
                    response.StatusCode = 301;
                    response.Headers.Set("Location", Uri.EscapeUriString(request.Path.Value) + "/" + (string.IsNullOrEmpty(query) ? "" : "?" + query));
                    return true;
                }
                path = DefaultFiles.Select(name => Path.Combine(path, name)).FirstOrDefault(File.Exists);
            }
            if (path == null || !File.Exists(path))
            {
                return false;
            }
            string contentType;
            var file = new FileInfo(path);
            // This stub serves an unknown extension as application/octet-stream, from a short
            // table. Katana's static file middleware knows many more types and by default passes a
            // request for an unknown type on unserved.
            response.ContentType = ContentTypes.TryGetValue(file.Extension, out contentType) ? contentType : "application/octet-stream";
            response.Headers.Set("Content-Length", file.Length.ToString());
            // There is no ETag, If-Modified-Since or Range handling here, so every GET sends the
            // whole file with 200. Katana's middleware answers such requests with 304 or partial
            // content.
            response.Headers.Set("Last-Modified", file.LastWriteTimeUtc.ToString("R"));
            if (get)
            {
                using (FileStream stream = file.OpenRead())
                {
                    await stream.CopyToAsync(response.Body).ConfigureAwait(false);
                }
            }
            return true;
        }
    }
}
