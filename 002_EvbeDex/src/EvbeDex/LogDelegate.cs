namespace EvbeDex
{
    /// <summary>
    /// Receives one line of log text
    /// </summary>
    public delegate void LogDelegate(string text);
}
