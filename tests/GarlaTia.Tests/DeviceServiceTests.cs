/*
 * Runs ServiceHandler end to end over loopback TCP. Each test starts a WirelessServer on the
 * default port and connects a ServiceHandler to it as the service's handler. It then opens Device
 * clients whose requests the server relays to that handler, and whose replies it relays back by
 * Device-Address. The handler answers through the FileTransfer class below, which pages a
 * FileItemList of shortcuts to ten text files and saves sent files into a fresh folder. xUnit
 * builds a new instance for each test, so the constructor and Dispose bracket every test: the
 * server must be listening before Connect, and Dispose disconnects the handler before stopping the
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using ValvaLix;
using Xunit;

namespace GarlaTia.Tests
{
    /// <summary>
    /// Devices talk to ServiceHandler through the stand-in wireless server, as they would through
    /// the real one.
    /// </summary>
    public class DeviceServiceTests : IDisposable
    {
        /// <summary>
        /// Serves the sessions the way UxHandler does, through the same non-window code; UxHandler
        /// itself holds WPF windows and cannot load under Mono.
        /// </summary>
        private class FileTransfer : IFileTransfer
        {
            /// <summary>
            /// The list the devices page through; tests may change its items before sending any
            /// request.
            /// </summary>
            public FileItemList PickupFiles;
            public string ReceivedFolder;
            /// <summary>
            /// Read on every call, so a test sets it before its requests and it becomes the text of
            /// the list's first entry.
            /// </summary>
            public string PickupZoneText = string.Empty;
            /// <summary>
            /// Read on every save, so a test can switch it between requests, as
            /// SentFilesAreSavedUnderFreeNames does midway.
            /// </summary>
            public bool RequireFilename = true;
            /// <summary>
            /// Devices that opened the pickup zone; PickupZoneOpensAreCountedOncePerDevice expects
            /// one device opening it twice to count once.
            /// </summary>
            public UniqueStringList PickupZoneOpeners = new UniqueStringList();

            public NEOFileList GetNEOFileList()
            {
                return PickupFiles.GetNEOFileList(PickupZoneText);
            }

            public string GetNEOFileText(string deviceAddress, string fileId)
            {
                // The pickup zone has its own id and no file behind it, so it is answered from
                // PickupZoneText and the asking device is recorded; any other id is read from the
                // list.
                if (fileId == FileItemList.kPickupZoneFileId)
                {
                    PickupZoneOpeners.Add(deviceAddress);
                    return PickupZoneText;
                }
                return PickupFiles.ReadFileText(fileId);
            }

            public void SaveNEOFile(string filename, string text)
            {
                // RequireFilename is passed through on each call; with it on, the test expects an
                // empty name to be answered 400 with FileUtils.kFilenameRequiredMessage.
                FileUtils.SaveReceivedFile(ReceivedFolder, filename, text, RequireFilename, false);
            }
        }

        private class Device : IDisposable
        {
            /// <summary>
            /// Connects as soon as it is built, so a Device can only be made after the test
            /// constructor has started the server on this same port.
            /// </summary>
            private TcpClient client = new TcpClient("127.0.0.1", WirelessServer.WirelessServer.kDefaultPort);
            private string address;

            public Device(string address)
            {
                this.address = address;
            }

            public void Send(string command, string headers, string body)
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                // Each header in headers must end in \r\n, because Content-Length follows it
                // directly. The length counts UTF-8 bytes, as the server's TakeMessage does when
                // it cuts the body, and Device-Address is what the server records to route the
                // handler's reply back to this client.
                byte[] head = Encoding.UTF8.GetBytes("POST " + command + " HTTP/1.1\r\nRequest-ID: 7\r\nDevice-Address: "
                    + address + "\r\n" + headers + "Content-Length: " + bodyBytes.Length + "\r\n\r\n");
                client.GetStream().Write(head, 0, head.Length);
                client.GetStream().Write(bodyBytes, 0, bodyBytes.Length);
            }

            /// <summary>
            /// The next reply, framed by the program's own HTTPMessage; null when none comes in
            /// time.
            /// </summary>
            public HTTPMessage Receive(int timeout)
            {
                // The whole buffer is decoded again on each pass; on the first pass nothing has
                // arrived yet, so control falls straight through to a read.
                List<byte> received = new List<byte>();
                byte[] buffer = new byte[4096];
                client.ReceiveTimeout = timeout;
                while (true)
                {
                    string text = Encoding.UTF8.GetString(received.ToArray());
                    if (text.Contains("\r\n\r\n"))
                    {
                        HTTPMessage message = new HTTPMessage();
                        // A reply is returned only once HTTPMessage has consumed all the received
                        // text as a valid message, so a reply whose body is still arriving is not
                        // handed back early.
                        if (message.ConsumeMessage(text).Length == 0 && message.ValidMessage)
                            return message;
                    }
                    int count;
                    try
                    {
                        // With ReceiveTimeout set, a read that gets no data in time throws
                        // IOException, which ends the wait with null;
                        // RequestsThatCannotBeServedGetNoReply uses this to show that no further
                        // reply came.
                        count = client.GetStream().Read(buffer, 0, buffer.Length);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    for (int i = 0; i < count; i++)
                        received.Add(buffer[i]);
                }
            }

            public HTTPMessage Request(string command, string headers, string body = "")
            {
                Send(command, headers, body);
                // Five seconds covers the trip through the server to the handler and back; a late
                // reply comes back as null, so the test fails instead of waiting forever.
                return Receive(5000);
            }

            public void Dispose()
            {
                client.Close();
            }
        }

        /// <summary>
        /// Every test builds its own server on the same fixed port; the server's ReuseAddress
        /// option lets each one bind while the previous test's sockets still linger.
        /// </summary>
        private WirelessServer.WirelessServer server = new WirelessServer.WirelessServer(WirelessServer.WirelessServer.kDefaultPort);
        private ServiceHandler serviceHandler = new ServiceHandler();
        private FileTransfer transfer = new FileTransfer();
        /// <summary>
        /// Holds the real text files, while the pickup folder holds only shortcuts to them, so
        /// deleting a file here leaves a shortcut whose target is gone.
        /// </summary>
        private string sourceFolder = TestFolders.NewFolder();

        public DeviceServiceTests()
        {
            string pickupFolder = TestFolders.NewFolder();
            transfer.ReceivedFolder = TestFolders.NewFolder();
            // Ten files, made out of order, so the list shows the sorting and runs to a second
            // page.
            List<string> paths = new List<string>();
            foreach (string name in new string[] { "j", "b", "c", "d", "e", "f", "g", "h", "i", "a" })
            {
                string path = Path.Combine(sourceFolder, name + ".txt");
                File.WriteAllText(path, "text of " + name);
                paths.Add(path);
            }
            // The shortcuts go into the pickup folder, and FileItemList then scans that folder, so
            // the list is built from the shortcuts rather than from the files.
            FileUtils.CreateShortcutsInFolder(pickupFolder, paths.ToArray());
            transfer.PickupFiles = new FileItemList(pickupFolder);

            // Connect needs the server already listening, and fileTransferInterface is set first
            // so the handler has something to answer requests with.
            server.Start();
            serviceHandler.fileTransferInterface = transfer;
            serviceHandler.Connect();
        }

        public void Dispose()
        {
            // The handler leaves while the server still runs; Stop then closes every connection
            // that remains.
            serviceHandler.Disconnect();
            server.Stop();
        }

        private static List<XmlElement> Files(HTTPMessage reply)
        {
            XmlDocument doc = new XmlDocument();
            // Every reply body the tests read is XML; file elements are collected in document
            // order, which is the order the list is given in.
            doc.LoadXml(reply.mBody);
            List<XmlElement> files = new List<XmlElement>();
            foreach (XmlElement file in doc.GetElementsByTagName("file"))
                files.Add(file);
            return files;
        }

        [Fact]
        public void ASecondProgramIsRefusedWithTheHoldersName()
        {
            // The handler from the constructor already holds the service, so the server's Register
            // answers a second program with 409 and the holder's application name, which the test
            // expects to see in the exception.
            Assert.True(serviceHandler.IsServerConnected());

            Exception refused = Assert.ThrowsAny<Exception>(() => new ServiceHandler().Connect());
            Assert.Contains("NEO Share", refused.Message);
        }

        [Fact]
        public void ADeviceListsPagesAndOpensPickupFiles()
        {
            transfer.PickupZoneText = "zone text";
            // Neither an unavailable file nor one whose target has gone is listed.
            transfer.PickupFiles.GetFileItemByName("h.txt", false).IsAvailable = false;
            File.Delete(Path.Combine(sourceFolder, "j.txt"));

            using (Device device = new Device("00:11:22:33:44:55"))
            {
                List<XmlElement> page = Files(device.Request("/GetFileList", ""));
                // That leaves eight files: a to g and i. A page holds the pickup zone, seven files
                // sorted by name although they were made out of order, and a next entry, so i.txt
                // falls to the second page.
                Assert.Equal(new string[] { "Pickup Zone", "a.txt", "b.txt", "c.txt", "d.txt", "e.txt", "f.txt", "g.txt", "next >>>" },
                    page.ConvertAll(file => file.GetAttribute("name")).ToArray());
                // Keys count from the pickup zone at 1, so a.txt is 2; the same numbering makes
                // Position: 3 below fetch b.txt.
                Assert.Equal("2", page[1].GetAttribute("key"));
                Assert.Equal("~~~8", page[8].GetAttribute("id"));

                // The last page is short, so only "previous" follows its entries.
                HTTPMessage reply = device.Request("/GetFile", "File-ID: ~~~8\r\n");
                Assert.Equal("200", reply.mResponseStatusCode);
                Assert.Equal(new string[] { "i.txt", "previous <<<" }, Files(reply).ConvertAll(file => file.GetAttribute("name")).ToArray());

                // The file's content arrives as the text of the first file element. Position 12
                // lies past the end of the list and, like an unknown File-ID, is expected to get
                // 404.
                Assert.Equal("text of b", Files(device.Request("/GetFile", "Position: 3\r\n"))[0].InnerText);
                Assert.Equal("text of g", Files(device.Request("/GetFile", "File-ID: " + page[7].GetAttribute("id") + "\r\n"))[0].InnerText);
                Assert.Equal("404", device.Request("/GetFile", "Position: 12\r\n").mResponseStatusCode);
                Assert.Equal("404", device.Request("/GetFile", "File-ID: nothing\r\n").mResponseStatusCode);
            }
        }

        [Fact]
        public void PickupZoneOpensAreCountedOncePerDevice()
        {
            // The < and & must be escaped in the XML reply, and InnerText gives them back
            // unescaped, so this comparison checks the round trip.
            transfer.PickupZoneText = "Read < this & that";

            using (Device first = new Device("AA"))
            using (Device second = new Device("BB"))
            {
                Assert.Equal("Read < this & that", Files(first.Request("/GetFile", "Position: 1\r\n"))[0].InnerText);
                // The same device opens the zone again by its id, and a second device opens it by
                // position; repeats are not counted again, so the total is two.
                first.Request("/GetFile", "File-ID: " + FileItemList.kPickupZoneFileId + "\r\n");
                second.Request("/GetFile", "Position: 1\r\n");
            }
            // Each Request waited for its reply, so every open was recorded before the count is
            // read.
            Assert.Equal(2, transfer.PickupZoneOpeners.Count());
        }

        [Fact]
        public void SentFilesAreSavedUnderFreeNames()
        {
            using (Device device = new Device("CC"))
            {
                // A repeated name gets the next free name, essay 2.txt. Each of the characters / :
                // ? is expected to become _ before .txt is added.
                Assert.Equal("200", device.Request("/SendFile", "Filename: essay\r\n", "first draft").mResponseStatusCode);
                device.Request("/SendFile", "Filename: essay\r\n", "second draft");
                device.Request("/SendFile", "Filename: a/b:c?\r\n", "odd name");

                // An empty Filename with RequireFilename on is refused and nothing is written, as
                // the final count of five files confirms.
                HTTPMessage refused = device.Request("/SendFile", "Filename: \r\n", "no name");
                Assert.Equal("400", refused.mResponseStatusCode);
                Assert.Contains(FileUtils.kFilenameRequiredMessage, refused.mBody);

                transfer.RequireFilename = false;
                // With the rule off, a missing Filename header and an empty one both get anonymous
                // names, numbered File 1 and then File 2 in the order they arrive.
                device.Request("/SendFile", "", "anonymous one");
                device.Request("/SendFile", "Filename: \r\n", "anonymous two");
            }

            Func<string, string> text = name => File.ReadAllText(Path.Combine(transfer.ReceivedFolder, name));
            Assert.Equal("first draft", text("essay.txt"));
            Assert.Equal("second draft", text("essay 2.txt"));
            Assert.Equal("odd name", text("a_b_c_.txt"));
            Assert.Equal("anonymous one", text("File 1.txt"));
            Assert.Equal("anonymous two", text("File 2.txt"));
            Assert.Equal(5, Directory.GetFiles(transfer.ReceivedFolder).Length);
        }

        [Fact]
        public void RequestsThatCannotBeServedGetNoReply()
        {
            using (Device device = new Device("DD"))
            {
                // Send does not wait for an answer; neither request names a file, and the test
                // expects no reply to either.
                device.Send("/DeleteFile", "", "");
                device.Send("/GetFile", "", "");
                // The first reply to come is the one for the list, so neither request above got one.
                HTTPMessage reply = device.Request("/GetFileList", "");
                // All ten files exist in this test, so the first page is the zone, seven files and
                // next: nine entries.
                Assert.Equal("200", reply.mResponseStatusCode);
                Assert.Equal(9, Files(reply).Count);
                // Half a second with nothing more arriving after the list shows that no late reply
                // came for the first two requests.
                Assert.Null(device.Receive(500));
            }
        }
    }
}
