/*
 * Calls MainForm's methods the way its events would. It pumps a Windows Forms message loop on the
 * test thread, so awaited continuations and the game's Exited callback run where the form expects
 * them. The tests cover the probe against a local listener, an update from UpdateServer, the
 * registry-backed options, and launching a small shell script placed at the game path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace EvnoNo.Launcher.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ServerStatusIsOnlineWhileThePortListensAndOfflineWhenNot()
        {
            using (MainForm form = new MainForm())
            {
                // The probe succeeds only while something listens on the status port. A connection
                // that is never accepted still completes the TCP handshake.
                TcpListener listener = new TcpListener(IPAddress.Loopback, LauncherConfig.StatusPort);
                listener.Start();

                try
                {
                    RunOnUiThread(() => form.CheckServerStatusAsync());
                }
                finally
                {
                    // Stopped before the second probe, so that connect is refused and the label
                    // turns Offline.
                    listener.Stop();
                }

                Assert.Equal("Server: Online", form.ServerStatusLabel.Text);

                RunOnUiThread(() => form.CheckServerStatusAsync());

                Assert.Equal("Server: Offline", form.ServerStatusLabel.Text);
            }
        }

        [Fact]
        public void UpdateFillsTheLauncherFolderThenEnablesStart()
        {
            using (UpdateServer server = new UpdateServer())
            using (MainForm form = new MainForm())
            {
                server.SetManifest(server.AddFile("upd/data/item.txt", "item"));

                Assert.False(form.StartButton.Enabled);

                RunOnUiThread(() => form.RunUpdateAsync());

                Assert.Equal("item", File.ReadAllText(UpdateServer.LocalPath("upd/data/item.txt")));
                Assert.Equal(100, form.UpdateProgressBar.Value);
                Assert.True(form.StartButton.Enabled);
            }
        }

        [Fact]
        public void OptionsShowTheRegistryAndWriteChangesToIt()
        {
            RegistryHelper.SetResolutionIndex(1);
            RegistryHelper.SetWindowMode(false);

            using (MainForm form = new MainForm())
            {
                Assert.Equal(1, form.ResolutionComboBox.SelectedIndex);
                Assert.False(form.WindowModeCheckBox.Checked);

                form.ResolutionComboBox.SelectedIndex = 3;
                form.WindowModeCheckBox.Checked = true;
            }

            // Checked after disposal, which shows the change handlers wrote the values as they
            // happened rather than on close.
            Assert.Equal(3, RegistryHelper.GetResolutionIndex());
            Assert.True(RegistryHelper.GetWindowMode());
        }

        [Fact]
        public void StartGameRunsTheGameInTheLauncherFolderThenClosesTheLauncher()
        {
            string gamePath = UpdateServer.LocalPath(LauncherConfig.GameExe);
            string markerPath = UpdateServer.LocalPath("game-started.txt");

            // A shell script named as the game. It records its working directory, which StartGame
            // sets to the launcher folder.
            File.WriteAllText(gamePath, "#!/bin/sh\npwd > game-started.txt\n");
            Process.Start("chmod", "+x \"" + gamePath + "\"").WaitForExit();

            try
            {
                // No using block, because the Exited handler's Close disposes the form.
                MainForm form = new MainForm();
                // A window handle makes the game's Exited event come back to this thread.
                IntPtr handle = form.Handle;

                RunOnUiThread(() =>
                {
                    form.StartGame();
                    // The job ends only once Game_Exited has closed the form on this thread.
                    return WaitUntilAsync(() => form.IsDisposed);
                });

                // BaseDirectory ends with a slash while pwd prints none, hence the trim.
                Assert.Equal(Path.GetFullPath(UpdateServer.LauncherFolder).TrimEnd('/'), File.ReadAllText(markerPath).Trim());
            }
            finally
            {
                File.Delete(gamePath);
                File.Delete(markerPath);
            }
        }

        // Runs job with a Windows Forms message loop on this thread, as Application.Run gives the form.
        private static void RunOnUiThread(Func<Task> job)
        {
            // The previous context is restored afterwards, so later tests on this thread are
            // unaffected.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            try
            {
                // Awaits inside job capture the context just installed. Their continuations are
                // posted to this thread's message queue and run only during DoEvents.
                Task task = job();
                Stopwatch watch = Stopwatch.StartNew();

                // Pumps for at most 30 seconds. A job still running after that fails the assert
                // below.
                while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                Assert.True(task.IsCompleted, "The form's job did not end in time.");
                // Rethrows any exception from the job, so the test fails with it.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Polls every 10 ms with no limit of its own. RunOnUiThread's 30-second cap bounds it.
        /// </summary>
        private static async Task WaitUntilAsync(Func<bool> condition)
        {
            while (!condition())
            {
                await Task.Delay(10);
            }
        }
    }
}
