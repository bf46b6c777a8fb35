// Stand-in for the vendor's documentation server: serves a local folder over HTTP by the
// request's path, also for requests in proxy form, so that the program's manual proxy setting
// (127.0.0.1 and this port) points it here.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DocsServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: DocsServer FOLDER PORT
        /// </summary>
        public static void Main(string[] args)
        {
            Serve(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving {0} on port {1}", Path.GetFullPath(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Answers GET and HEAD for the files below root until the returned listener is stopped
        /// </summary>
        public static HttpListener Serve(string root, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://*:{0}/", port));
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Answer(Path.GetFullPath(root), context));
                }
            });
            return listener;
        }

        private static void Answer(string root, HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string path = Path.GetFullPath(Path.Combine(root, relativePath));
                byte[] listing = null;
                if (Directory.Exists(path))
                    listing = Encoding.UTF8.GetBytes(String.Join("\n", Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName)) + "\n");
                else if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                using (Stream body = listing != null ? new MemoryStream(listing) : File.OpenRead(path))
                {
                    response.ContentLength64 = body.Length;
                    if (context.Request.HttpMethod != "HEAD")
                        body.CopyTo(response.OutputStream);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                response.Close();
            }
        }
    }
}
