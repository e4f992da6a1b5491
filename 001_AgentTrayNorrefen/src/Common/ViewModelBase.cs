using System.ComponentModel;

namespace AgentTrayNorrefen.Common
{
    /// <summary>
    /// Base class of the view models: a display name and property change notification
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets/Sets the name shown by the view
        /// </summary>
        public string DisplayName { get; protected set; }

        /// <summary>
        /// Raises PropertyChanged for the given property
        /// </summary>
        /// <param name="propertyName">The name of the property that changed</param>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
