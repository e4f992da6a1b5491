using System.ComponentModel;

namespace norrefen.Presenters
{
    /// <summary>
    /// Base of the presenters: the view it drives and, for views shown in a tab, the binding path of the tab header.
    /// </summary>
    public class PresenterBase<T> : INotifyPropertyChanged
    {
        private readonly T _view;
        private readonly string _tabHeaderPath;

        public PresenterBase(T view)
            : this(view, null)
        {
        }

        /// <summary>
        /// The one-argument constructor passes null, so those views have no tab header path.
        /// </summary>
        public PresenterBase(T view, string tabHeaderPath)
        {
            _view = view;
            _tabHeaderPath = tabHeaderPath;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T View
        {
            get { return _view; }
        }

        public string TabHeaderPath
        {
            get { return _tabHeaderPath; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot make the call hit null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A presenter of a list view.
    /// </summary>
    public class ListPresenter<T> : PresenterBase<T>
    {
        /// <summary>
        /// This adds nothing to PresenterBase.
        /// </summary>
        public ListPresenter(T view)
            : base(view)
        {
        }
    }
}
