/*
 * Starts the Windows Forms application. It marks the process DPI-aware and sends exceptions on the
 * UI thread to a handler that shows the message and exits. It then runs GameForm until that form
 * closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GridFall.UI;

namespace GridFall
{
    internal static class Program
    {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            try
            {
                // If the native call throws, startup continues without DPI awareness.
                SetProcessDPIAware();
            }
            catch (Exception)
            {
            }
            // This must come before any control is created. It routes UI-thread exceptions to
            // ThreadException instead of the default dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GameForm());
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBox.Show("GridFall ran into a problem and has to close.\n\n" + e.Exception.Message,
                "GridFall", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            // The application exits after the message box is closed rather than carrying on in an
            // unknown state.
            Application.Exit();
        }
    }
}
