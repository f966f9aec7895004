namespace UltimateSCM.Core
{
    /// <summary>
    /// The editor the panel draws for an entry. Sent over the wire as its number, so the order is
    /// part of the protocol.
    /// </summary>
    public enum EditorKind
    {
        Text,
        Bool,
        Int,
        Float,
        Enum,
        Flags,
        Choice
    }
}
