/*
 * Backs a contacts control by loading one observable contact collection per last-name initial, A
 * through Z, plus one bucket for contacts without a last name. Each collection is exposed through
 * a property that XAML can bind to. The constructor builds the control, queries a
 * ContactRepository it creates itself once per bucket, then makes the control its own DataContext
 * so bindings resolve against these properties. The three index strings are pushed straight into
 * named text elements whenever they are set. The list setters only swap the stored reference and
 * raise no change event, while edits inside a collection are still reported through
 * ObservableCollection.
 */
using System.Collections.Generic;
using norrefen.Model;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace norrefen.Views
{
    public partial class ContactsView : UserControl
    {
        private List<Contact> _Alist;
        private List<Contact> _BList;
        private List<Contact> _CList;
        /// <summary>
        /// One collection per initial letter. Each is filled once in the constructor from
        /// FindByLastName with that letter.
        /// </summary>
        private ObservableCollection<Contact> _AProfileList;
        private ObservableCollection<Contact> _BProfileList;
        private ObservableCollection<Contact> _CProfileList;
        private ObservableCollection<Contact> _DProfileList;
        private ObservableCollection<Contact> _EProfileList;
        private ObservableCollection<Contact> _FProfileList;
        private ObservableCollection<Contact> _GProfileList;
        private ObservableCollection<Contact> _HProfileList;
        private ObservableCollection<Contact> _IProfileList;
        private ObservableCollection<Contact> _JProfileList;
        private ObservableCollection<Contact> _KProfileList;
        private ObservableCollection<Contact> _LProfileList;
        private ObservableCollection<Contact> _MProfileList;
        private ObservableCollection<Contact> _NProfileList;
        private ObservableCollection<Contact> _OProfileList;
        private ObservableCollection<Contact> _PProfileList;
        private ObservableCollection<Contact> _QProfileList;
        private ObservableCollection<Contact> _RProfileList;
        private ObservableCollection<Contact> _SProfileList;
        private ObservableCollection<Contact> _TProfileList;
        private ObservableCollection<Contact> _UProfileList;
        private ObservableCollection<Contact> _VProfileList;
        private ObservableCollection<Contact> _WProfileList;
        private ObservableCollection<Contact> _XProfileList;
        private ObservableCollection<Contact> _YProfileList;
        private ObservableCollection<Contact> _ZProfileList;
        /// <summary>
        /// Filled from FindByLastName with a string of two spaces rather than a letter.
        /// </summary>
        private ObservableCollection<Contact> _NoLastNameProfileList;
        /// <summary>
        /// Created by the constructor itself rather than passed in, so every ContactsView queries
        /// its own repository instance.
        /// </summary>
        private ContactRepository _repo;
        /// <summary>
        /// Backing values for the three Index properties. Each is also copied into the matching
        /// named element whenever the property is set.
        /// </summary>
        private string _indexA;
        private string _indexB;
        private string _indexC;

        /// <summary>
        /// Every list property follows this pattern: the getter returns the field, and the setter
        /// replaces it without raising a property change. A binding that has already read the old
        /// collection keeps showing it after a set. Adds and removes on the collection itself are
        /// still seen, because ObservableCollection raises its own change events.
        /// </summary>
        public ObservableCollection<Contact> AProfileList
        {
            get { return this._AProfileList; }
            set { this._AProfileList = value; }
        }
        public ObservableCollection<Contact> BProfileList
        {
            get { return this._BProfileList; }
            set { this._BProfileList = value; }
        }

        public ObservableCollection<Contact> CProfileList
        {
            get { return this._CProfileList; }
            set { this._CProfileList = value; }
        }

        public ObservableCollection<Contact> DProfileList
        {
            get { return this._DProfileList; }
            set { this._DProfileList = value; }
        }

        public ObservableCollection<Contact> EProfileList
        {
            get { return this._EProfileList; }
            set { this._EProfileList = value; }
        }

        public ObservableCollection<Contact> FProfileList
        {
            get { return this._FProfileList; }
            set { this._FProfileList = value; }
        }

        public ObservableCollection<Contact> GProfileList
        {
            get { return this._GProfileList; }
            set { this._GProfileList = value; }
        }

        public ObservableCollection<Contact> HProfileList
        {
            get { return this._HProfileList; }
            set { this._HProfileList = value; }
        }

        public ObservableCollection<Contact> IProfileList
        {
            get { return this._IProfileList; }
            set { this._IProfileList = value; }
        }
        public ObservableCollection<Contact> JProfileList
        {
            get { return this._JProfileList; }
            set { this._JProfileList = value; }
        }

        public ObservableCollection<Contact> KProfileList
        {
            get { return this._KProfileList; }
            set { this._KProfileList = value; }
        }

        public ObservableCollection<Contact> LProfileList
        {
            get { return this._LProfileList; }
            set { this._LProfileList = value; }
        }

        public ObservableCollection<Contact> MProfileList
        {
            get { return this._MProfileList; }
            set { this._MProfileList = value; }
        }

        public ObservableCollection<Contact> NProfileList
        {
            get { return this._NProfileList; }
            set { this._NProfileList = value; }
        }

        public ObservableCollection<Contact> OProfileList
        {
            get { return this._OProfileList; }
            set { this._OProfileList = value; }
        }

        public ObservableCollection<Contact> PProfileList
        {
            get { return this._PProfileList; }
            set { this._PProfileList = value; }
        }

        public ObservableCollection<Contact> QProfileList
        {
            get { return this._QProfileList; }
            set { this._QProfileList = value; }
        }

        public ObservableCollection<Contact> RProfileList
        {
            get { return this._RProfileList; }
            set { this._RProfileList = value; }
        }

        public ObservableCollection<Contact> SProfileList
        {
            get { return this._SProfileList; }
            set { this._SProfileList = value; }
        }
        public ObservableCollection<Contact> TProfileList
        {
            get { return this._TProfileList; }
            set { this._TProfileList = value; }
        }

        public ObservableCollection<Contact> UProfileList
        {
            get { return this._UProfileList; }
            set { this._UProfileList = value; }
        }

        public ObservableCollection<Contact> VProfileList
        {
            get { return this._VProfileList; }
            set { this._VProfileList = value; }
        }

        public ObservableCollection<Contact> WProfileList
        {
            get { return this._WProfileList; }
            set { this._WProfileList = value; }
        }

        public ObservableCollection<Contact> XProfileList
        {
            get { return this._XProfileList; }
            set { this._XProfileList = value; }
        }

        public ObservableCollection<Contact> YProfileList
        {
            get { return this._YProfileList; }
            set { this._YProfileList = value; }
        }
        public ObservableCollection<Contact> ZProfileList
        {
            get { return this._ZProfileList; }
            set { this._ZProfileList = value; }
        }

        /// <summary>
        /// Exposes the bucket loaded with the two-space lookup, alongside the 26 lettered lists.
        /// </summary>
        public ObservableCollection<Contact> NoLastNameProfileList
        {
            get { return this._NoLastNameProfileList; }
            set { this._NoLastNameProfileList = value; }
        }

        /// <summary>
        /// The setter writes to the element named indexA from the XAML, so the value only appears
        /// once InitializeComponent has created that element. Setting it earlier would find the
        /// element field still null.
        /// </summary>
        public string IndexA
        {
            get
            {
                return _indexA;
            }
            set
            {
                _indexA = value;
                indexA.Text = _indexA;
            }
        }
        /// <summary>
        /// Same as IndexA, mirrored into the element named indexB.
        /// </summary>
        public string IndexB
        {
            get
            {
                return _indexB;
            }
            set
            {
                _indexB = value;
                indexB.Text = _indexB;
            }
        }
        
        /// <summary>
        /// Same as IndexA, mirrored into the element named indexC.
        /// </summary>
        public string IndexC
        {
            get
            {
                return _indexC;
            }
            set
            {
                _indexC = value;
                indexC.Text = _indexC;
            }
        }

        /// <summary>
        /// Order matters here: InitializeComponent creates the named elements first, then all 27
        /// collections are loaded, and the DataContext is set last, so bindings evaluate against
        /// lists that are already filled.
        /// </summary>
        public ContactsView()
        {
            // Required to initialize variables
            InitializeComponent();

            // One repository serves all 27 lookups made below, each a separate FindByLastName
            // call.
            _repo = new ContactRepository();
            // Each call wraps the repository's result in a new ObservableCollection, taking a
            // snapshot of the matches at construction time. Contacts added to the repository later
            // do not appear unless a collection is rebuilt or edited.
            _AProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("A"));
            _BProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("B"));
            _CProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("C"));
            _DProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("D"));
            _EProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("E"));
            _FProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("F"));
            _GProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("G"));
            _HProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("H"));
            _IProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("I"));
            _JProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("J"));
            _KProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("K"));
            _LProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("L"));
            _MProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("M"));
            _NProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("N"));
            _OProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("O"));
            _PProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("P"));
            _QProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("Q"));
            _RProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("R"));
            _SProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("S"));
            _TProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("T"));
            _UProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("U"));
            _VProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("V"));
            _WProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("W"));
            _XProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("X"));
            _YProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("Y"));
            _ZProfileList= new ObservableCollection<Contact>(_repo.FindByLastName("Z"));
            // The lookup key is two spaces, not a letter. Whatever FindByLastName returns for it
            // becomes NoLastNameProfileList.
            _NoLastNameProfileList = new ObservableCollection<Contact>(_repo.FindByLastName("  "));
            // Pointing DataContext at the control itself lets bindings in the XAML name
            // AProfileList and the others directly, without a separate view model.
            this.DataContext = this;
        }
    }
}
