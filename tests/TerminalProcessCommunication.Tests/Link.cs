/*
 * Test support that connects a client to a loopback listener standing in for the terminal process
 * and records every callback on each side. Recorder puts each callback's argument into blocking
 * queues, and Next takes from them with a timeout. Link builds the connection in the order the
 * sockets require and can wrap the accepted socket in a connector or leave it raw. Read collects
 * an exact number of bytes from a raw socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Biz.Common.TerminalProcessCommunicationClient;
using ClassesDefinition;
using Xunit;

namespace TerminalProcessCommunication.Tests
{
    /// <summary>
    /// What one side's callbacks were given, in order.
    /// </summary>
    internal class Recorder
    {
        public readonly BlockingCollection<string> NewConnections = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Controls = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Errors = new BlockingCollection<string>();
        /// <summary>
        /// Errors is the only callback that also records the name, so a test can check which
        /// connection an error belongs to.
        /// </summary>
        public readonly BlockingCollection<string> ErrorNames = new BlockingCollection<string>();

        public void OnNewConnection(string name)
        {
            NewConnections.Add(name);
        }

        /// <summary>
        /// The connection name is not recorded, only the text.
        /// </summary>
        public void OnMessage(string name, string message)
        {
            Messages.Add(message);
        }

        public void OnControl(string name, string message)
        {
            Controls.Add(message);
        }

        public void OnError(string name, string message)
        {
            ErrorNames.Add(name);
            Errors.Add(message);
        }

        /// <summary>
        /// Waits up to ten seconds for the next item and fails the test with a message if none
        /// arrives.
        /// </summary>
        public static string Next(BlockingCollection<string> items)
        {
            string item;
            Assert.True(items.TryTake(out item, TimeSpan.FromSeconds(10)), "nothing arrived in time");
            return item;
        }
    }

    /// <summary>
    /// A client connected to a listener on 127.0.0.1 that plays the terminal process, either with a
    /// connector around the accepted TcpClient or with the raw accepted TcpClient.
    /// </summary>
    internal class Link : IDisposable
    {
        public readonly Recorder ClientSide = new Recorder();
        public readonly Recorder TerminalSide = new Recorder();
        public readonly TerminalProcessCommunicationClient Client;
        public readonly TerminalProcessCommunicationConnector Terminal;
        public readonly TcpClient Raw;
        private TcpListener m_Listener;

        /// <summary>
        /// The defaults give a connector-wrapped terminal and a client without keep-alive.
        /// </summary>
        public Link(bool wrapTerminal = true, bool keepAlive = false)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, 0);
            m_Listener.Start();
            // Port 0 lets the system choose a free port, which the client reads back from the
            // listener.
            Client = new TerminalProcessCommunicationClient(((IPEndPoint)m_Listener.LocalEndpoint).Port,
                ClientSide.OnMessage, ClientSide.OnNewConnection, ClientSide.OnControl, ClientSide.OnError, keepAlive);
            // Connect runs before AcceptTcpClient, which blocks until this connection arrives.
            Client.Connect();
            Raw = m_Listener.AcceptTcpClient();
            // When this is false, Terminal stays null and tests write frames straight to Raw.
            if (wrapTerminal)
            {
                Terminal = new TerminalProcessCommunicationConnector(Raw,
                    TerminalSide.OnMessage, TerminalSide.OnNewConnection, TerminalSide.OnControl, TerminalSide.OnError);
                // This makes the terminal side report its new connection, which ConnectionTests
                // expects in TerminalSide.NewConnections.
                Terminal.SendNewConnectionToCallBack();
            }
        }

        /// <summary>
        /// Reads count bytes from a raw socket, or fewer when it closes or nothing comes in time.
        /// </summary>
        public static byte[] Read(TcpClient raw, int count, int timeoutMiliSeconds = 10000)
        {
            byte[] returnValue = new byte[count];
            int read = 0;
            raw.ReceiveTimeout = timeoutMiliSeconds;
            // One stream read can return fewer bytes than asked for, so reads repeat until count
            // bytes arrive.
            while (read < count)
            {
                int recieveCount = raw.GetStream().Read(returnValue, read, count - read);
                // A zero-byte read means the peer closed, so the loop stops early.
                if (recieveCount == 0)
                {
                    break;
                }
                read += recieveCount;
            }
            // Trims the buffer to the bytes actually read.
            Array.Resize(ref returnValue, read);
            return returnValue;
        }

        public void Dispose()
        {
            // Closing Raw ends the terminal's end of the connection for both the wrapped and the
            // raw case.
            m_Listener.Stop();
            Raw.Close();
        }
    }
}
