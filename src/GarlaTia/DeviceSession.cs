using System;
using System.Security;
using System.Text;

namespace GarlaTia
{
    /// <summary>
    /// Serves the requests of one NEO device and returns the reply for each. It remembers the list
    /// it last sent the device, because the device pages through it and opens entries by their id
    /// or position in it.
    /// </summary>
    internal class DeviceSession
    {
        private const int kPageSize = 8;
        private const string kNavigationIdPrefix = "~~~";

        private string deviceAddress;
        private IFileTransfer fileTransfer;
        private NEOFileList fileList;
        private volatile bool busy;

        public DeviceSession(string deviceAddress, IFileTransfer fileTransfer)
        {
            this.deviceAddress = deviceAddress;
            this.fileTransfer = fileTransfer;
        }

        public bool Busy()
        {
            return busy;
        }

        public string HandleRequest(DeviceRequest request)
        {
            busy = true;
            try
            {
                if (request.mCommand == DeviceRequest.kGetFileList)
                {
                    fileList = fileTransfer.GetNEOFileList();
                    return Reply(request, "200 OK", GetPage(0));
                }
                if (request.mCommand == DeviceRequest.kGetFile)
                {
                    return GetFile(request);
                }
                return SendFile(request);
            }
            finally
            {
                busy = false;
            }
        }

        private string GetFile(DeviceRequest request)
        {
            if (fileList == null)
                fileList = fileTransfer.GetNEOFileList();

            string id = request.mFileId;
            string name = string.Empty;
            string text = null;
            try
            {
                if (id.StartsWith(kNavigationIdPrefix))
                {
                    // A "next" or "previous" entry: its id holds the index the page starts at.
                    return Reply(request, "200 OK", GetPage(int.Parse(id.Substring(kNavigationIdPrefix.Length))));
                }
                if (id.Length > 0)
                {
                    name = fileList.GetFilenameByFileId(id);
                }
                else
                {
                    name = fileList.GetFilenameByFilePosition(request.mPosition);
                    id = fileList.GetNEOFileDesc(int.Parse(request.mPosition) - 1).Id;
                }
                if (name.Length > 0)
                    text = fileTransfer.GetNEOFileText(deviceAddress, id);
            }
            catch (Exception e)
            {
                // A bad position or page start is the device's mistake: it is answered 404 below.
                ClientLogging.Instance.LogException(e);
            }

            if (text == null)
                return Reply(request, "404 Not Found", "<status code=\"404\" message=\"No such file\" />\n");

            return Reply(request, "200 OK", "<file id=\"" + SecurityElement.Escape(id)
                + "\" name=\"" + SecurityElement.Escape(name) + "\">"
                + SecurityElement.Escape(text) + "</file>\n");
        }

        private string SendFile(DeviceRequest request)
        {
            try
            {
                fileTransfer.SaveNEOFile(request.mFilename, request.mText);
            }
            catch (Exception e)
            {
                ClientLogging.Instance.LogException(e);
                return Reply(request, "400 Bad Request", "<status code=\"400\" message=\""
                    + SecurityElement.Escape(e.Message) + "\" />\n");
            }
            return Reply(request, "200 OK", "<status code=\"200\" />\n");
        }

        /// <summary>
        /// The entries of the last list sent, from startIndex on, with its next and previous
        /// entries.
        /// </summary>
        private string GetPage(int startIndex)
        {
            StringBuilder body = new StringBuilder();
            foreach (FileDescription desc in fileList.GetNEOFileList(startIndex, kPageSize, true))
            {
                body.Append("<file id=\"" + SecurityElement.Escape(desc.Id)
                    + "\" name=\"" + SecurityElement.Escape(desc.Name)
                    + "\" date=\"" + SecurityElement.Escape(desc.Date)
                    + "\" key=\"" + SecurityElement.Escape(desc.Key) + "\" />\n");
            }
            return body.ToString();
        }

        /// <summary>
        /// Frames a reply the way ServerConnection frames its own messages: Content-Length counts
        /// the body's UTF-8 bytes.
        /// </summary>
        private string Reply(DeviceRequest request, string status, string content)
        {
            string body = "<data>\n" + content + "</data>";
            return "HTTP/1.1 " + status + "\r\n"
                + "Request-ID: " + request.mRequestId + "\r\n"
                + "Device-Address: " + deviceAddress + "\r\n"
                + "Content-Length: " + Encoding.UTF8.GetByteCount(body).ToString() + "\r\n"
                + "\r\n"
                + body;
        }
    }
}
