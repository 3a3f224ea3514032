/*
 * Starts a WPF application that limits HTTPS to TLS 1.2 or 1.3, shows a setup window given the
 * command-line arguments, and returns its exit code.
 */
using System;
using System.Net;
using System.Windows;

namespace WebfaringSetup
{
    class App
    {
        [STAThread]
        static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            var app = new Application();
            // Closing the setup window ends Run, so its result becomes the process exit code.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var win = new SetupWindow(args);
            app.MainWindow = win;
            win.Show();
            return app.Run();
        }
    }
}
