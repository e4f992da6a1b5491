namespace AgentTrayNorrefen.Common
{
    /// <summary>
    /// How much the tray logs: a message is written when its verbosity is at or below the configured one
    /// </summary>
    public enum LogVerbosity
    {
        Error,
        Informational
    }
}
