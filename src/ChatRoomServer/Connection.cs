/*
 * Wraps one accepted TCP client. StartListening blocks until a client connects on the shared
 * port-11000 listener, then starts a background thread that reads ASCII chunks and appends them to
 * a buffer under messageLock. A consumer polls hasMessage, drains the buffer with getMessage, then
 * calls gotMessage to recompute the flag. send writes text back to the client until the connection
 * is marked killed.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace ChatRoomServer
{
    class Connection
    {
        /// <summary>
        /// Static, so every Connection shares one listener; each StartListening call starts it
        /// again and takes the next pending client.
        /// </summary>
        private static TcpListener listener = new TcpListener(IPAddress.Any, 11000);
        private Thread receive;
        private TcpClient client;
        private NetworkStream nwStream;
        private string recMessage = "";
        private bool recData = false;
        /// <summary>
        /// Set by a failed write, a closed or failed read, or killConnection; send and the read
        /// loop both stop once it is true.
        /// </summary>
        private bool kill = false;
        private object messageLock = new object();

        public Connection()
        {
        }

        public void StartListening()
        {
            listener.Start();
            client = listener.AcceptTcpClient();
            nwStream = client.GetStream();
            receive = new Thread(recHandler);
            receive.Start();
            Console.WriteLine("Connection active!");
        }

        public void killConnection()
        {
            kill = true;
            receive.Abort();
        }

        public void send(string message)
        {
            if (kill)
            {
                return;
            }
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);
            try
            {
                nwStream.Write(data, 0, data.Length);
            }
            catch (System.IO.IOException)
            {
                kill = true;
            }
        }

        public bool hasMessage()
        {
            lock (messageLock)
            {
                return recData;
            }
        }

        /// <summary>
        /// Clears the buffer but leaves recData set; the caller must follow with gotMessage so the
        /// flag drops, unless the receive thread appended new text in between.
        /// </summary>
        public string getMessage()
        {
            lock (messageLock)
            {
                string message = recMessage;
                recMessage = "";
                return message;
            }
        }

        public void gotMessage()
        {
            lock (messageLock)
            {
                recData = recMessage != "";
            }
        }

        public void recHandler()
        {
            Console.WriteLine("Receiving thread active");
            while (!kill)
            {
                // The buffer is sized to the socket's receive buffer. One read may hold part of a
                // message or several sends joined together, since TCP keeps no message boundaries.
                Byte[] data = new Byte[client.ReceiveBufferSize];
                int bytes;
                try
                {
                    bytes = nwStream.Read(data, 0, client.ReceiveBufferSize);
                }
                catch (System.IO.IOException)
                {
                    bytes = 0;
                }
                // A zero-byte read means the peer closed the stream, and an IOException is handled
                // the same way.
                if (bytes == 0)
                {
                    kill = true;
                    break;
                }
                // ASCII decoding turns any byte above 127 into '?'.
                string message = System.Text.Encoding.ASCII.GetString(data, 0, bytes);
                Console.WriteLine("Received : " + message);
                lock (messageLock)
                {
                    recMessage += message;
                    recData = true;
                }
            }
        }
    }
}
