/*
 * Relays chat for up to ten clients. Main starts the broadcast thread, then accepts clients one at
 * a time into the fixed array, with each StartListening blocking until the next client connects.
 * sendAll polls every filled slot in an endless loop and forwards any buffered text to all the
 * other clients.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChatRoomServer
{
    class Program
    {
        private static Connection[] connections = new Connection[10];

        private static Thread sendHandler;

        private static int numCons;

        static void Main(string[] args)
        {
            numCons = 0;
            string IP4Address = getIP();
            Console.WriteLine("Server IP: " + IP4Address);
            Console.WriteLine("Port: 11000");
            Console.WriteLine("\nReady for clients to connect to chat room.");
            sendHandler = new Thread(sendAll);
            sendHandler.Start();
            // The loop ends after the tenth client. Main then returns, while the foreground
            // broadcast and receive threads keep the process alive.
            while (numCons < connections.Length)
            {
                connections[numCons] = new Connection();
                connections[numCons].StartListening();
                numCons++;
            }       
        }

        public static string getIP()
        {
            // Stays "Error" if the host has no IPv4 address; when there are several, the last one
            // in the list wins.
            string IP4Address = "Error";

            IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress IPA in IPHost.AddressList)
            {
                if (IPA.AddressFamily == AddressFamily.InterNetwork)
                {
                    IP4Address = IPA.ToString();
                }
            }
            return IP4Address;
        }

        public static void sendAll()
        {
            while (true)
            {
                string message;
                // A snapshot of the count, so a pass only touches slots that were filled when it
                // began; Main assigns a slot before it increments numCons.
                int tempNumCons = numCons;
                for (int i = 0; i < tempNumCons; i++)
                {
                    if (connections[i].hasMessage())
                    {
                        message = connections[i].getMessage();
                        // Recomputes the flag after draining, so text that arrived after
                        // getMessage is sent on a later pass.
                        connections[i].gotMessage();

                        for (int j = 0; j < tempNumCons; j++)
                        {
                            // Skips the sender, so a client never gets its own text back.
                            if (i != j)
                            {
                                connections[j].send(message);
                            }
                        }
                    }
                }
                
            }
        }


    }
}
