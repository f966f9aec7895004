namespace UltimateSCM.Core
{
    /// <summary>
    /// What a change to an entry needs before it takes effect, from the least to the most. Sent over
    /// the wire as its number.
    /// </summary>
    public enum ApplyMode
    {
        Unknown,
        Live,
        Relog,
        RestartGame
    }
}
