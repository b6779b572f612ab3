using ValvaLix;

namespace GarlaTia
{
    /// <summary>
    /// One request of a NEO device, read from the message the wireless server relays. mParseError
    /// is empty for a request that can be served, else it says why not.
    /// </summary>
    internal class DeviceRequest
    {
        public const string kGetFileList = "/GetFileList";
        public const string kGetFile = "/GetFile";
        public const string kSendFile = "/SendFile";

        public string mParseError = string.Empty;
        public string mCommand;
        public string mRequestId;
        public string mDeviceAddress;
        public string mFileId;
        public string mPosition;
        public string mFilename;
        public string mText;

        public DeviceRequest(HTTPMessage message)
        {
            mCommand = message.mRequestResource;
            mRequestId = message.GetHeaderValue("Request-ID", string.Empty);
            mDeviceAddress = message.GetHeaderValue("Device-Address", string.Empty);
            mFileId = message.GetHeaderValue("File-ID", string.Empty);
            mPosition = message.GetHeaderValue("Position", string.Empty);
            mFilename = message.GetHeaderValue("Filename", string.Empty);
            // HTTPMessage leaves the body null when there is none.
            mText = message.mBody ?? string.Empty;

            if (message.mMsgType != HTTPMessage.eMessageType.request)
                mParseError = "Not a request";
            else if (mDeviceAddress.Length == 0)
                mParseError = "No Device-Address";
            else if (mCommand != kGetFileList && mCommand != kGetFile && mCommand != kSendFile)
                mParseError = "Unknown command: " + mCommand;
            else if (mCommand == kGetFile && mFileId.Length == 0 && mPosition.Length == 0)
                mParseError = "GetFile names no File-ID or Position";
        }
    }
}
