namespace GarlaTia
{
    /// <summary>
    /// What a favorite points at. Location writes the name into the favorites file, so the names
    /// must not change.
    /// </summary>
    public enum LocationKind
    {
        folder,
        web
    }
}
