/*
 * Code-behind of the registration and login window. It copies each PasswordBox's text into the
 * RegistrationFormViewModel held in DataContext on every change, and asks that view model to check
 * the invite codes when the invite code field loses focus.
 */
using System.Windows;
using System.Windows.Controls;
using AgentTrayNorrefen.ViewModels;

namespace AgentTrayNorrefen.Infrastructure
{
    /// <summary>
    /// The new user registration/existing user login form; its DataContext is a RegistrationFormViewModel
    /// </summary>
    public partial class RegistrationForm : Window
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public RegistrationForm()
        {
            InitializeComponent();
        }

        private RegistrationFormViewModel ViewModel
        {
            get
            {
                // The cast throws if DataContext is not a RegistrationFormViewModel, so
                // DataContext must be set before any of the handlers below can run.
                return (RegistrationFormViewModel)DataContext;
            }
        }

        private void LoginPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.LoginPassword = ((PasswordBox)sender).Password;
        }

        private void RegistrationPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.RegistrationPassword = ((PasswordBox)sender).Password;
        }

        private void ConfirmedPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.ConfirmedPassword = ((PasswordBox)sender).Password;
        }

        private void InviteCodeLostFocus(object sender, RoutedEventArgs e)
        {
            ViewModel.ValidateInviteCodes(true);
        }
    }
}
