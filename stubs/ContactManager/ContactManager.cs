// Stand-in for the Norrefen Contact Manager, the separate program the Norrefen mail client starts
// by name ("ContactManager.exe", from its own folder) for New Contact and for the profile's address.
// It asks on the console for a contact's friendly name, last name, e-mail and second e-mail and
// saves each through norrefen.Model's ContactRepository (AppData\Contacts.state under the client
// folder), where the client reads its contacts. An empty friendly name ends it.
// Usage: ContactManager (no arguments; put it, with norrefen.Model.dll, beside Norrefen.exe)
using System;
using norrefen.Model;

namespace ContactManager
{
    public class ContactManager
    {
        public static void Main(string[] args)
        {
            while (true)
            {
                string name = Ask("Friendly name (empty to finish): ");
                if (string.IsNullOrEmpty(name))
                {
                    break;
                }
                var contact = new Contact
                {
                    FriendlyName = name,
                    LastName = Ask("Last name: "),
                    PrimaryEmail = Ask("E-mail: "),
                    SecondaryEmail = Ask("Second e-mail: ")
                };
                // A new repository each time reads the file again, so changes made meanwhile are kept.
                new ContactRepository().Save(contact);
                Console.WriteLine("Saved " + name + ".");
            }
        }

        private static string Ask(string prompt)
        {
            Console.Write(prompt);
            return Console.ReadLine();
        }
    }
}
