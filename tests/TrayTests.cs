/*
 * Checks the tray's menu helpers and its file logger. MenuBuilder items are checked for text,
 * name, enabled state and click wiring, and labels for bold font. The logger test changes the
 * shared LogVerbostity setting and restores it in a finally block, then reads the log file for
 * GUID-tagged messages so lines written by earlier runs cannot match.
 */
using System;
using System.Drawing;
using System.IO;
using AgentTrayNorrefen.Common;
using AgentTrayNorrefen.Infrastructure;
using AgentTrayNorrefen.Properties;
using Xunit;

namespace Norrefen.Tests
{
    /// <summary>
    /// The tray's menu builder and log. Setting a WinForms font needs a display, so these run under a virtual one.
    /// </summary>
    public class TrayTests
    {
        // the path the tray's Logger writes to (on Linux a file of that name in the current folder)
        private const string LogFile = @"c:\temp\scaylagenttray.log";

        [Fact]
        public void MenuItemHasItsHeaderNameStateAndClickHandler()
        {
            var clicks = 0;
            // The arguments are the item's text, its name, whether it is enabled, null, and the
            // click handler.
            var item = MenuBuilder.CreateMenuItem("Register / Login", "RegisterLogin", true, null, (sender, e) => clicks++);

            item.PerformClick();

            Assert.Equal("Register / Login", item.Text);
            Assert.Equal("RegisterLogin", item.Name);
            Assert.True(item.Enabled);
            Assert.Equal(1, clicks);
            // A null click handler is accepted.
            Assert.False(MenuBuilder.CreateMenuItem("Exit", "Exit", false, null, null).Enabled);
        }

        [Fact]
        public void MenuLabelIsBold()
        {
            var label = MenuBuilder.CreateMenuLabel("Norrefen Manager");

            Assert.Equal("Norrefen Manager", label.Text);
            Assert.True(label.Font.Bold);
        }

        [Fact]
        public void LoggerWritesMessagesUpToTheConfiguredVerbosity()
        {
            var written = "written " + Guid.NewGuid();
            var dropped = "dropped " + Guid.NewGuid();
            // Saved so the finally block can restore the shared setting for later tests even if
            // logging throws.
            var configured = Settings.Default.LogVerbostity;
            try
            {
                // Written at the configured level, which must allow Informational messages for the
                // first assertion to hold.
                Logger.LogMessage("TrayTests", "Written", LogVerbosity.Informational, written);
                // Only Error messages pass once the level is lowered, so the next Informational
                // message is dropped.
                Settings.Default["LogVerbostity"] = LogVerbosity.Error;
                Logger.LogMessage("TrayTests", "Dropped", LogVerbosity.Informational, dropped);
                Logger.LogMessage("TrayTests", "Error", LogVerbosity.Error, "error " + written);
            }
            finally
            {
                Settings.Default["LogVerbostity"] = configured;
            }

            // The log file may keep lines from earlier runs, so the GUID-tagged texts are what
            // make these checks specific to this run.
            var log = File.ReadAllText(LogFile);
            Assert.Contains("Message:     " + written, log);
            Assert.Contains("Message:     error " + written, log);
            Assert.DoesNotContain(dropped, log);
        }
    }
}
