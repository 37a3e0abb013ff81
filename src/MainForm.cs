/*
 * Builds the launcher window in code and, once it is first shown, runs a server reachability probe
 * and the file update side by side. The probe only sets the status label. The update drives the
 * progress bar and status text, and it alone enables Start. The resolution and window-mode
 * controls load from RegistryHelper and write each change straight back. Starting the game hides
 * the window, and the game's exit closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvnoNo.Launcher
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Upper bound for the reachability probe: if the TCP connect has not finished within 3000
        /// ms, the server is shown as offline.
        /// </summary>
        private const int StatusTimeoutMilliseconds = 3000;

        internal readonly Label ServerStatusLabel;
        internal readonly Label StatusLabel;
        internal readonly ProgressBar UpdateProgressBar;
        internal readonly ComboBox ResolutionComboBox;
        internal readonly CheckBox WindowModeCheckBox;
        internal readonly Button StartButton;

        public MainForm()
        {
            Text = LauncherConfig.ServerName;
            ClientSize = new Size(480, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label titleLabel = new Label();
            titleLabel.Text = LauncherConfig.ServerName;
            titleLabel.Font = new Font(Font.FontFamily, 22F, FontStyle.Bold);
            titleLabel.AutoSize = true;
            titleLabel.Location = new Point(20, 15);

            Label subtitleLabel = new Label();
            subtitleLabel.Text = LauncherConfig.Subtitle;
            subtitleLabel.AutoSize = true;
            subtitleLabel.Location = new Point(22, 60);

            ServerStatusLabel = new Label();
            ServerStatusLabel.Text = "Server: Checking...";
            ServerStatusLabel.AutoSize = true;
            ServerStatusLabel.Location = new Point(22, 85);

            ResolutionComboBox = new ComboBox();
            ResolutionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ResolutionComboBox.Items.AddRange(RegistryHelper.ResolutionNames);
            // The stored index is applied before the change handler is attached below it, so
            // loading does not write the value back. The same order is kept for the checkbox. An
            // index outside the ResolutionNames range would throw here.
            ResolutionComboBox.SelectedIndex = RegistryHelper.GetResolutionIndex();
            ResolutionComboBox.Location = new Point(20, 120);
            ResolutionComboBox.Width = 150;
            ResolutionComboBox.SelectedIndexChanged += ResolutionComboBox_SelectedIndexChanged;

            WindowModeCheckBox = new CheckBox();
            WindowModeCheckBox.Text = "Window mode";
            WindowModeCheckBox.Checked = RegistryHelper.GetWindowMode();
            WindowModeCheckBox.AutoSize = true;
            WindowModeCheckBox.Location = new Point(190, 121);
            WindowModeCheckBox.CheckedChanged += WindowModeCheckBox_CheckedChanged;

            Button websiteButton = new Button();
            websiteButton.Text = "Website";
            websiteButton.Location = new Point(20, 160);
            websiteButton.Size = new Size(100, 28);
            websiteButton.Click += WebsiteButton_Click;

            Button discordButton = new Button();
            discordButton.Text = "Discord";
            discordButton.Location = new Point(130, 160);
            discordButton.Size = new Size(100, 28);
            discordButton.Click += DiscordButton_Click;

            UpdateProgressBar = new ProgressBar();
            UpdateProgressBar.Minimum = 0;
            UpdateProgressBar.Maximum = 100;
            UpdateProgressBar.Location = new Point(20, 205);
            UpdateProgressBar.Size = new Size(440, 20);

            StatusLabel = new Label();
            StatusLabel.AutoSize = false;
            StatusLabel.Location = new Point(20, 232);
            StatusLabel.Size = new Size(440, 20);

            StartButton = new Button();
            StartButton.Text = "Start Game";
            // Stays disabled until RunUpdateAsync completes without an exception.
            StartButton.Enabled = false;
            StartButton.Location = new Point(340, 258);
            StartButton.Size = new Size(120, 30);
            StartButton.Click += StartButton_Click;

            Controls.Add(titleLabel);
            Controls.Add(subtitleLabel);
            Controls.Add(ServerStatusLabel);
            Controls.Add(ResolutionComboBox);
            Controls.Add(WindowModeCheckBox);
            Controls.Add(websiteButton);
            Controls.Add(discordButton);
            Controls.Add(UpdateProgressBar);
            Controls.Add(StatusLabel);
            Controls.Add(StartButton);

            Shown += MainForm_Shown;
        }

        private async void MainForm_Shown(object sender, EventArgs e)
        {
            // Both tasks are started before either is awaited, so they run side by side on the UI
            // thread's context.
            await Task.WhenAll(CheckServerStatusAsync(), RunUpdateAsync());
        }

        internal async Task CheckServerStatusAsync()
        {
            bool online = false;

            using (TcpClient client = new TcpClient())
            {
                try
                {
                    Task connectTask = client.ConnectAsync(LauncherConfig.StatusHost, LauncherConfig.StatusPort);
                    // Whichever task finishes first wins. A server that answers within the timeout
                    // makes connectTask finish first with Connected true, giving Online. A refused
                    // connect also finishes first but faults and leaves Connected false, so it
                    // reads Offline. WhenAny itself does not throw for a faulted task.
                    Task finishedTask = await Task.WhenAny(connectTask, Task.Delay(StatusTimeoutMilliseconds));

                    online = finishedTask == connectTask && client.Connected;
                }
                catch (SocketException)
                {
                    // Covers a SocketException thrown while the connect is being started, rather
                    // than one carried by the task.
                    online = false;
                }
            }

            // Runs after the await. Under the form's synchronization context it resumes on the UI
            // thread, where setting the label is allowed.
            ServerStatusLabel.Text = online ? "Server: Online" : "Server: Offline";
        }

        internal async Task RunUpdateAsync()
        {
            // Turned off again here, so Start stays disabled for the whole run even if an earlier
            // run had enabled it.
            StartButton.Enabled = false;

            Updater updater = new Updater();
            updater.ProgressChanged += Updater_ProgressChanged;

            try
            {
                // The returned count is not used. The tests show the Updater throws when any file
                // fails, so reaching the next line means the run succeeded.
                await updater.UpdateAllFilesAsync();

                StartButton.Enabled = true;
            }
            catch (Exception ex)
            {
                // Any failure leaves Start disabled, so the game cannot be launched after a failed
                // update.
                StatusLabel.Text = "Update failed.";

                MessageBox.Show(
                    ex.Message,
                    LauncherConfig.ServerName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private void Updater_ProgressChanged(int percent, string status)
        {
            // The value must stay within the 0 to 100 range set in the constructor, or the setter
            // throws. The update test expects 100 at the end.
            UpdateProgressBar.Value = percent;
            StatusLabel.Text = status;
        }

        private void ResolutionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            RegistryHelper.SetResolutionIndex(ResolutionComboBox.SelectedIndex);
        }

        private void WindowModeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            RegistryHelper.SetWindowMode(WindowModeCheckBox.Checked);
        }

        private void WebsiteButton_Click(object sender, EventArgs e)
        {
            Process.Start(LauncherConfig.WebsiteUrl);
        }

        private void DiscordButton_Click(object sender, EventArgs e)
        {
            Process.Start(LauncherConfig.DiscordUrl);
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            StartGame();
        }

        internal void StartGame()
        {
            string launcherFolder = AppDomain.CurrentDomain.BaseDirectory;
            string gamePath = Path.Combine(launcherFolder, LauncherConfig.GameExe);

            // A missing executable only produces a message, and the window stays visible.
            if (!File.Exists(gamePath))
            {
                MessageBox.Show(
                    "Game file not found:\r\n\r\n" + gamePath,
                    LauncherConfig.ServerName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );

                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(gamePath);
            // The game runs with the launcher folder as its working directory, so its relative
            // paths resolve beside the launcher.
            startInfo.WorkingDirectory = launcherFolder;

            Process game = Process.Start(startInfo);

            // Routes Exited through the form's Invoke onto the UI thread, which requires the
            // form's window handle to exist.
            game.SynchronizingObject = this;
            game.EnableRaisingEvents = true;
            game.Exited += Game_Exited;

            // The form is hidden rather than closed, so it and its Exited subscription stay alive
            // while the game runs.
            Hide();
        }

        private void Game_Exited(object sender, EventArgs e)
        {
            // Closing the hidden form also disposes it, and the start-game test waits for exactly
            // that.
            Close();
        }
    }
}
