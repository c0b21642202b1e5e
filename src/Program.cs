/*
 * Serves files from one directory over HTTP. Main reads the "-d" and "-p" arguments, stores the
 * normalized directory in the shared static _root, starts an HttpListener and then blocks on a key
 * press while requests are handled on callbacks. HandleRequest completes each asynchronous accept,
 * maps the URL path to a file under _root, sets a content type and any requested cookies, and
 * streams the file. Its finally block re-arms the listener, so requests are accepted one at a
 * time. _root must be set before the first BeginGetContext call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace SimpleHttpFileServer
{
    public class Program
    {
        /// <summary>
        /// Holds the directory with exactly one trailing backslash, and every HandleRequest call
        /// reads it.
        /// </summary>
        private static string _root;

        public static void Main(string[] args)
        { 
            if (!args.Contains("-d"))
            {
                Console.WriteLine("No source directory for files was specified using the '-d' parameter.");
                return;
            }

            // A missing port only prints a warning, and GetArgument then falls back to 12345.
            if (!args.Contains("-p"))
            {
                Console.WriteLine("No port was specified using the '-p' parameter.");
            }

            try
            {
                var inputPath = GetArgument<string>(args, "-d", @"C:\");
                // Quotes and trailing backslashes are stripped and one backslash is appended, so
                // "C:\files\\" becomes "C:\files\".
                _root = inputPath.Trim('"').TrimEnd('\\') + @"\";

                var port = GetArgument<int>(args, "-p", 12345);
                var prefix = string.Format(
                    "http://*{0}{1}/", 
                    port != 80 ? ":" : "",
                    port != 80 ? port.ToString() : "");

                Console.WriteLine("    source directory: " + _root);
                Console.WriteLine("    listening at: " + prefix);
                var listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();

                // Only one accept is pending at a time, and HandleRequest queues the next one.
                listener.BeginGetContext(HandleRequest, listener);

                // Keeps the process alive, because the listener's callbacks need the main thread
                // to stay running.
                Console.ReadKey();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while starting, can't continue. " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the value after the first occurrence of key that has a following argument,
        /// converted with Convert.ChangeType. A non-numeric port throws, and Main catches it.
        /// </summary>
        private static T GetArgument<T>(IEnumerable<string> args, string key, T defaultValue)
        {
            for (int i = 0; i < args.Count(); i++)
            {
                if (args.ElementAt(i) == key
                    && i + 1 < args.Count())
                {
                    return (T)Convert.ChangeType(args.ElementAt(i + 1), typeof(T));
                }
            }
            return defaultValue;
        }

        private static void HandleRequest(IAsyncResult ar)
        {
            var listener = (ar.AsyncState as HttpListener);

            try
            {
                var context = listener.EndGetContext(ar);
                // "/css/a%20b.css" becomes "css\a b.css". The leading backslash is removed so that
                // Path.Combine does not treat the name as rooted and discard _root.
                var filename = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Replace('/', '\\').TrimStart('\\');
                filename = Path.GetFullPath(Path.Combine(_root, filename));
                var rootPath = Path.GetFullPath(_root);

                // GetFullPath resolves ".." segments first, so a path that resolves outside the
                // root fails the prefix comparison. Such a path gets the same 400 response as a
                // missing file.
                if (!filename.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(filename))
                {
                    Console.WriteLine("!!! " + context.Request.Url.OriginalString +  " FILE NOT FOUND");
                    Console.WriteLine("--- " + filename);
                    context.Response.StatusCode = 400;
                    context.Response.Close();

                    return;
                }
                else
                {
                    Console.WriteLine("    " + context.Request.Url.OriginalString);
                }

                // The suffix is matched without a dot, so "mycss" matches too. Any other file gets
                // no explicit content type.
                if(filename.EndsWith("css", StringComparison.CurrentCultureIgnoreCase))
                {
                    context.Response.ContentType = "text/css";
                }
                else if (filename.EndsWith("json", StringComparison.CurrentCultureIgnoreCase))
                {
                    context.Response.ContentType = "application/json";
                }
                else if(filename.EndsWith("svg", StringComparison.CurrentCultureIgnoreCase))
                {
                    context.Response.ContentType = "image/svg+xml";
                }

                // "?cookies=a=1%26b=2" decodes to "a=1&b=2" and yields two Set-Cookie headers that
                // last 600 seconds each. A pair without a value is skipped, and in "a=b=c" only
                // "a" and "b" are used.
                var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                if(query.AllKeys.Contains("cookies"))
                {
                    var cookies = query["cookies"];
                    if(!string.IsNullOrWhiteSpace(cookies))
                    {
                        var cookieParts = cookies.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                        if(0 < cookieParts.Length)
                        {
                            var maxAge = TimeSpan.FromMinutes(10);
                            var expiresAs = DateTime.UtcNow.Add(maxAge).ToString("dddd, dd-MM-yyyy HH:mm:ss 'GMT'");
                            foreach(var cookie in cookieParts)
                            {
                                var keyValue = cookie.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                if(1 < keyValue.Length)
                                {
                                    context.Response.Headers.Add(
                                        "Set-Cookie", string.Format("{0}={1}; Max-Age={2}; Expires={3};", keyValue[0], keyValue[1], maxAge.TotalSeconds, expiresAs));
                                }
                            }
                        }
                    }
                }

                try
                {
                    using (var fs = File.OpenRead(filename))
                    {
                        fs.CopyTo(context.Response.OutputStream);
                        context.Response.OutputStream.Flush();
                    }
                }
                catch
                {
                    // Abort drops the connection so a partly sent body is not closed as a finished
                    // response. The rethrow lets the outer catch log the error.
                    context.Response.Abort();
                    throw;
                }

                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("*** " + e.ToString());
            }
            finally
            {
                // Runs after failures too, so a single exception does not stop the server from
                // accepting further requests.
                listener.BeginGetContext(HandleRequest, listener);
            }
        }

    }
}
