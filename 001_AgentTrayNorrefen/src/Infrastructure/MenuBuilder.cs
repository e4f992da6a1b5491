using System.Drawing;
using System.Windows.Forms;


namespace AgentTrayNorrefen.Infrastructure
{

    /// <summary>
    /// Holda a bunch of helper methods for building context menus in Norrefen Tray.
    /// </summary>
    public class MenuBuilder
    {


        /// <summary>
        /// Builds and returns a new ToolStripMenuItem from the given parameters. If handler is provided it is wired as the item's click handler.
        /// </summary>
        /// <param name="menuHeader">Display Text</param>
        /// <param name="name">Control Name</param>
        /// <param name="enabled">Is it enabled</param>
        /// <param name="image">Image for the icon, can be null</param>
        /// <param name="handler">Click Event Handler, can be null</param>
        /// <returns>Newly built ToolStripMenuItem</returns>
        public static ToolStripMenuItem CreateMenuItem(string menuHeader, string name, bool enabled, System.Drawing.Image image, System.EventHandler handler)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(menuHeader);
            // Adding a null delegate is a no-op, so a null handler leaves the item without a click
            // action and needs no check.
            item.Click += handler;
            item.Enabled = enabled;
            item.Name = name;
            // With a null image the item's image stays unset.
            if (image != null)
            {
                item.Image = image;
            }
            return item;
        }

        /// <summary>
        /// Builds and returns a new ToolStripLabel from the given text.
        /// </summary>
        /// <param name="label">Display Text</param>
        /// <returns>Newly built ToolStripLabel</returns>
        public static ToolStripLabel CreateMenuLabel(string label)
        {
            ToolStripLabel item = new ToolStripLabel(label);
            // The bold font is built from the label's current font, so family and size stay the
            // same and only the style changes.
            item.Font = new Font(item.Font, FontStyle.Bold);
            item.ForeColor = Color.DarkBlue;
            return item;
        }

    }
}
