/*
 * Carries a socket, a receive buffer of a chosen size and the owning ServerConnection as the
 * AsyncState of BeginReceive, so the static DataReceiveCallback can reach all three. The same
 * object is passed again each time the receive is re-armed, so the buffer is reused.
 */
using System.Net.Sockets;

namespace ValvaLix
{
    /// <summary>
    /// A socket state object used to receive data...
    /// </summary>
    public class SocketStateObject
    {
        //------------------------------------
        // Public Fields/Properties
        //------------------------------------
        public Socket mSocketRef;
        public int mBufferSize;
        public byte[] mBuffer;
        public ServerConnection mConnectionRef;
        //------------------------------------
        // Ctor/Dtor
        //------------------------------------
        public SocketStateObject(Socket inSocketRef, int inBufferSize,
            ServerConnection inConnectionRef)
        {
            mSocketRef = inSocketRef;
            mBufferSize = inBufferSize;
            mBuffer = new byte[inBufferSize];
            mConnectionRef = inConnectionRef;
        }
    }
}
