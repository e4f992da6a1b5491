using System.Reflection;

namespace norrefen.ViewModels
{
    /// <summary>
    /// What the About box shows.
    /// </summary>
    public class AboutNorrefenViewModel
    {
        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }
}
