/*
 * Provides a Refresh extension that flushes a WPF element's pending rendering, plus a splash
 * window whose progress bar runs from 0 to 100. Refresh calls Dispatcher.Invoke synchronously with
 * an empty delegate at Render priority, returning only after queued work of that priority or
 * higher has run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace norrefen.Views
{
    public static class ExtensionMethods
    {
        //Extension method for UI refresh of WPF elements.
        private static Action EmptyDelegate = delegate() { };

        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }

    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SSplashScreen : Window
    {
        private delegate void ProgressDelegate(int progress);
        private ProgressDelegate del;

        public SSplashScreen()
        {
            this.InitializeComponent();

            progressBar1.Maximum = 100;

            del = new ProgressDelegate(UpdateProgressInternal);
            // The window shows itself on construction, so callers need not call Show.
            Show();
        }

        private void UpdateProgressInternal(int progress)
        {
            if (this == null)
            {
                return;
            }
            progressBar1.Value = progress;
        }

        public void UpdateProgress(int progress)
        {
            // Sets the bar directly, so it must be called on the window's thread; Refresh then
            // repaints even while that thread stays busy.
            progressBar1.Value = progress;
            this.InvalidateVisual();
            this.Refresh();
            
        }

    }
}
