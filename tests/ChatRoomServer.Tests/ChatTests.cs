/*
 * Runs the chat server as a separate dotnet process, connects three TCP clients, and checks how
 * texts are relayed between them. WithServer starts the process, connects each client in turn,
 * waits for the server to report each connection on standard output, then runs the test body and
 * kills the server. Send writes raw ASCII with no framing, and Read blocks until exactly five
 * bytes arrive.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ChatRoomServer.Tests
{
    // Each test runs the built server as its own process on port 11000 and connects three clients to it.
    public class ChatTests
    {
        [Fact]
        public void TextReachesEveryOtherClientButNotTheSender()
        {
            WithServer((server, clients) =>
            {
                // Texts sent one right after another, while the server is fresh, all arrive in order.
                for (int i = 10000; i < 10200; i++)
                {
                    // Every number from 10000 to 10199 has five digits, so Read splits the stream
                    // correctly even if several sends arrive together.
                    Send(clients[0], i.ToString());
                }
                for (int i = 10000; i < 10200; i++)
                {
                    Assert.Equal(i.ToString(), Read(clients[1]));
                    Assert.Equal(i.ToString(), Read(clients[2]));
                }
                Send(clients[1], "reply");
                Assert.Equal("reply", Read(clients[0]));
            });
        }

        [Fact]
        public void ClientThatLeavesDoesNotStopTheServer()
        {
            WithServer((server, clients) =>
            {
                // Only the second client leaves here. The first and third must still exchange
                // texts afterwards.
                clients[1].Close();
                Thread.Sleep(500);
                for (int i = 0; i < 3; i++)
                {
                    Send(clients[0], "ping" + i);
                    Assert.Equal("ping" + i, Read(clients[2]));
                    Send(clients[2], "pong" + i);
                    Assert.Equal("pong" + i, Read(clients[0]));
                }
                // A client that quits with a text still unread resets its connection.
                Send(clients[0], "bye!!");
                // Gives "bye!!" time to reach the third client's receive buffer, so that closing
                // it leaves a text unread.
                Thread.Sleep(300);
                // Closes the underlying socket directly rather than the TcpClient wrapper.
                clients[2].Client.Close();
                Thread.Sleep(500);
                Assert.False(server.HasExited);
            });
        }

        private static void WithServer(Action<Process, TcpClient[]> chat)
        {
            var info = new ProcessStartInfo("dotnet", "ChatRoomServer.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            };
            Process server = Process.Start(info);
            try
            {
                var clients = new TcpClient[3];
                for (int i = 0; i < clients.Length; i++)
                {
                    // The exception filter lets the SocketException escape once tries reaches 50,
                    // so a server that never listens fails the test after about five seconds.
                    for (int tries = 0; clients[i] == null; tries++)
                    {
                        try
                        {
                            // With ReceiveTimeout set, a Read that waits more than 5000 ms throws
                            // instead of hanging the test.
                            clients[i] = new TcpClient("127.0.0.1", 11000) { ReceiveTimeout = 5000 };
                        }
                        catch (SocketException) when (tries < 50)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    // The server counts a client only after printing this line.
                    string line;
                    // ReadLine returns null once the server's output ends, and Assert.NotNull then
                    // fails rather than looping forever.
                    while ((line = server.StandardOutput.ReadLine()) != "Connection active!")
                    {
                        Assert.NotNull(line);
                    }
                }
                Thread.Sleep(300);
                chat(server, clients);
            }
            finally
            {
                // Runs even when an assertion fails, and kills the whole process tree so no server
                // keeps port 11000.
                server.Kill(true);
                server.WaitForExit();
            }
        }

        private static void Send(TcpClient client, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(data, 0, data.Length);
        }

        // Every text in these tests is five bytes long.
        private static string Read(TcpClient client)
        {
            byte[] data = new byte[5];
            for (int got = 0, bytes; got < data.Length; got += bytes)
            {
                bytes = client.GetStream().Read(data, got, data.Length - got);
                // A zero-byte read means the server closed the connection before five bytes
                // arrived.
                Assert.NotEqual(0, bytes);
            }
            return Encoding.ASCII.GetString(data);
        }
    }
}
