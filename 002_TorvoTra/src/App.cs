using System;
using System.Windows;

namespace norrefen
{
    /// <summary>
    /// The client's start: the main window Shell3.
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new Shell3());
        }
    }
}
