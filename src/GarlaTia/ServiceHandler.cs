/*
 * Carries requests from a relay server connection to per-device sessions and sends each session's
 * reply back over the same connection. Connect attaches the message and drop handlers only when
 * the connection succeeds, and Disconnect detaches them before closing. Each incoming message is
 * parsed into a DeviceRequest and routed by its device address to a DeviceSession kept in a locked
 * dictionary. Sessions receive fileTransferInterface when they are created, so it must be set
 * before requests arrive.
 */
using System;
using System.Collections.Generic;

namespace GarlaTia
{
    public delegate void DroppedServerConnectionDelegate();

    internal class ServiceHandler
    {
        private const Double kMessageExpiration = 30.0; // expire after 30 seconds

        private ValvaLix.ServerConnection serverConnection = new ValvaLix.ServerConnection();
        public IFileTransfer fileTransferInterface;

        /// <summary>
        /// Keyed by device address. Every read or change happens under mDeviceSessionsLock.
        /// </summary>
        private Dictionary<string, DeviceSession> mDeviceSessions = new Dictionary<string, DeviceSession>();
        private object mDeviceSessionsLock = new object();

		public event DroppedServerConnectionDelegate DroppedServerConnection;

        private DeviceSession GetOrCreateDeviceSession(string inMACAddress)
        {
            return GetOrCreateDeviceSession(inMACAddress, false);
        }

        /// <summary>
        /// Returns the existing session, or a new one if none exists. When createNewSession is
        /// true, an existing session is discarded and replaced. A null or empty address returns
        /// null and creates nothing.
        /// </summary>
        private DeviceSession GetOrCreateDeviceSession(string inMACAddress, bool createNewSession)
        {
            if (string.IsNullOrEmpty(inMACAddress))
                return null;

            DeviceSession result = null;

            lock (mDeviceSessionsLock)
            {
                // Try to find device session in dictionary
                if (mDeviceSessions.ContainsKey(inMACAddress) == true)
                {
                    if (createNewSession == true)
                    {
                        // result stays null, so the block below adds the fresh session. Removing
                        // first avoids Add throwing on the duplicate key.
                        mDeviceSessions.Remove(inMACAddress);
                    }
                    else
                    {
                        result = mDeviceSessions[inMACAddress];
                    }
                }

                // If not found, create new session and add to dictionary
                if (result == null)
                {
                    result = new DeviceSession(inMACAddress, fileTransferInterface);
                    mDeviceSessions.Add(inMACAddress, result);
                }
            }
            return result;
        }

        public string GetLastError()
        {
            if (serverConnection != null)
                return serverConnection.LastError;

            return "";
        }

        /// <summary>
        /// Returns true whenever the address is non-empty and the lock was taken, whether or not a
        /// session existed.
        /// </summary>
        private bool RemoveDeviceSession(string inMACAddress)
        {
            bool result = false;

            if (string.IsNullOrEmpty(inMACAddress))
                return result;

            try
            {
				bool lockTaken = false;
				try
				{
					// lockTaken tells the finally block whether Enter actually acquired the lock,
					// so Exit never runs on a lock that is not held.
					System.Threading.Monitor.Enter(mDeviceSessionsLock, ref lockTaken);
					// Remove if found
					if (mDeviceSessions.ContainsKey(inMACAddress) == true)
						mDeviceSessions.Remove(inMACAddress);

					result = true;
				}
				finally
				{
  					if (lockTaken) System.Threading.Monitor.Exit(mDeviceSessionsLock);
				}
            }
            catch (Exception e)
            {
                ClientLogging.Instance.Log("Error removing device session: " + inMACAddress);
                ClientLogging.Instance.LogException(e);
            }
            return result;
        }

        public void Connect()
        {
            // Connect to Connection Relay Service
			if (serverConnection.Connect("garlatia", "NEO Share", "70"))
			{
            	// Handlers are attached only after a successful connect, so a failed attempt
            	// leaves nothing subscribed.
            	serverConnection.DroppedConnectionNotifier += DroppedConnectionHandler;
            	serverConnection.DataReadyNotifier += NewMessageReadyHandler;
			}
			else
			{
				// Throw exception with error code
				String messageGetLastError = "Could not connect: " + serverConnection.GetLastErrorMessage();
				// The caller has to catch this, since failure is not returned as a value.
				throw new System.Exception(messageGetLastError);
			}
        }
        
        public void Disconnect()
        {
            // Detaching first keeps the handlers from running while the connection closes.
            serverConnection.DroppedConnectionNotifier -= DroppedConnectionHandler;
            serverConnection.DataReadyNotifier -= NewMessageReadyHandler;
            serverConnection.Disconnect();
        }
        
        public void NewMessageReadyHandler()
        {
            try
            {
                // Drains the queue until GetNextMessage returns null, sending one response per
                // message. A parse or session error sends an empty string.
                ValvaLix.HTTPMessage message = serverConnection.GetNextMessage();
                while (message != null)
                {
                    // process request and return immediate response if necessary
                    string response = ProcessRequest(message);
                    serverConnection.BeginSendData(response);
                    message = serverConnection.GetNextMessage();
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop and is only logged, so it never reaches the
                // connection's notifier.
                ClientLogging.Instance.LogException(e);
            }

        }
        
        public void DroppedConnectionHandler()
        {
            // With no subscribers, a dropped connection is ignored here.
            if (DroppedServerConnection != null)
                DroppedServerConnection();
        }

        public bool IsServerConnected()
        {
            bool result = false;

            if (serverConnection != null)
                result = serverConnection.Connected();

            return result;
        }

        private string ProcessRequest(ValvaLix.HTTPMessage message)
        {
            string result = string.Empty;

            DeviceRequest request = new DeviceRequest(message);

            if (string.IsNullOrEmpty(request.mParseError) == false)
            {
                ClientLogging.Instance.Log("Process Request parse error: " + request.mParseError);
                return string.Empty;
            }

            // Finds the session for this device or creates one, so the first request from an
            // address starts a session.
            DeviceSession deviceSession = GetOrCreateDeviceSession(request.mDeviceAddress);
            if (deviceSession == null)
            {
                ClientLogging.Instance.Log("Process Request Error Creating Device Session");
                return string.Empty;
            }

            if (deviceSession.Busy() == true)
            {
                ClientLogging.Instance.Log("Busy Session encountered for Device: " + request.mDeviceAddress);
                // A busy session is thrown away and a fresh one is created for the same address,
                // which then handles this request instead of waiting for the old one.
                deviceSession = GetOrCreateDeviceSession(request.mDeviceAddress, true);
            }
             
            // The session's reply string is what NewMessageReadyHandler sends back.
            result = deviceSession.HandleRequest(request);
            
            return result;
        }
    }
}
