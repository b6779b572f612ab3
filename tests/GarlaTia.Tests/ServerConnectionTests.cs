/*
 * Tests ServerConnection against either a real WirelessServer on its default port or a TcpListener
 * that the test runs on that port itself. Connections made through NewConnection are recorded so
 * that Dispose can disconnect them, then stop the server and listener and free the fixed port for
 * the next test. Messages are polled through GetNextMessage. Notifier callbacks are counted with
 * Interlocked because they run on other threads. The tests cover registration, refusal, framing of
 * split and joined data, sending, access point queries, requeueing and a reset socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValvaLix;
using Xunit;

namespace GarlaTia.Tests
{
    public class ServerConnectionTests : IDisposable
    {
        /// <summary>
        /// Every connection is recorded here so that Dispose ends it even when an assert fails
        /// partway through.
        /// </summary>
        private readonly List<ServerConnection> connections = new List<ServerConnection>();
        private WirelessServer.WirelessServer server;
        private TcpListener listener;

        /// <summary>
        /// Connections close first, then the server and listener. The null checks are needed
        /// because each test starts at most one of the two.
        /// </summary>
        public void Dispose()
        {
            connections.ForEach(c => c.Disconnect());
            server?.Stop();
            listener?.Stop();
        }

        private void StartServer()
        {
            server = new WirelessServer.WirelessServer(WirelessServer.WirelessServer.kDefaultPort);
            server.Start();
        }

        private ServerConnection NewConnection()
        {
            ServerConnection connection = new ServerConnection();
            connections.Add(connection);
            return connection;
        }

        /// <summary>
        /// Builds a device-style request with a Device-Address header and a Content-Length counted
        /// in bytes.
        /// </summary>
        private static string Request(string resource, string body)
        {
            return "POST " + resource + " HTTP/1.1\r\nDevice-Address: 00:11:22:33:44:66\r\nContent-Length: "
                + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
        }

        /// <summary>
        /// Polls until count messages arrive or WaitFor gives up after five seconds. A timeout then
        /// shows up as a short list that the caller's count assert catches, rather than as an
        /// exception.
        /// </summary>
        private static List<HTTPMessage> Receive(ServerConnection connection, int count)
        {
            List<HTTPMessage> messages = new List<HTTPMessage>();
            TestFolders.WaitFor(() =>
            {
                HTTPMessage message = connection.GetNextMessage();
                if (message != null)
                    messages.Add(message);
                return messages.Count >= count;
            });
            return messages;
        }

        /// <summary>
        /// Plays the server on port 50000 itself, for tests that need to choose how bytes reach
        /// the connection: accepts it, answers its registration with 200 and returns the socket.
        /// </summary>
        private Socket ConnectToOwnListener(ServerConnection connection)
        {
            // ReuseAddress lets the listener bind the port again soon after an earlier test
            // released it.
            listener = new TcpListener(IPAddress.Loopback, WirelessServer.WirelessServer.kDefaultPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task<Socket> accepted = Task.Run(() =>
            {
                Socket socket = listener.AcceptSocket();
                StringBuilder received = new StringBuilder();
                byte[] buffer = new byte[4096];
                // Reads until the registration body's closing tag arrives, or until Receive
                // returns 0 because the peer closed.
                while (!received.ToString().Contains("</data>"))
                {
                    int count = socket.Receive(buffer);
                    if (count == 0)
                        break;
                    received.Append(Encoding.UTF8.GetString(buffer, 0, count));
                }
                string body = "<data><status code=\"200\"/></data>";
                // body.Length can serve as Content-Length only because this body is ASCII, so its
                // characters and bytes are equal.
                socket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body));
                return socket;
            });
            // Connect runs on the test thread while the task answers it, and it returns true only
            // after the 200 reply.
            Assert.True(connection.Connect("garlatia", "NEO Share", "70"), connection.LastError);
            // The five-second limit makes a stuck accept fail the test instead of hanging.
            Assert.True(accepted.Wait(5000));
            return accepted.Result;
        }

        [Fact]
        public void ConnectRegistersHandlerAndDisconnectEnds()
        {
            StartServer();
            ServerConnection connection = NewConnection();

            Assert.True(connection.Connect("garlatia", "NEO Share", "70"), connection.LastError);
            // After registration succeeds, the state is Servicing and LastError is empty.
            Assert.Equal(ServerConnection.ConnectedStates.Servicing, connection.ConnectedState);
            Assert.True(connection.Connected());
            Assert.Equal("", connection.LastError);

            connection.Disconnect();

            Assert.Equal(ServerConnection.ConnectedStates.Disconnected, connection.ConnectedState);
            Assert.False(connection.Connected());
        }

        [Fact]
        public void RefusedRegistrationNamesHolderAndCloses()
        {
            StartServer();
            ServerConnection holder = NewConnection();
            Assert.True(holder.Connect("garlatia", "NEO Share", "70"), holder.LastError);
            ServerConnection second = NewConnection();

            // While the first connection holds the registration, a second one is refused; its
            // LastError is expected to contain the holder's name.
            Assert.False(second.Connect("other", "Other Program", "70"));

            Assert.Contains("NEO Share", second.LastError);
            Assert.False(second.Connected());
            Assert.Equal(ServerConnection.ConnectedStates.Disconnected, second.ConnectedState);
            Assert.True(holder.Connected());
        }

        [Fact]
        public void DeviceRequestsReachHandlerInOrder()
        {
            StartServer();
            ServerConnection connection = NewConnection();
            Assert.True(connection.Connect("garlatia", "NEO Share", "70"), connection.LastError);
            int dataReady = 0;
            // The callback runs on another thread, hence Interlocked.
            connection.DataReadyNotifier += () => Interlocked.Increment(ref dataReady);

            using (TcpClient device = new TcpClient("127.0.0.1", WirelessServer.WirelessServer.kDefaultPort))
            {
                // Both requests go out in one write, so the connection itself has to split them.
                byte[] both = Encoding.UTF8.GetBytes(Request("/first", "<a/>") + Request("/second", "<b/>"));
                device.GetStream().Write(both, 0, both.Length);

                List<HTTPMessage> messages = Receive(connection, 2);

                Assert.Equal(2, messages.Count);
                Assert.Equal("/first", messages[0].mRequestResource);
                Assert.Equal("/second", messages[1].mRequestResource);
                Assert.Equal("00:11:22:33:44:66", messages[1].GetHeaderValue("Device-Address", ""));
                // The notifier may fire later than the messages are queued, so the test waits for
                // it.
                Assert.True(TestFolders.WaitFor(() => dataReady > 0));
            }
        }

        [Fact]
        public void SplitAndJoinedMessagesAreFramed()
        {
            ServerConnection connection = NewConnection();
            using (Socket socket = ConnectToOwnListener(connection))
            {
                // Cut inside the header, then inside the body; the pauses let each part be read
                // on its own.
                string message = Request("/split", "<data>whole</data>");
                // The first 20 characters end inside the request line. The last 10 characters lie
                // entirely within the 18-character body, so the middle part stops partway through
                // the body.
                socket.Send(Encoding.UTF8.GetBytes(message.Substring(0, 20)));
                Thread.Sleep(150);
                socket.Send(Encoding.UTF8.GetBytes(message.Substring(20, message.Length - 30)));
                Thread.Sleep(150);
                // The body is still incomplete, so no message may appear yet.
                Assert.Null(connection.GetNextMessage());
                socket.Send(Encoding.UTF8.GetBytes(message.Substring(message.Length - 10)));

                List<HTTPMessage> split = Receive(connection, 1);
                Assert.Single(split);
                Assert.Equal("<data>whole</data>", split[0].mBody);

                socket.Send(Encoding.UTF8.GetBytes(Request("/one", "1") + Request("/two", "2")));

                List<HTTPMessage> joined = Receive(connection, 2);
                Assert.Equal(2, joined.Count);
                Assert.Equal("/one", joined[0].mRequestResource);
                Assert.Equal("/two", joined[1].mRequestResource);
                // After the pause, no further message should come from leftover bytes.
                Thread.Sleep(100);
                Assert.Null(connection.GetNextMessage());
            }
        }

        [Fact]
        public void BeginSendDataReportsSentMessage()
        {
            ServerConnection connection = NewConnection();
            using (Socket socket = ConnectToOwnListener(connection))
            {
                // The listener side must receive exactly these bytes.
                Assert.True(connection.BeginSendData("HTTP/1.1 200 OK\r\n\r\n"));

                byte[] buffer = new byte[100];
                // The timeout makes a missing send fail the test instead of hanging.
                socket.ReceiveTimeout = 5000;
                Assert.Equal("HTTP/1.1 200 OK\r\n\r\n", Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer)));
            }
        }

        [Fact]
        public void SocketOnlyConnectionGetsAccessPointsWithoutRegistering()
        {
            StartServer();
            ServerConnection connection = NewConnection();

            Assert.True(connection.ConnectSocketOnly(), connection.LastError);
            // Another client can still register afterwards, which shows that ConnectSocketOnly did
            // not register.
            Assert.True(NewConnection().Connect("garlatia", "NEO Share", "70"));

            // The reply is read immediately below, so this call is expected to have queued it
            // before returning.
            connection.CallGetAccessPoints(true, 3000);
            // A message put back goes behind the reply already queued.
            HTTPMessage putBack = new HTTPMessage();
            // RequeueMessage returns the queue size: the reply plus the message put back make 2.
            Assert.Equal(2, connection.RequeueMessage(putBack));

            HTTPMessage reply = connection.GetNextMessage();
            Assert.NotNull(reply);
            Assert.Equal("200", reply.mResponseStatusCode);
            Assert.Contains("access_point", reply.mBody);
            Assert.Same(putBack, connection.GetNextMessage());
        }

        [Fact]
        public void ResetByServerRaisesDroppedConnection()
        {
            ServerConnection connection = NewConnection();
            int dropped = 0;
            connection.DroppedConnectionNotifier += () => Interlocked.Increment(ref dropped);
            Socket socket = ConnectToOwnListener(connection);

            // A zero linger timeout makes Close send a TCP reset instead of closing in order.
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();

            // The dropped-connection notifier fires on another thread, so the test polls for it.
            Assert.True(TestFolders.WaitFor(() => dropped > 0));
        }
    }
}
