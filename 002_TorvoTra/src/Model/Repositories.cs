/*
 * Keeps lists of messages, contacts, profiles and the setting in XML files. XmlRepository loads
 * its list once in the constructor and hands out copies or filtered lists under a lock on that
 * list. It rewrites the whole file after each change, through a temporary file. Subclasses set the
 * file name and decide through Same which held item a saved one replaces: by reference by default,
 * by Id or primary email for profiles, and any held item for the setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace norrefen.Model
{
    /// <summary>
    /// A list of items kept in an XML .state file. Every change is written at once,
    /// so that the tray and the client see each other's changes on their next load.
    /// </summary>
    public class XmlRepository<T> where T : class
    {
        private readonly string _path;
        /// <summary>
        /// The list is both the data and the lock object, and subclasses lock on it too.
        /// </summary>
        protected readonly List<T> _items;

        public XmlRepository(string path)
        {
            _path = path;
            _items = new List<T>();
            try
            {
                if (File.Exists(_path))
                {
                    using (FileStream fs = File.OpenRead(_path))
                    {
                        // If deserializing fails, the list stays the empty one created above.
                        _items = (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(fs);
                    }
                }
            }
            catch (Exception exc)
            {
                dbg.Show(exc.ToString(), "Failed to load " + _path);
                // kept aside, as the next Save writes over the file
                if (exc is InvalidOperationException)
                    File.Copy(_path, _path + ".unreadable", true);
            }
        }

        public List<T> FindAll()
        {
            lock (_items)
            {
                // Returns a copy, so callers can loop over it while other threads change the list;
                // the items themselves are shared.
                return new List<T>(_items);
            }
        }

        // Upsert: an item already held (or matched by Same) is replaced, else added.
        public void Save(T item)
        {
            lock (_items)
            {
                // Same picks the held item to replace; when several match, only the first is
                // replaced.
                int i = _items.FindIndex(x => Same(x, item));
                if (i >= 0)
                    _items[i] = item;
                else
                    _items.Add(item);
                Save();
            }
        }

        // Writes the whole list, e.g. after its items changed in place.
        public void Save()
        {
            lock (_items)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                // Writing to a .tmp file first means a failed serialization leaves the old state
                // file intact.
                string tmp = _path + ".tmp";
                using (FileStream fs = File.Create(tmp))
                {
                    new XmlSerializer(typeof(List<T>)).Serialize(fs, _items);
                }
                File.Copy(tmp, _path, true);
                File.Delete(tmp);
            }
        }

        public void Delete(T item)
        {
            lock (_items)
            {
                // List.Remove matches by the item's Equals, and nothing is written when no item
                // was removed.
                if (_items.Remove(item))
                    Save();
            }
        }

        protected virtual bool Same(T held, T item)
        {
            return ReferenceEquals(held, item);
        }

        protected List<T> Find(Func<T, bool> match)
        {
            lock (_items)
            {
                return _items.Where(match).ToList();
            }
        }

        protected static bool Has(string text, string part)
        {
            // Null text never matches; the test is a case-insensitive substring search.
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected static string DefaultFile(string name)
        {
            // Every default state file sits in ClientPath()\AppData.
            return Path.Combine(NorrefenGlobals.ClientPath(), "AppData", name);
        }
    }

    public class MessageRepository : XmlRepository<MessageMeta>
    {
        public MessageRepository(string path) : base(path)
        {
        }

        public List<MessageMeta> FindByLookup(string text)
        {
            // Matches messages whose From, To, CC, Subject or Body contains the text.
            return Find(m => Has(m.From, text) || Has(m.To, text) || Has(m.CC, text) || Has(m.Subject, text) || Has(m.Body, text));
        }
    }

    public class InboxMessageRepository : MessageRepository
    {
        public InboxMessageRepository() : this(DefaultFile("InboxMessages.state")) { }
        public InboxMessageRepository(string path) : base(path) { }
    }

    public class OutboxMessageRepository : MessageRepository
    {
        public OutboxMessageRepository() : this(DefaultFile("OutboxMessages.state")) { }
        public OutboxMessageRepository(string path) : base(path) { }
    }

    public class SentMessageRepository : MessageRepository
    {
        public SentMessageRepository() : this(DefaultFile("SentMessages.state")) { }
        public SentMessageRepository(string path) : base(path) { }
    }

    public class ContactRepository : XmlRepository<Contact>
    {
        public ContactRepository() : base(DefaultFile("Contacts.state")) { }

        // A letter finds the contacts whose last name starts with it; "  " those without a last name.
        public List<Contact> FindByLastName(string letter)
        {
            // Null, empty or whitespace input finds the contacts without a last name.
            if (string.IsNullOrWhiteSpace(letter))
                return Find(c => string.IsNullOrWhiteSpace(c.LastName));
            // Both sides are trimmed and compared case-insensitively, so Sm finds Smith.
            return Find(c => c.LastName != null && c.LastName.Trim().StartsWith(letter.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ProfileRepository : XmlRepository<Profile>
    {
        public ProfileRepository() : base(DefaultFile("Profiles.state")) { }

        public List<Profile> FindByPrimaryEmailLookup(string text)
        {
            return Find(p => Has(p.PrimaryEmail, text));
        }

        public List<Profile> FindBySecondaryEmailLookup(string text)
        {
            return Find(p => Has(p.SecondaryEmail, text));
        }

        // The profile saved last is the user's own and comes first.
        public new void Save(Profile profile)
        {
            lock (_items)
            {
                // This Save hides the base Save(T), so it runs only through a ProfileRepository
                // reference. A new profile gets a GUID Id first, so Same never compares two null
                // Ids.
                if (string.IsNullOrEmpty(profile.Id))
                    profile.Id = Guid.NewGuid().ToString();
                // Every held profile matching by reference, Id or primary email is removed, and
                // the saved one is put first.
                _items.RemoveAll(p => Same(p, profile));
                _items.Insert(0, profile);
                Save();
            }
        }

        protected override bool Same(Profile held, Profile item)
        {
            // Primary emails are compared case-insensitively, and only when the new profile has
            // one.
            return ReferenceEquals(held, item) || held.Id == item.Id ||
                (!string.IsNullOrEmpty(item.PrimaryEmail) && string.Equals(held.PrimaryEmail, item.PrimaryEmail, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Holds the one Setting of this machine.
    /// </summary>
    public class SettingRepository : XmlRepository<Setting>
    {
        public SettingRepository() : base(DefaultFile("Settings.state")) { }

        public void Update(Setting setting)
        {
            // Update and Add both upsert. Because Same is always true, the first held Setting is
            // replaced, or the setting is added to an empty list, so a list that starts empty
            // never holds more than one.
            Save(setting);
        }

        public void Add(Setting setting)
        {
            Save(setting);
        }

        protected override bool Same(Setting held, Setting item)
        {
            return true;
        }
    }
}
