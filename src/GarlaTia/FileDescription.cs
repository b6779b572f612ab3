namespace GarlaTia
{
    /// <summary>
    /// One entry of the list a NEO device sees. A struct, so that NEOFileList can fill the fresh
    /// slots of a new array field by field.
    /// </summary>
    public struct FileDescription
    {
        public string Id;
        public string Name;
        public string Date;
        public string Key;
    }
}
