/*
 * Starts the desktop app. It first runs any pending update recovery, then shows a startup window,
 * and only when that window allows it runs the main window with the update client and lease the
 * startup window hands over.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ViewerControl.Updates;
namespace ViewerControl.Desktop
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            DesktopTaskbar.InitializeProcess();
            // When recovery returns true, the process exits before any window appears.
            if (DesktopUpdateBootstrap.RecoverPending(AppDomain.CurrentDomain.BaseDirectory)) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (DesktopStartupWindow startup = new DesktopStartupWindow())
            {
                Application.Run(startup);
                // Closing the startup window without approval ends the program.
                if (!startup.OpenApplication) return;
                // The lease and client live for the main window's whole run and are disposed when
                // it returns, including after a startup failure.
                using (IDisposable lease = startup.TakeVerifiedLease())
                using (DesktopUpdateClient updates = startup.TakeClient())
                {
                    RunApplication(updates);
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunApplication(DesktopUpdateClient updates)
        {
            try
            {
                MainWindow window = new MainWindow();
                window.AcceptStartupUpdates(updates);
                Application.Run(window);
            }
            catch (Exception failure)
            {
                // Failures while creating or running the main window are shown in a dialog instead
                // of ending the process with an unhandled exception.
                MessageBox.Show(failure.Message, "Viewer Control could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
