/*
 * Serves the manifest and file bodies over HTTP from an in-memory map on a background thread,
 * recording each requested path. Tests register files with AddFile, which returns their manifest
 * line, and then pass those lines to SetManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EvnoNo.Launcher.Tests
{
    // The tests' own update server, at the address that App.config gives the Updater.
    // Disposing it also removes what the Updater wrote into the launcher folder.
    internal sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Top-level folder that the test manifests write into. Dispose deletes it with everything
        /// below it.
        /// </summary>
        internal const string Folder = "upd";

        internal static readonly string LauncherFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Each requested URL path, in order. The serving thread adds to it under a lock.
        /// </summary>
        internal readonly List<string> Requests = new List<string>();

        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();

        internal UpdateServer()
        {
            listener.Prefixes.Add("http://127.0.0.1:18080/update/");
            listener.Start();

            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        internal void SetManifest(params string[] lines)
        {
            // Lines are joined with CRLF, and calling this again replaces the whole manifest.
            files["/update/manifest.txt"] = Encoding.UTF8.GetBytes(string.Join("\r\n", lines));
        }

        // Serves content under name and returns the manifest line that names it with its hash.
        internal string AddFile(string name, string content)
        {
            files["/update/files/" + name] = Encoding.UTF8.GetBytes(content);

            // The line is the name, a bar, then the 64-character hash of the content.
            return name + "|" + Hash(content);
        }

        internal static string Hash(string content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs separated by dashes. Removing the dashes
                // leaves 64 uppercase hex digits.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            }
        }

        internal static string LocalPath(string name)
        {
            return Path.Combine(LauncherFolder, name);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    // Close in Dispose makes GetContext throw, which ends this loop and the
                    // thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                byte[] body;

                lock (Requests)
                {
                    Requests.Add(path);
                }

                // Unknown paths get a 404, which the missing-file test relies on.
                if (files.TryGetValue(path, out body))
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();

            if (Directory.Exists(LocalPath(Folder)))
            {
                Directory.Delete(LocalPath(Folder), true);
            }
        }
    }
}
