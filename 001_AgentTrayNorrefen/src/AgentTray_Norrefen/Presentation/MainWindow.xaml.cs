using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AgentTrayNorrefen.Domain;
using AgentTrayNorrefen.Common;
using AgentTrayNorrefen.Common.Data.Norrefen;


namespace AgentTrayNorrefen.Infrastructure
{
    public enum RegistrationFormCloseCode
    {
        Login,
        Register,
        AbnormalClose,
        Unset
    }
}
