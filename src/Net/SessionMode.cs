namespace UltimateSCM.Net
{
    /// <summary>
    /// Where this game stands: no world or a single-player one, hosting (a dedicated server too), or
    /// a client waiting for the server's snapshot, synced with it, or on a server without the plug-in.
    /// </summary>
    public enum SessionMode
    {
        Offline,
        Host,
        ClientWaiting,
        ClientSynced,
        ClientNoMod
    }
}
