/*
 * Runs the launcher only if it can newly create one of two named slot mutexes, so at most two
 * instances run at a time. When both are taken, it shows a message and exits. The slot mutex and
 * the launcher mutex stay open for the whole message loop and are closed in the finally block.
 */
using System;
using System.Windows.Forms;
using System.Threading;
namespace EvnoNo.Launcher
{
    internal static class Program
    {
        internal static Mutex LauncherMutex;
        private static Mutex ClientSlotMutex;

        [STAThread]
        private static void Main()
        {
            bool createdNew;

            LauncherMutex = new Mutex(
                false,
                LauncherConfig.LauncherMutexName,
                out createdNew
            );

            bool slot1Created;
            Mutex slot1Mutex = new Mutex(
                false,
                LauncherConfig.LauncherMutexName + "_Client1",
                out slot1Created
            );

            // slot1Created is false when another process already has the _Client1 mutex open; this
            // handle is then closed so that this process holds nothing on a taken slot.
            if (slot1Created)
            {
                ClientSlotMutex = slot1Mutex;
            }
            else
            {
                slot1Mutex.Close();

                bool slot2Created;
                Mutex slot2Mutex = new Mutex(
                    false,
                    LauncherConfig.LauncherMutexName + "_Client2",
                    out slot2Created
                );

                if (slot2Created)
                {
                    ClientSlotMutex = slot2Mutex;
                }
                else
                {
                    slot2Mutex.Close();

                    // Both slots are in use. The launcher mutex is closed here because this return
                    // happens before the try, so the finally block never runs on this path.
                    MessageBox.Show(
                        "Maximum 2 Eternal MU clients are allowed.",
                        LauncherConfig.ServerName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );

                    LauncherMutex.Close();
                    LauncherMutex = null;
                    return;
                }
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally
            {
                // Closing the slot handle after the form exits lets the named mutex disappear once
                // no process holds it, so a later launch can take that slot again.
                if (ClientSlotMutex != null)
                {
                    ClientSlotMutex.Close();
                    ClientSlotMutex = null;
                }

                if (LauncherMutex != null)
                {
                    LauncherMutex.Close();
                    LauncherMutex = null;
                }
            }
        }
    }
}
