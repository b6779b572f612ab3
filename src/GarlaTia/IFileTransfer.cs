namespace GarlaTia
{
    /// <summary>
    /// What a DeviceSession needs from the program to serve a NEO device: the files it may pick
    /// up, their text, and a place for the files it sends.
    /// </summary>
    interface IFileTransfer
    {
        /// <summary>
        /// A fresh list of what devices may pick up now.
        /// </summary>
        NEOFileList GetNEOFileList();

        /// <summary>
        /// The text of a listed entry for the device at deviceAddress; null when it cannot be read.
        /// </summary>
        string GetNEOFileText(string deviceAddress, string fileId);

        /// <summary>
        /// Saves a file a device sent. It throws, with the reason as the message, when the file is
        /// refused or cannot be written.
        /// </summary>
        void SaveNEOFile(string filename, string text);
    }
}
