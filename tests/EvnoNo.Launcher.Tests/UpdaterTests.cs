/*
 * Runs the Updater against UpdateServer. It checks which manifest lines lead to downloads, that
 * unchanged files are not fetched again, and that a hash mismatch, a missing file or a path
 * outside the launcher folder each end the run with a specific message. Parallel runs are turned
 * off for the assembly because every test shares one HTTP port, the launcher folder and a registry
 * key.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoNo.Launcher.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public async Task UpdateFetchesChangedFilesOnceAndSkipsLinesThatNameNoFile()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // Only the last two lines name both a file and a hash. The comment, the blank
                // line, the line with no hash and the line with no name are skipped, giving a
                // count of 2.
                server.SetManifest(
                    "# name|sha256",
                    "",
                    "upd/no-hash.txt",
                    "|" + UpdateServer.Hash("x"),
                    server.AddFile("upd/readme.txt", "readme"),
                    server.AddFile("upd/data/item.txt", "item")
                );

                Assert.Equal(2, await new Updater().UpdateAllFilesAsync());
                Assert.Equal("item", File.ReadAllText(UpdateServer.LocalPath("upd/data/item.txt")));
                Assert.False(File.Exists(UpdateServer.LocalPath("upd/no-hash.txt")));

                // Cleared so the next assert sees only the second run's requests. With both files
                // already matching their hashes, only the manifest is fetched.
                server.Requests.Clear();

                Assert.Equal(0, await new Updater().UpdateAllFilesAsync());
                Assert.Equal(new[] { "/update/manifest.txt" }, server.Requests);
            }
        }

        [Fact]
        public async Task DownloadWithAnotherHashThrowsAndKeepsTheOldFile()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Directory.CreateDirectory(UpdateServer.LocalPath(UpdateServer.Folder));
                File.WriteAllText(UpdateServer.LocalPath("upd/readme.txt"), "old");
                server.AddFile("upd/readme.txt", "tampered");
                // The served body hashes differently from the manifest entry, so the download must
                // be rejected without overwriting "old".
                server.SetManifest("upd/readme.txt|" + UpdateServer.Hash("new"));

                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => new Updater().UpdateAllFilesAsync());

                Assert.Contains("Hash verification failed", error.Message);
                Assert.Equal("old", File.ReadAllText(UpdateServer.LocalPath("upd/readme.txt")));
            }
        }

        [Fact]
        public async Task MissingFileOnTheServerThrowsDownloadFailedWithTheHttpStatus()
        {
            using (UpdateServer server = new UpdateServer())
            {
                server.SetManifest("upd/missing.txt|" + UpdateServer.Hash("missing"));

                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => new Updater().UpdateAllFilesAsync());

                Assert.StartsWith("Download failed.", error.Message);
                Assert.Contains("HTTP Status: 404", error.Message);
            }
        }

        [Fact]
        public async Task ManifestPathOutsideTheLauncherFolderThrows()
        {
            using (UpdateServer server = new UpdateServer())
            {
                server.SetManifest(server.AddFile("../outside.txt", "outside"));

                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => new Updater().UpdateAllFilesAsync());

                Assert.StartsWith("Invalid file path in manifest", error.Message);
                // Only the manifest was requested, so the path is rejected before any download
                // starts.
                Assert.Equal(new[] { "/update/manifest.txt" }, server.Requests);
            }
        }
    }
}
