/*
 * Maintains one TCP connection to a server on the local machine and exchanges HTTP-style text
 * messages over it. Connect first tries a fixed loopback port, then a port read from a prefs XML
 * file, and then, unless all three identifiers are empty, posts a handler registration and waits
 * for a status code in the reply. One asynchronous receive chain per socket feeds received text to
 * ProcessIncomingData, which splits it into messages on a locked queue read by GetNextMessage, and
 * then signals a shared event and the DataReady subscribers. Outgoing data goes through SendData,
 * whose completion callback drains the send queue before it signals the static send event that
 * SendData and BeginSendData wait on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using GarlaTia;

namespace ValvaLix
{
    public class ServerConnection
    {
        /// <summary>
        /// The constructor sets Created, a successful socket connect sets Connected, a successful
        /// Connect sets Servicing, and Disconnect, or Connected() finding the socket gone, sets
        /// Disconnected.
        /// </summary>
        public enum ConnectedStates
        {
            Created,
            Connected,
            Servicing,
            Disconnected
        }
        #region private
        private const string kDefaultHostName = "localhost";
        /// <summary>
        /// Milliseconds to wait for a socket connect, and also for the reply to the registration
        /// request.
        /// </summary>
        private const int kConnectTimeout = 3000;
        /// <summary>
        /// Milliseconds the two-argument SendData waits for its send, and for any queued sends
        /// chained after it, to complete.
        /// </summary>
        private const int kDefaultSendTime = 200;

        /// <summary>
        /// Bytes requested per receive; a longer message arrives over several callbacks and is
        /// joined through mPartialMessage.
        /// </summary>
        private const int kDefaultReadBufferSize = 32000;

        /// <summary>
        /// Replaced on every ConnectSocket attempt; the callbacks read it through the instance, so
        /// they use whichever socket is current.
        /// </summary>
        private Socket mSocket;
        private ConnectedStates mState;
        private string mLastError;
        /// <summary>
        /// Connect stores these on success; nothing in this class reads them back.
        /// </summary>
        private string mAppId;
        private string mAppName;
        private string mHandlerPort;
        /// <summary>
        /// The socket the receive loop runs on, so a second StartReceiving does not start another.
        /// </summary>
        private Socket mReceivingSocket;
        /// <summary>
        /// Holds messages parsed by ProcessIncomingData; every access locks its SyncRoot, because
        /// the receive callback and callers of GetNextMessage run on different threads.
        /// </summary>
        private volatile Queue mReceivedMessages;
        /// <summary>
        /// Holds strings waiting to be sent, in order; BeginSendData adds to it and
        /// DataSendCallback drains it after each completed send.
        /// </summary>
        public volatile Queue mSendMessages;
        /// <summary>
        /// Goes up by one for each parsed message and is stamped on that message, so a message
        /// keeps its arrival order even after RequeueMessage moves it to the tail.
        /// </summary>
        private int mMessageInsertSequence;
        #endregion
        #region delegates
        public delegate void DataReadyDelegate();
        public delegate void DroppedConnectionDelegate();
        #endregion
        #region EventNotifiers
        private DataReadyDelegate mDataReadyDelegates;
        /// <summary>
        /// Adds and removes subscribers without a lock. Each pass combines the change with a
        /// snapshot of the field, and CompareExchange installs the result only if the field still
        /// holds that snapshot; otherwise the loop retries with the value another thread wrote.
        /// </summary>
        public event DataReadyDelegate DataReadyNotifier
        {
            add
            {
                DataReadyDelegate current = mDataReadyDelegates;
                DataReadyDelegate temp;
                do
                {
                    temp = current;
                    DataReadyDelegate newdelegate = (DataReadyDelegate)System.Delegate.Combine(temp, value);
                    current = System.Threading.Interlocked.CompareExchange(ref mDataReadyDelegates, newdelegate, temp);
                } while (current != temp);
            }
            remove
            {
                DataReadyDelegate current = mDataReadyDelegates;
                DataReadyDelegate temp;
                do
                {
                    temp = current;
                    DataReadyDelegate newdelegate = (DataReadyDelegate)System.Delegate.Remove(temp, value);
                    current = System.Threading.Interlocked.CompareExchange(ref mDataReadyDelegates, newdelegate, temp);
                } while (current != temp);
            }
        }
        private DroppedConnectionDelegate mDroppedConnectionDelegates;
        /// <summary>
        /// Uses the same lock-free pattern; the receive callback raises it when it finds the socket
        /// unconnected or when a socket error closes the socket.
        /// </summary>
        public event DroppedConnectionDelegate DroppedConnectionNotifier
        {
            add
            {
                DroppedConnectionDelegate current = mDroppedConnectionDelegates;
                DroppedConnectionDelegate temp;
                do
                {
                    temp = current;
                    DroppedConnectionDelegate newdelegate = (DroppedConnectionDelegate)System.Delegate.Combine(temp, value);
                    current = System.Threading.Interlocked.CompareExchange(ref mDroppedConnectionDelegates, newdelegate, temp);
                } while (current != temp);
            }
            remove
            {
                DroppedConnectionDelegate current = mDroppedConnectionDelegates;
                DroppedConnectionDelegate temp;
                do
                {
                    temp = current;
                    DroppedConnectionDelegate newdelegate = (DroppedConnectionDelegate)System.Delegate.Remove(temp, value);
                    current = System.Threading.Interlocked.CompareExchange(ref mDroppedConnectionDelegates, newdelegate, temp);
                } while (current != temp);
            }
        }
        #endregion
        #region Synchronization Objects
        /// <summary>
        /// These events are static, so every ServerConnection in the process shares one set;
        /// ConnectCallback sets sConnectDone and DataSendCallback sets sSendDone.
        /// </summary>
        static private ManualResetEvent sConnectDone = new ManualResetEvent(false);
        static private ManualResetEvent sSendDone = new ManualResetEvent(false);
        /// <summary>
        /// ProcessIncomingData sets this whenever it queues at least one message; callers reset it
        /// before sending a request whose reply they wait for.
        /// </summary>
        static private ManualResetEvent sDataReadyEvent = new ManualResetEvent(false);
        #endregion
        #region ************** Public API *****************
        public ConnectedStates ConnectedState
        {
            get
            {
                return mState;
            }
        }

        /// <summary>
        /// Returns an empty string where GetLastErrorMessage returns null, before any error text
        /// has been set.
        /// </summary>
        public string LastError
        {
            get
            {
                if (mLastError != null)
                    return mLastError;
                else
                    return "";
            }
        }

        public string GetLastErrorMessage()
        {
            return mLastError;
        }

        /// <summary>
        /// Starts in Created with empty queues; no socket exists until Connect or ConnectSocketOnly
        /// runs.
        /// </summary>
        public ServerConnection()
        {
            mState = ConnectedStates.Created;
            mReceivedMessages = new Queue();
            mSendMessages = new Queue();
            mMessageInsertSequence = 0;
        }

        /// <summary>
        /// Posts a ConnectServiceHandler request on the open socket and waits up to kConnectTimeout
        /// for a reply. It returns true only when the first status element of the reply has code
        /// "200", and then leaves the socket open. Every other path past the connected check ends
        /// in Disconnect and returns false, with mLastError giving the reason.
        /// </summary>
        public bool RegisterServiceHandler(string inAppId,
            string inAppName,
            string inHandlerPort)
        {
            bool success = false;
            if (mSocket.Connected)
            {
                string theMessageBody = ("<data>\n"
                    + "<connect_handler service=\"" + inHandlerPort + "\">\n"
                    + "<application id=\"" + inAppId
                    + "\" name=\"" + inAppName + "\" />\n"
                    + "</connect_handler>\n"
                    + "</data>");

                // Content-Length counts UTF-8 bytes, not characters: a name containing "é" adds 2
                // to the length for that one character.
                int aContentLength = Encoding.UTF8.GetByteCount(theMessageBody);


                string aHeaderString = "POST /Services/ConnectServiceHandler HTTP/1.1\r\n"
                    + "Request-ID: 12345\r\n"
                    + "Content-Length:" + aContentLength.ToString() + "\r\n"
                    + "\r\n";

                string aMessage = aHeaderString + theMessageBody;
                try
                {
                    System.Net.Sockets.SocketError aOutError = System.Net.Sockets.SocketError.SocketError;
                    if (this.SendData(aMessage, out aOutError))
                    {
                        //---------------------------------
                        //> Receive Results
                        //---------------------------------
                        sDataReadyEvent.Reset();
                        this.StartReceiving();
                        // The event was reset before receiving started, so this wait ends only
                        // once ProcessIncomingData queues a message after the request went out.
                        if (sDataReadyEvent.WaitOne(kConnectTimeout, true))
                        {
                            // Takes whichever message is at the head of the received queue.
                            HTTPMessage aMessageReceived = this.GetNextMessage();
                            if (aMessageReceived == null)
                            {
                                mLastError = "Connection Error: Unexpected empty response.";
                                success = false;
                            }
                            else
                            {
                                //---------------------------------
                                //> Parse results
                                //---------------------------------
                                string aStatusCode = "";
                                string aConnectingApplication = "";

                                XmlDocument aDoc = new XmlDocument();
                                aDoc.XmlResolver = null;
                                // A null XmlResolver stops the reply from causing external
                                // resources to be loaded.
                                aDoc.LoadXml(aMessageReceived.mBody);
                                XmlNodeList aNodeList = aDoc.GetElementsByTagName("status");
                                if (aNodeList != null && aNodeList.Count > 0)
                                {
                                    XmlNode aChild = aNodeList.Item(0);
                                    XmlAttribute aNode = aChild.Attributes["code"];
                                    if (aNode == null)
                                    {
                                        mLastError = "Connection Error: Unexpected response.";
                                    }
                                    else
                                    {
                                        aStatusCode = aNode.InnerText;
                                        // Compares exact text, so a code written with extra
                                        // whitespace is treated as a failure.
                                        if (aStatusCode == "200")
                                        {
                                            mLastError = "";
                                            return true;
                                        }
                                        else
                                        {
                                            // If the reply also carries an application element
                                            // with a name attribute, this text is replaced by a
                                            // message naming that application.
                                            mLastError = "Connection error: " + aStatusCode;

                                            // Fetch the name of the application
                                            aNodeList = aDoc.GetElementsByTagName("application");
                                            if (aNodeList != null && aNodeList.Count > 0)
                                            {
                                                aChild = aNodeList.Item(0);
                                                aNode = aChild.Attributes["name"];
                                                if (aNode != null)
                                                {
                                                    aConnectingApplication = aNode.InnerText;
                                                    this.mLastError = "Cannot connect due to existin handler: "
                                                    + aConnectingApplication + " (Error: " + aStatusCode + ")";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            mLastError = "Connection Request timed out";
                        }

                    }
                    else
                    {
                        mLastError = "Could not SendData";
                    }
                }
                catch (Exception theExc)
                {
                    ClientLogging.Instance.LogException(theExc);
                    mLastError = "ConnectServiceHandler Unknown error. Server connection not established"
                        + "\r\n"
                        + theExc.Message;
                }
            }
            else
            {
                mLastError = "Server connection not established";
                return false;
            }
            // Reached after a timeout, a send failure, an empty reply, a missing or non-200
            // status, or an exception; success is still false here.
            Disconnect();
            return success;
        }

        /// <summary>
        /// Also acts as a state check: a null or unconnected socket moves the state to
        /// Disconnected. Returns true only in Servicing, which Connect sets for both registered and
        /// socket-only connections.
        /// </summary>
        public bool Connected()
        {
            if (mSocket == null || mSocket.Connected == false)
            {
                this.mState = ConnectedStates.Disconnected;
            }
            return (mState == ConnectedStates.Servicing);
        }

        /// <summary>
        /// Holds the unconsumed tail of earlier received text; ProcessIncomingData prepends it to
        /// the next chunk and touches it only under the received-queue lock.
        /// </summary>
        private string mPartialMessage = "";

        /// <summary>
        /// Returns null when the queue is empty instead of blocking.
        /// </summary>
        public HTTPMessage GetNextMessage()
        {
            HTTPMessage theNextMessage = null;
            lock (mReceivedMessages.SyncRoot)
            {
                if (mReceivedMessages.Count > 0)
                {
                    theNextMessage = (HTTPMessage)mReceivedMessages.Dequeue();
                }
            }
            return theNextMessage;
        }

        /// <summary>
        /// Puts the message back at the tail, behind messages already queued, and returns the new
        /// count, or -1 if an exception occurred.
        /// </summary>
        public int RequeueMessage(HTTPMessage inMessage)
        {
            int messages_in_queue = -1;
            try
            {
                lock (mReceivedMessages.SyncRoot)
                {
                    if (mReceivedMessages != null)
                    {
                        mReceivedMessages.Enqueue(inMessage);
                    }
                    messages_in_queue = mReceivedMessages.Count;
                }
            }
            catch (Exception exc)
            {
                mLastError = "Could not requeue message: " + exc.Message;
            }

            return messages_in_queue;
        }

        /// <summary>
        /// Both logging hooks have empty bodies, so calling them has no effect.
        /// </summary>
        private static void LogTraffic(string inTraffic)
        {
        }
        private static void Log(string inTraffic, bool InHeader)
        {
        }

        /// <summary>
        /// Joins inMessageData to any saved partial text and takes complete messages off the front
        /// with HTTPMessage.ConsumeMessage, queueing each valid one with the next sequence number.
        /// Returns true and sets sDataReadyEvent only if this call queued at least one message;
        /// null or empty input returns false and leaves the saved partial alone.
        /// </summary>
        protected bool ProcessIncomingData(string inMessageData)
        {
            LogTraffic(inMessageData);
            bool success = false;
            if (string.IsNullOrEmpty(inMessageData))
            {
                return success;
            }
            lock (mReceivedMessages.SyncRoot)
            {
                bool foundMessage = false;
                HTTPMessage aNextMessage;
                string aRemainingData;

                try
                {
                    if (mPartialMessage.Length > 0)
                    {
                        inMessageData = mPartialMessage + inMessageData;
                        mPartialMessage = "";
                    }

                    // Each pass takes one message; the loop ends when the text is used up or the
                    // rest is saved as partial.
                    while (inMessageData.Length > 0)
                    {
                        // The header is not complete until a blank line appears. For example, a
                        // chunk "GET /x HTTP/1.1\r\nRequest" is saved whole; when the next chunk
                        // "-ID: 1\r\n\r\n" arrives, the joined text contains the separator and is
                        // parsed.
                        if (inMessageData.IndexOf("\r\n\r\n") > -1)
                        {
                            try
                            {
                                aNextMessage = new HTTPMessage();
                                // ConsumeMessage returns the text that follows what it took, and
                                // that text is the input to the next pass.
                                aRemainingData = aNextMessage.ConsumeMessage(inMessageData);
                                //---------------------------------------------------
                                if (aNextMessage.mValidMessage)
                                {
                                    mMessageInsertSequence++;
                                    aNextMessage.mInsertSequence = mMessageInsertSequence;
                                    mReceivedMessages.Enqueue(aNextMessage);
                                    foundMessage = true;
                                    inMessageData = aRemainingData;
                                }
                                else
                                {
                                    // Don't know what happened.  
                                    // Save the partial message until more data arrives
                                    mPartialMessage = aRemainingData;
                                    // Clearing the input ends the loop, and the saved remainder is
                                    // tried again with the next chunk.
                                    inMessageData = "";
                                }
                            }
                            catch
                            {
                                // A parse exception throws away all remaining text of this chunk
                                // and saves nothing as partial.
                                LogTraffic("***** Broken message received! *****\n");
                                LogTraffic(inMessageData);
                                inMessageData = "";
                            }
                        }
                        else
                        {
                            // Incoming data was not a complete packet.
                            // Save the partial data until more data arrives
                            mPartialMessage = inMessageData;
                            inMessageData = "";
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogTraffic("***** Exception parsing message. *****\n");
                    LogTraffic(exc.Message);
                    // Any other exception also drops the saved partial, so the next chunk starts
                    // fresh.
                    mPartialMessage = "";
                }
                ///---------------------------------
                //> Notification
                //---------------------------------
                if (foundMessage)
                {
                    // Set after the enqueue, so a waiter woken by it finds the message in the
                    // queue once the lock is released.
                    sDataReadyEvent.Set();
                    success = true;
                }
            } // End of lock (mReceivedMessages.SyncRoot)
            return success;
        }


        /// <summary>
        /// Returns the static event shared by all instances; it stays set until some caller resets
        /// it.
        /// </summary>
        public ManualResetEvent GetDataReadyEventReference()
        {
            return sDataReadyEvent;
        }

        /// <summary>
        /// Passing three nulls makes Connect skip the registration step.
        /// </summary>
        public bool ConnectSocketOnly()
        {
            return Connect(null, null, null);
        }

        /// <summary>
        /// Empties both queues, then tries the default port and, if that fails, the port from the
        /// prefs file. Registration runs only if at least one of the three arguments is non-empty.
        /// On success, registered or socket-only, the state becomes Servicing and the arguments are
        /// stored.
        /// </summary>
        public bool Connect(string inAppId, string inAppName, string inHandlerPort)
        {
            // clear the receive queue
            lock (mReceivedMessages.SyncRoot)
            {
                mReceivedMessages.Clear();
            }
            //> Clear field data
            lock (mSendMessages.SyncRoot)
            {
                mSendMessages.Clear();
            }
            //---------------------------------
            //> Connect Default
            //---------------------------------
            bool success = this.ConnectDefault();

            if (!success)
            {
                Log("ServerConnection Connecting with Host Lookup", true);
                success = ConnectWithHostLookup("");
            }

            bool bConnectSocketOnly = false;
            // Registration is skipped only when all three are empty; a single non-empty argument
            // sends a registration with the other two empty.
            if (string.IsNullOrEmpty(inAppId)
                && string.IsNullOrEmpty(inAppName)
                && string.IsNullOrEmpty(inHandlerPort))
            {
                // public API version called from ConnectSocketOnly(), don't register a handler
                bConnectSocketOnly = true;
            }

            //---------------------------------
            //> Register Service handler
            //---------------------------------
            if (success && !bConnectSocketOnly)
            {
                // If this fails, RegisterServiceHandler has already disconnected the socket.
                success = RegisterServiceHandler(inAppId, inAppName, inHandlerPort);
            }
            if (success)
            {
                this.mState = ConnectedStates.Servicing;
                this.mAppId = inAppId;
                this.mAppName = inAppName;
                this.mHandlerPort = inHandlerPort;
            }
            else
                Log("ServerConnection failed to register the service handler.", true);

            return success;
        }

        private bool ConnectDefault()
        {
            // Uses the fixed port 50000 on the loopback host.
            if (this.ConnectSocket(ServerConnection.kDefaultHostName, 50000))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// With an empty path, reads a prefs file at a fixed location under the common application
        /// data folder and takes the port from the service_port attribute of the first
        /// server_settings element. If the file or the element is missing, servicePort stays 0 and
        /// ConnectSocket is still tried with port 0. Any read or parse failure, including a missing
        /// attribute, returns false without a connect attempt.
        /// </summary>
        private bool ConnectWithHostLookup(string inPathToXMLFile)
        {
            int servicePort = 0;
            string aFullPath = inPathToXMLFile;

            try
            {
                if (aFullPath.Length == 0)
                {
                    aFullPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    aFullPath += "\\Example Vendor\\com.examplevendor.wirelessserver.prefs";
                }
                if (File.Exists(aFullPath))
                {
                    XmlDocument aDoc = new XmlDocument();
                    aDoc.XmlResolver = null;
                    aDoc.Load(aFullPath);
                    XmlNodeList aNodeList = aDoc.GetElementsByTagName("server_settings");
                    if (aNodeList != null && aNodeList.Count > 0)
                    {
                        // XML pref file found
                        // Connect to server using the port value specified 
                        //   in the prefs
                        XmlAttribute aChild = aNodeList.Item(0).Attributes["service_port"];
                        // int.Parse throws on non-numeric text, and the catch below turns that
                        // into a false result.
                        servicePort = int.Parse(aChild.Value);
                    }
                }
            }
            catch
            {
                mLastError = "Could not lookup server port value";
                return false;
            }
            return ConnectSocket(ServerConnection.kDefaultHostName, servicePort);
        }

        private bool ConnectSocket(string inHostname, int inPort)
        {
            bool success = false;
            try
            {
                Disconnect();
                IPHostEntry aHostEntry = Dns.GetHostEntry(inHostname);
                IPAddress[] aAddresses = aHostEntry.AddressList;

                foreach (IPAddress aAddress in aAddresses)
                {
                    if (aAddress.ToString() == kDefaultHostName
                        || aAddress.ToString() == "127.0.0.1")
                    {
                        IPEndPoint aRemoteEP = new IPEndPoint(aAddress, inPort);
                        mSocket = new Socket(aRemoteEP.AddressFamily,
                            SocketType.Stream, ProtocolType.Tcp);
                        // The socket stays blocking while it connects and is switched to
                        // non-blocking once connected.
                        mSocket.Blocking = true;
                        mSocket.BeginConnect(aRemoteEP,
                            new AsyncCallback(ConnectCallback), this);
                        //---------------------------
                        //> Take a touch of a nap until connected for awhile.
                        //---------------------------
                        sConnectDone.Reset();

                        // The wait is skipped if the connect has already completed;
                        // ConnectCallback sets sConnectDone on success and on failure alike.
                        if (mSocket.Connected == false)
                            sConnectDone.WaitOne(kConnectTimeout, true);

                        if (mSocket.Connected)
                        {
                            success = true;
                            mState = ConnectedStates.Connected;
                            mSocket.Blocking = false;
                            mLastError = "";
                            break;
                        }
                        else
                        {
                            success = false;
                            mLastError = "Could not connect to server";
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ClientLogging.Instance.LogException(exc);
                success = false;
                mLastError = exc.Message;
            }
            return success;
        }

        /// <summary>
        /// This callback is static and serves every connection, so the instance arrives through
        /// AsyncState. EndConnect completes the attempt and throws if it failed, and the exception
        /// message is then stored in mLastError.
        /// </summary>
        private static void ConnectCallback(IAsyncResult inResult)
        {
            ServerConnection aSelf = null;
            try
            {
                Socket aSocket = null;
                aSelf = inResult.AsyncState as ServerConnection;
                if (aSelf != null)
                {
                    aSocket = aSelf.mSocket;
                }
                if (aSocket != null)
                {
                    aSocket.EndConnect(inResult);
                }
                sConnectDone.Set();
            }
            catch (Exception exc)
            {
                if (aSelf != null)
                {
                    aSelf.mLastError = exc.Message;
                }
                // A failed connect also wakes the waiter, which then finds the socket unconnected.
                sConnectDone.Set();
            }
        }

        /// <summary>
        /// Sends a GetAccessPoints request and blocks for up to inTimeout milliseconds until any
        /// reply is parsed; the reply stays in the received queue for GetNextMessage. When inWait
        /// is false, only the receive loop is started and no request is sent.
        /// </summary>
        public void CallGetAccessPoints(bool inWait, int inTimeout)
        {
            string aMessage = "GET /Services/GetAccessPoints HTTP/1.1\r\n"
                + "Request-ID: 42355\r\n"
                + "\r\n";

            sDataReadyEvent.Reset();

            this.StartReceiving();

            if (inWait)
            {
                System.Net.Sockets.SocketError aOutError;
                SendData(aMessage, out aOutError);

                sDataReadyEvent.WaitOne   // Wait until data arrives.
                    (inTimeout, true); // Or timeout (in milliseconds).
            }
        }

        /// <summary>
        /// Starts one asynchronous receive chain per socket. The guard compares against the socket
        /// the chain was started on, so a repeated call on the same socket returns at once, and a
        /// new chain starts after ConnectSocket replaces mSocket. An exception from BeginReceive is
        /// swallowed and leaves mReceivingSocket set.
        /// </summary>
        private void StartReceiving()
        {
            if (mReceivingSocket == mSocket)
                return;
            mReceivingSocket = mSocket;
            try
            {
                // The state object carries the buffer, the socket and the instance to the static
                // callback; every receive on that socket reuses the same buffer.
                SocketStateObject aStateObj = new SocketStateObject(mSocket,
                    kDefaultReadBufferSize, this);

                SocketError aOutError = System.Net.Sockets.SocketError.SocketError;

                mSocket.BeginReceive(aStateObj.mBuffer, 0,
                    ServerConnection.kDefaultReadBufferSize,
                    SocketFlags.None,
                    out aOutError,
                    new AsyncCallback(DataReceiveCallback), aStateObj);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Completes one receive, parses the bytes, then re-arms the receive with the same state
        /// object so the chain continues. A zero-byte read, meaning the peer closed its side, ends
        /// the chain without re-arming.
        /// </summary>
        private static void DataReceiveCallback(IAsyncResult inResult)
        {
            Socket aSocket = null;
            ServerConnection aSelf = null;
            SocketStateObject aStateObj = null;
            try
            {
                if (inResult != null)
                {
                    aStateObj = (SocketStateObject)inResult.AsyncState;
                    if (aStateObj != null)
                    {
                        aSocket = aStateObj.mSocketRef;
                        aSelf = aStateObj.mConnectionRef;
                    }
                }
                int aBytesRead = 0;

                if (aSocket != null)
                {
                    // If the socket is no longer connected, EndReceive is not called; subscribers
                    // are told of the drop and aBytesRead stays 0, so the chain stops.
                    if (aSocket.Connected)
                        aBytesRead = aSocket.EndReceive(inResult);
                    else
                    {
                        if (aSelf.mDroppedConnectionDelegates != null)
                            aSelf.mDroppedConnectionDelegates();
                    }
                }

                if (aBytesRead > 0)
                {
                    // Each chunk is decoded on its own, so pieces are joined as strings, not
                    // bytes, through mPartialMessage.
                    if (aSelf.ProcessIncomingData(
                        Encoding.UTF8.GetString(aStateObj.mBuffer, 0, aBytesRead)))
                        if (aSelf.Connected())
                        {
                            // DataReady subscribers are raised only when this chunk queued a
                            // message and the connection is in Servicing; otherwise messages are
                            // queued without notice.
                            if (aSelf.mDataReadyDelegates != null)
                                aSelf.mDataReadyDelegates();
                        }
                    SocketError aOutError = System.Net.Sockets.SocketError.SocketError;

                    // Re-armed with mBufferSize, the same size that StartReceiving used.
                    aSocket.BeginReceive(
                        aStateObj.mBuffer, 0, aStateObj.mBufferSize,
                        SocketFlags.None, out aOutError,
                        new AsyncCallback(DataReceiveCallback), aStateObj);
                }
            }
            catch (Exception exc)
            {
                // Only a socket error on a socket that is no longer connected closes it and
                // reports the drop; other exceptions go to the empty logging hook, and in both
                // cases the chain ends.
                if (exc is SocketException)
                {
                    if (aSocket != null && aSocket.Connected == false)
                    {
                        try
                        {
                            // No Shutdown first: it throws on a socket no longer connected.
                            aSocket.Close();
                            if (aSelf.mDroppedConnectionDelegates != null)
                                aSelf.mDroppedConnectionDelegates();
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        LogTraffic("Unexpected Socket DataReceived Callback error."
                            + exc.Message);
                    }
                    catch { }
                    // Do nothing here.
                }
            }
        }

        //------------------------------------
        // BeginSendData
        //------------------------------------
        public bool BeginSendData(string inData)
        {
            // Queues inData, then waits up to 100 ms for sSendDone, which signals that the
            // previous send chain has finished. If the event is signalled, the head of the queue
            // is taken and sent with SendData; if not, false is returned and the message stays
            // queued for DataSendCallback to send after the next completed send. Null or empty
            // data returns false.
            bool success = false;
            if (mSocket == null || mSocket.Connected == false)
            {
                this.mLastError = "Socket not connected";
                return success;
            }

            //---------------------------
            //> Decide whether to send or queue message
            //---------------------------
            try
            {
                if (!String.IsNullOrEmpty(inData))
                {
                    string aOutGoingMessage = null;
                    lock (mSendMessages.SyncRoot)
                    {
                        try
                        {
                            //---------------------------
                            //> Q mesesage
                            //---------------------------
                            mSendMessages.Enqueue(inData);
                            //---------------------------
                            //> Go send Q'd message
                            //---------------------------
                            if (sSendDone.WaitOne(100, true))
                            {
                                // Takes the head of the queue, which can be an earlier message
                                // than inData when several are waiting, so first-in, first-out
                                // order is kept.
                                aOutGoingMessage = (string)this.mSendMessages.Dequeue();
                            }
                            else
                            {
                                return success;
                            }
                        }
                        catch (Exception)
                        {
                            this.mLastError = "Error queing or sending data";
                            LogTraffic(mLastError);
                            success = false;
                        }
                    }
                    // Sent outside the lock, which DataSendCallback takes to dequeue the next
                    // message.
                    if (aOutGoingMessage != null && aOutGoingMessage.Length > 0)
                    {
                        SocketError aOutError;
                        // SendData resets sSendDone and waits again, for up to kDefaultSendTime.
                        success = SendData(aOutGoingMessage, out aOutError);
                    }
                }
            }
            catch (SocketException exc)
            {
                LogTraffic(String.Format("{0} Error code: {1}.", exc.Message, exc.ErrorCode.ToString()));
            }
            return success;
        }

        //------------------------------------
        // SendData
        //------------------------------------
        public bool SendData(string inData, out System.Net.Sockets.SocketError outSocketError)
        {
            return this.SendData(inData, out outSocketError, kDefaultSendTime);
        }

        /// <summary>
        /// Encodes the data as UTF-8, starts an asynchronous send and waits up to inTimeout ms for
        /// sSendDone. DataSendCallback sends any queued messages before it sets the event, so the
        /// wait covers them too. Returns true only if the event is set in time and BeginSend
        /// reported Success; a timeout returns false with TimedOut, even though the send may still
        /// complete later.
        /// </summary>
        public bool SendData(string inData, out System.Net.Sockets.SocketError outSocketError, int inTimeout)
        {
            outSocketError = System.Net.Sockets.SocketError.SocketError;
            // The out value is SocketError for a missing or unconnected socket and NoData for null
            // data; an empty string is not rejected and sends zero bytes.
            if (mSocket == null || mSocket.Connected == false)
            {
                outSocketError = System.Net.Sockets.SocketError.SocketError;
                return false;
            }
            if (inData == null)
            {
                outSocketError = System.Net.Sockets.SocketError.NoData;
                return false;
            }
            //---------------------------
            //> Prepare data to send
            //---------------------------
            Encoding aEncoder = System.Text.Encoding.UTF8;
            byte[] aBytes = aEncoder.GetBytes(inData);

            //---------------------------
            //> Send Data to Socket
            //---------------------------
            try
            {
                // Reset before BeginSend, so only the completion of this send chain can release
                // the wait below.
                sSendDone.Reset();
                mSocket.BeginSend(aBytes, 0, aBytes.Length,
                                        SocketFlags.None, out outSocketError,
                                        new AsyncCallback(DataSendCallback), this);
                if (sSendDone.WaitOne(inTimeout, true))
                {
                    // outSocketError holds the value BeginSend wrote when the send started, not
                    // the result the callback later saw.
                    if (outSocketError != SocketError.Success)
                        return false;
                    return true;
                }
                else
                {
                    outSocketError = SocketError.TimedOut;
                    return false;
                }
            }
            catch (SocketException exc)
            {
                LogTraffic(String.Format("Socket Send Failure: {0} Error code: {1}.",
                    exc.Message, exc.ErrorCode.ToString()));
                return false;
            }
        }

        //------------------------------------
        // DequeueSendMessage
        //------------------------------------
        protected string DequeueSendMessage()
        {
            // Returns null when nothing is queued, which tells DataSendCallback to stop chaining.
            string nextMessage = null;
            lock (mSendMessages.SyncRoot)
            {
                if (mSendMessages.Count > 0)
                {
                    nextMessage = (string)mSendMessages.Dequeue();
                }
            }
            return nextMessage;
        }

        //------------------------------------
        // DataSendCallback
        //------------------------------------
        private static void DataSendCallback(IAsyncResult inResult)
        {
            //---------------------------
            //> Finish sending data, then send any queued message
            //---------------------------
            try
            {
                // Finishes a send and, if bytes went out and a message is queued, sends that
                // message with this same callback, so queued messages go out one at a time and in
                // order. sSendDone is set only when the chain stops: the queue is empty, zero
                // bytes were sent, or the new BeginSend reported an error. An exception is
                // swallowed without setting sSendDone, so a waiting SendData returns on its
                // timeout.
                ServerConnection aSelf = inResult.AsyncState as ServerConnection;
                if (aSelf == null || aSelf.mSocket == null)
                    return;
                int aBytesSent = aSelf.mSocket.EndSend(inResult);
                if (aBytesSent > 0)
                {
                    string aOutgoingMessage = aSelf.DequeueSendMessage();
                    if (aOutgoingMessage != null && aOutgoingMessage.Length > 0)
                    {
                        Encoding aEncoder = System.Text.Encoding.UTF8;
                        byte[] aBytes = aEncoder.GetBytes(aOutgoingMessage);
                        //=====================================
                        SocketError aOutError;
                        aSelf.mSocket.BeginSend(aBytes, 0, aBytes.Length,
                            SocketFlags.None, out aOutError,
                            new AsyncCallback(ServerConnection.DataSendCallback), aSelf);
                        if (aOutError != SocketError.Success)
                        {
                            // event as signalled so I can queue more
                            sSendDone.Set();
                        }
                    }
                    else
                    {
                        // event as signalled so I can queue more
                        sSendDone.Set();
                    }
                }
                else
                {
                    // event as signalled so I can queue more
                    sSendDone.Set();
                }

            }
            catch
            {
            }
        }

        //------------------------------------
        // Disconnect
        //------------------------------------
        public bool Disconnect()
        {
            // Shuts down and closes a connected socket, or only closes one that exists but is not
            // connected; in every case the state becomes Disconnected. Returns false only if one
            // of these calls threw. mSocket still refers to the closed socket afterwards, and
            // ConnectSocket calls this before each new attempt.
            bool success = true;
            try
            {
                if (mSocket != null && mSocket.Connected)
                {
                    // Restores blocking mode, because ConnectSocket switched the connected socket
                    // to non-blocking.
                    mSocket.Blocking = true;
                    mSocket.Shutdown(SocketShutdown.Both);
                    mSocket.Disconnect(false);
                    mSocket.Close();
                }
                // A socket that failed to connect or was dropped is closed too.
                else if (mSocket != null)
                    mSocket.Close();
            }
            catch
            {
                success = false;
            }
            mState = ConnectedStates.Disconnected;
            return success;
        }
        #endregion
    }
}
