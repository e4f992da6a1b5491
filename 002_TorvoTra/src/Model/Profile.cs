/*
 * Plain data types for a user's profile, its credentials, its window and sort preferences, and
 * address-book contacts. The Profile constructor gives every new instance a non-null
 * UserCredentials and an empty BirthDate but leaves UserPreference null. Contact.Selected is
 * marked XmlIgnore, so XML serialization leaves it out and a loaded contact comes back unselected.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace norrefen.Model
{
    public class Profile
    {
        public Profile()
        {
            UserCredentials = new Credentials();
            BirthDate = "";
        }

        public string Id { get; set; }
        public string PrimaryEmail { get; set; }
        public string SecondaryEmail { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ImagePath { get; set; }
        public string BirthDate { get; set; }
        /// <summary>
        /// The constructor does not set this, so code that reads window sizes or sort state from a
        /// new Profile must first handle null.
        /// </summary>
        public UserPreference UserPreference { get; set; }
        public Credentials UserCredentials { get; set; }
    }

    public class Credentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PasswdMD5 { get; set; }
    }

    /// <summary>
    /// Window and sort state of the main window, kept with the profile.
    /// </summary>
    public class UserPreference
    {
        /// <summary>
        /// A newly created UserPreference has all six sizes and positions at 0.0, which is not a
        /// usable window size until real values are stored.
        /// </summary>
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        public double TopGridHeight { get; set; }
        public double TopGridWidth { get; set; }
        public string InboxlastSortBy { get; set; }
        public string OutboxlastSortBy { get; set; }
        public string SentlastSortBy { get; set; }
        public ListSortDirection InboxlastDirection { get; set; }
        public ListSortDirection OutboxlastDirection { get; set; }
        public ListSortDirection SentlastDirection { get; set; }
    }

    public class Contact
    {
        public string FriendlyName { get; set; }
        public string LastName { get; set; }
        public string PrimaryEmail { get; set; }
        public string SecondaryEmail { get; set; }

        [XmlIgnore]
        public bool Selected { get; set; }
    }
}
