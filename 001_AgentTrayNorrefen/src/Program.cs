using System;
using System.Windows;
using AgentTrayNorrefen.Infrastructure;

namespace AgentTrayNorrefen
{
    /// <summary>
    /// The tray's start
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Creates the hidden tray window and runs until Exit is chosen from the tray menu
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            application.MainWindow = new MainWindow();
            application.Run();
        }
    }
}
