/*
 * Brings files under the launcher folder in line with a remote manifest of relative paths and
 * SHA-256 hashes. UpdateAllFilesAsync fetches the manifest, parses it, hashes existing local files
 * to find mismatches, then downloads each mismatch to a temporary file, verifies it and swaps it
 * in. ProgressChanged reports 0 to 20 percent for checking and 20 to 100 for downloading. Failures
 * surface as an Exception whose message names the file and URL.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace EvnoNo.Launcher
{
    public class Updater
    {
        /// <summary>
        /// FilesUrl is used as a plain prefix, so it must end in a slash. Without it, "files" plus
        /// "Data/a.bmd" becomes "filesData/a.bmd".
        /// </summary>
        private static readonly string ManifestUrl = ConfigurationManager.AppSettings["ManifestUrl"] ?? "http://game-server.example/downloads/update/manifest.txt";
        private static readonly string FilesUrl = ConfigurationManager.AppSettings["FilesUrl"] ?? "http://game-server.example/downloads/update/files/";

        public event Action<int, string> ProgressChanged;

        private void ReportProgress(int percent, string status)
        {
            if (percent < 0)
            {
                percent = 0;
            }

            if (percent > 100)
            {
                percent = 100;
            }

            // Copying the delegate first keeps a handler that is removed after the null check from
            // causing a NullReferenceException.
            Action<int, string> handler = ProgressChanged;

            if (handler != null)
            {
                handler(percent, status);
            }
        }

        /// <summary>
        /// Turns off local caching, and asks intermediaries not to cache through the headers, so
        /// the manifest and files are fetched fresh. The caller disposes the returned client.
        /// </summary>
        private WebClient CreateWebClient()
        {
            WebClient client = new WebClient();

            client.Encoding = Encoding.UTF8;
            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            client.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
            client.Headers[HttpRequestHeader.Pragma] = "no-cache";
            client.Headers[HttpRequestHeader.UserAgent] = "EvnoNo-Launcher";

            return client;
        }

        public async Task<string> GetManifestAsync()
        {
            // Appending the current tick count makes every request URL different, so no cache
            // keyed on the URL can return an older manifest.
            string nocacheUrl = ManifestUrl + "?nocache=" + DateTime.UtcNow.Ticks.ToString();

            using (WebClient client = CreateWebClient())
            {
                return await client.DownloadStringTaskAsync(new Uri(nocacheUrl));
            }
        }

        /// <summary>
        /// Returns the number of files replaced. It returns 0 when the manifest lists nothing or
        /// when every local file already matches.
        /// </summary>
        public async Task<int> UpdateAllFilesAsync()
        {
            ReportProgress(0, "Reading update manifest...");

            string manifest = await GetManifestAsync();
            List<UpdateFile> manifestFiles = ParseManifest(manifest);

            if (manifestFiles.Count == 0)
            {
                ReportProgress(100, "No update files found.");
                return 0;
            }

            string launcherFolder = AppDomain.CurrentDomain.BaseDirectory;
            List<UpdateFile> filesToDownload = new List<UpdateFile>();

            for (int i = 0; i < manifestFiles.Count; i++)
            {
                UpdateFile file = manifestFiles[i];

                string localPath = GetLocalPath(launcherFolder, file.FileName);

                // Checking fills the first 20 percent. With 5 entries, the second one (i = 1)
                // reports (2 / 5) * 20 = 8.
                ReportProgress(
                    (int)(((double)(i + 1) / manifestFiles.Count) * 20.0),
                    "Checking " + file.FileName + "..."
                );

                // A missing file or a different hash queues a download. The comparison ignores
                // case because GetSHA256 returns uppercase hex, while the manifest may use either
                // case.
                bool needsDownload = true;

                if (File.Exists(localPath))
                {
                    string localHash = GetSHA256(localPath);

                    if (string.Equals(localHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        needsDownload = false;
                    }
                }

                if (needsDownload)
                {
                    filesToDownload.Add(file);
                }
            }

            if (filesToDownload.Count == 0)
            {
                ReportProgress(100, "Game is up to date.");
                return 0;
            }

            int updatedCount = 0;

            for (int i = 0; i < filesToDownload.Count; i++)
            {
                UpdateFile file = filesToDownload[i];

                string localPath = GetLocalPath(launcherFolder, file.FileName);

                string folder = Path.GetDirectoryName(localPath);

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                string downloadUrl = BuildDownloadUrl(file);
                // Downloading to a side file means a failed or corrupt transfer never touches the
                // current copy. A leftover from an earlier failed run is deleted first.
                string tempPath = localPath + ".download";

                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                using (WebClient client = CreateWebClient())
                {
                    // Downloads fill 20 to 100 percent by file count. With 4 files, the second
                    // (index 1) at 50 percent gives (1 + 0.5) / 4 = 0.375, and 20 + 0.375 * 80 =
                    // 50.
                    int currentFileIndex = i;
                    int totalFiles = filesToDownload.Count;

                    client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        double fileProgress = e.ProgressPercentage / 100.0;
                        double totalProgress = (currentFileIndex + fileProgress) / totalFiles;

                        int overallPercent = 20 + (int)(totalProgress * 80.0);

                        // When the server sends no length, TotalBytesToReceive is -1, which
                        // FormatBytes shows as "?".
                        string bytesText =
                            FormatBytes(e.BytesReceived) +
                            " / " +
                            FormatBytes(e.TotalBytesToReceive);

                        ReportProgress(
                            overallPercent,
                            "Downloading " + file.FileName + " - " + bytesText
                        );
                    };

                    try
                    {
                        await client.DownloadFileTaskAsync(new Uri(downloadUrl), tempPath);
                    }
                    catch (WebException ex)
                    {
                        string extraInfo = ex.Message;

                        HttpWebResponse response = ex.Response as HttpWebResponse;

                        if (response != null)
                        {
                            extraInfo += "\r\n\r\nHTTP Status: " + (int)response.StatusCode + " " + response.StatusDescription;
                        }

                        throw new Exception(
                            "Download failed.\r\n\r\n" +
                            "File:\r\n" + file.FileName + "\r\n\r\n" +
                            "URL:\r\n" + downloadUrl + "\r\n\r\n" +
                            extraInfo
                        );
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(
                            "Download failed.\r\n\r\n" +
                            "File:\r\n" + file.FileName + "\r\n\r\n" +
                            "URL:\r\n" + downloadUrl + "\r\n\r\n" +
                            ex.Message
                        );
                    }
                }

                // After each file the progress moves to that file's end mark. The second of 4
                // files reports 20 + (2 / 4) * 80 = 60.
                ReportProgress(
                    20 + (int)(((double)(i + 1) / filesToDownload.Count) * 80.0),
                    "Verifying " + file.FileName + "..."
                );

                if (!File.Exists(tempPath))
                {
                    throw new Exception("Downloaded file is missing:\r\n\r\n" + file.FileName);
                }

                string downloadedHash = GetSHA256(tempPath);

                // On a mismatch the temporary file stays on disk, its path is reported, and the
                // old file remains in place. The next run deletes the temporary file before
                // retrying.
                if (!string.Equals(downloadedHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    long downloadedSize = new FileInfo(tempPath).Length;

                    throw new Exception(
                        "Hash verification failed.\r\n\r\n" +
                        "File:\r\n" + file.FileName + "\r\n\r\n" +
                        "Expected hash:\r\n" + file.Hash + "\r\n\r\n" +
                        "Downloaded hash:\r\n" + downloadedHash + "\r\n\r\n" +
                        "Downloaded size:\r\n" + FormatBytes(downloadedSize) + "\r\n\r\n" +
                        "URL:\r\n" + downloadUrl + "\r\n\r\n" +
                        "Temporary file:\r\n" + tempPath
                    );
                }

                // The old file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                File.Move(tempPath, localPath);

                updatedCount++;
            }

            ReportProgress(100, "Update complete.");

            return updatedCount;
        }

        /// <summary>
        /// Maps a manifest name to a full path and rejects anything that resolves outside the
        /// launcher folder. Data/a.bmd becomes &lt;folder&gt;\Data\a.bmd, while ..\a.dll or a
        /// rooted C:\a.dll fails the StartsWith test. Any error, including that test, is rethrown
        /// with the name shown in brackets.
        /// </summary>
        private string GetLocalPath(string launcherFolder, string fileName)
        {
            try
            {
                string safeName = fileName.Replace('/', '\\');

                string basePath = Path.GetFullPath(string.IsNullOrEmpty(launcherFolder) ? "." : launcherFolder);

                // Without the trailing separator, a sibling folder whose name starts with the
                // launcher folder's name would also pass the StartsWith test.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                string fullPath = Path.GetFullPath(Path.Combine(basePath, safeName));

                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("The path points outside the launcher folder.");
                }

                return fullPath;
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Invalid file path in manifest:\r\n\r\n[" + fileName + "]\r\n\r\n" + ex.Message
                );
            }
        }

        /// <summary>
        /// Escapes each path segment on its own and keeps the slashes. Data\My File.bmd with hash
        /// AB12 becomes FilesUrl + Data/My%20File.bmd?v=AB12. Because the query changes whenever
        /// the hash changes, a URL-keyed cache cannot return an outdated copy.
        /// </summary>
        private string BuildDownloadUrl(UpdateFile file)
        {
            string urlPath = file.FileName.Replace("\\", "/");

            string[] parts = urlPath.Split('/');

            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }

            urlPath = string.Join("/", parts);

            return FilesUrl + urlPath + "?v=" + file.Hash;
        }

        /// <summary>
        /// Takes one name|hash entry per line and trims spaces. Blank lines and lines starting with
        /// # are skipped, as are lines with no name or no hash, and any fields after the second are
        /// ignored. For example, Data/a.bmd|9F2C|x yields Data/a.bmd with hash 9F2C.
        /// </summary>
        private List<UpdateFile> ParseManifest(string manifest)
        {
            List<UpdateFile> files = new List<UpdateFile>();

            // Removing \r first lets both CRLF and LF manifests split cleanly on \n.
            string[] lines = manifest.Replace("\r", "").Split('\n');

            foreach (string line in lines)
            {
                string clean = line.Trim();

                if (string.IsNullOrEmpty(clean))
                {
                    continue;
                }

                if (clean.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = clean.Split('|');

                if (parts.Length < 2)
                {
                    continue;
                }

                string fileName = parts[0].Trim();
                string hash = parts[1].Trim();

                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(hash))
                {
                    continue;
                }

                files.Add(new UpdateFile
                {
                    FileName = fileName,
                    Hash = hash
                });
            }

            return files;
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 uppercase hex characters, two per
        /// byte through X2.
        /// </summary>
        private static string GetSHA256(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(stream);

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Uses 1024-based units with two decimals, formatted in the current culture. 1536 gives
        /// 1.50 KB, 1023 gives 1023 B, and a negative count, such as an unknown total, gives "?".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                return "?";
            }

            if (bytes >= 1024L * 1024L * 1024L)
            {
                double gb = bytes / (1024.0 * 1024.0 * 1024.0);
                return gb.ToString("0.00") + " GB";
            }

            if (bytes >= 1024L * 1024L)
            {
                double mb = bytes / (1024.0 * 1024.0);
                return mb.ToString("0.00") + " MB";
            }

            if (bytes >= 1024L)
            {
                double kb = bytes / 1024.0;
                return kb.ToString("0.00") + " KB";
            }

            return bytes.ToString() + " B";
        }

        /// <summary>
        /// Holds one manifest entry: the relative path as written in the manifest and the expected
        /// hash text.
        /// </summary>
        private class UpdateFile
        {
            public string FileName;
            public string Hash;
        }
    }
}
