namespace EvbeDex.Spam.Commtouch
{
    /// <summary>
    /// The daemon's public surface: reinitialising (resynchronising) the engine.
    /// </summary>
    public interface ICommtouchDaemon
    {
        CommtouchInitializationResult Reinitialize();
    }
}
