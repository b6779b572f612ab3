// Stands in for the wireless classroom server, which is not available here. It listens on
// loopback, lets a program register as the handler of a service, relays device requests to
// that handler and the handler's replies back to the device, and uses the client's framing
// (start line, headers, blank line, body of Content-Length UTF-8 bytes).
// Start it with: mono WirelessServer.exe [port]   (the port defaults to 50000)

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace WirelessServer
{
    public class WirelessServer
    {
        public const int kDefaultPort = 50000;

        private class Connection
        {
            public Socket Socket;
            public string Service;      // set once this connection is a registered handler
            public string AppName;
        }

        private class Message
        {
            public string StartLine;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body;
            public byte[] Raw;

            public string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : "";
            }
        }

        private readonly int port;
        private readonly object sync = new object();
        private readonly List<Connection> connections = new List<Connection>();
        // Handlers in registration order, so "the first live handler" is handlers[0].
        private readonly List<Connection> handlers = new List<Connection>();
        private readonly Dictionary<string, Connection> deviceSenders = new Dictionary<string, Connection>();
        private TcpListener listener;

        public WirelessServer(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // Lets tests restart the server on the same port while old sockets are in TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            TcpListener current = listener;
            new Thread(() => AcceptLoop(current)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Neither TcpListener.Stop nor Socket.Close throws when repeated, so Stop can be
            // called twice (or before Start) from test teardown.
            listener?.Stop();
            List<Connection> open;
            lock (sync)
            {
                open = new List<Connection>(connections);
            }
            open.ForEach(Close);
        }

        private void AcceptLoop(TcpListener source)
        {
            while (true)
            {
                Connection connection;
                try
                {
                    connection = new Connection { Socket = source.AcceptSocket() };
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                lock (sync)
                {
                    connections.Add(connection);
                }
                new Thread(() => ReadLoop(connection)) { IsBackground = true }.Start();
            }
        }

        private void ReadLoop(Connection connection)
        {
            List<byte> pending = new List<byte>();
            byte[] chunk = new byte[8192];
            try
            {
                int count;
                while ((count = connection.Socket.Receive(chunk)) > 0)
                {
                    pending.AddRange(chunk.Take(count));
                    // One read can hold part of a message or several messages.
                    Message message;
                    while ((message = TakeMessage(pending)) != null)
                    {
                        Handle(connection, message);
                    }
                }
            }
            catch (Exception)
            {
                // A failed read means the peer is gone, the same as a read of 0 bytes.
            }
            Close(connection);
        }

        // Removes and returns the first complete message in pending, or returns null while its
        // header or body has not fully arrived.
        private static Message TakeMessage(List<byte> pending)
        {
            int headerEnd = -1;
            for (int i = 0; i + 3 < pending.Count && headerEnd < 0; i++)
            {
                if (pending[i] == '\r' && pending[i + 1] == '\n' && pending[i + 2] == '\r' && pending[i + 3] == '\n')
                {
                    headerEnd = i;
                }
            }
            if (headerEnd < 0)
            {
                return null;
            }
            byte[] bytes = pending.ToArray();
            string[] lines = Encoding.UTF8.GetString(bytes, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Message message = new Message { StartLine = lines[0].Trim() };
            foreach (string line in lines.Skip(1).Where(l => l.IndexOf(':') > 0))
            {
                // The client writes "Content-Length:123" without a space, so both sides are trimmed.
                int colon = line.IndexOf(':');
                message.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            int bodyLength;
            if (!int.TryParse(message.Header("Content-Length"), out bodyLength) || bodyLength < 0)
            {
                bodyLength = 0;
            }
            int total = headerEnd + 4 + bodyLength;
            if (bytes.Length < total)
            {
                return null;
            }
            message.Body = Encoding.UTF8.GetString(bytes, headerEnd + 4, bodyLength);
            message.Raw = bytes.Take(total).ToArray();
            pending.RemoveRange(0, total);
            return message;
        }

        private void Handle(Connection connection, Message message)
        {
            if (message.StartLine.StartsWith("POST /Services/ConnectServiceHandler"))
            {
                Register(connection, message);
                return;
            }
            if (message.StartLine.StartsWith("GET /Services/GetAccessPoints"))
            {
                Reply(connection, message, "200 OK", "<data>\n<access_point address=\"127.0.0.1\" port=\"" + port + "\" />\n</data>");
                return;
            }
            string device = message.Header("Device-Address");
            bool fromHandler;
            Connection target;
            lock (sync)
            {
                fromHandler = handlers.Contains(connection);
                if (!fromHandler)
                {
                    deviceSenders[device] = connection;
                }
                target = fromHandler ? deviceSenders.FirstOrDefault(p => p.Key == device).Value : handlers.FirstOrDefault();
            }
            string missing = fromHandler ? " (device gone, dropped)" : " (no handler, answered 503)";
            Console.WriteLine((fromHandler ? "to device" : "to handler") + (target == null ? missing : "")
                + ": " + message.StartLine + " [Device-Address: " + device + "]");
            if (target != null)
            {
                Write(target, message.Raw);
            }
            else if (!fromHandler)
            {
                Reply(connection, message, "503 Service Unavailable", "<data>\n<status code=\"503\" />\n</data>");
            }
        }

        private void Register(Connection connection, Message message)
        {
            string service = "", name = "";
            try
            {
                XmlDocument doc = new XmlDocument { XmlResolver = null }; // never fetch external entities
                doc.LoadXml(message.Body);
                service = ((XmlElement)doc.GetElementsByTagName("connect_handler")[0]).GetAttribute("service");
                name = ((XmlElement)doc.GetElementsByTagName("application")[0])?.GetAttribute("name") ?? "";
            }
            catch (Exception)
            {
                // Bad XML or a missing element leaves service empty: answered 400 below.
            }
            Connection holder = null;
            lock (sync)
            {
                holder = handlers.FirstOrDefault(h => h.Service == service && h != connection);
                if (holder == null && service != "")
                {
                    connection.Service = service;
                    connection.AppName = name;
                    handlers.Remove(connection);
                    handlers.Add(connection);
                }
            }
            if (service == "")
            {
                Reply(connection, message, "400 Bad Request", "<data>\n<status code=\"400\" />\n</data>");
            }
            else if (holder != null)
            {
                Reply(connection, message, "409 Conflict", "<data>\n<status code=\"409\" />\n<application name=\""
                    + SecurityElement.Escape(holder.AppName) + "\" />\n</data>");
            }
            else
            {
                Console.WriteLine("handler for service " + service + ": " + name);
                Reply(connection, message, "200 OK", "<data>\n<status code=\"200\" />\n</data>");
            }
        }

        private void Reply(Connection connection, Message request, string status, string body)
        {
            string requestId = request.Headers.ContainsKey("Request-ID") ? "Request-ID: " + request.Header("Request-ID") + "\r\n" : "";
            Write(connection, Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\n" + requestId
                + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body));
        }

        // Replies and relayed messages come from different reader threads; locking the
        // connection while writing one whole message keeps them from interleaving.
        private void Write(Connection connection, byte[] bytes)
        {
            try
            {
                lock (connection)
                {
                    connection.Socket.Send(bytes); // a blocking Send sends every byte
                }
            }
            catch (Exception)
            {
                Close(connection);
            }
        }

        // Forgets the connection everywhere, so a closed handler frees its service at once.
        private void Close(Connection connection)
        {
            lock (sync)
            {
                connections.Remove(connection);
                handlers.Remove(connection);
                foreach (string device in deviceSenders.Where(p => p.Value == connection).Select(p => p.Key).ToList())
                {
                    deviceSenders.Remove(device);
                }
            }
            connection.Socket.Close();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : kDefaultPort;
            WirelessServer server = new WirelessServer(port);
            server.Start();
            Console.WriteLine("Wireless server stand-in listening on 127.0.0.1:" + port + " (Enter stops it)");
            // With stdin closed or redirected, ReadLine returns null at once; keep serving then.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            server.Stop();
        }
    }
}
