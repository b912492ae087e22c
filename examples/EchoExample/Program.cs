/*
 * Runs a client and its terminal process in one program over a loopback socket and prints every
 * callback both sides receive. The terminal side echoes each message back, and the client sends
 * every command-line argument. A countdown tracks the client's replies: one per argument plus one
 * control message. After the replies arrive, or ten seconds pass, the client closes and the
 * program waits for the terminal to report the close before stopping the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Biz.Common.TerminalProcessCommunicationClient;
using ClassesDefinition;

namespace EchoExample
{
    /// <summary>
    /// Sends each argument to a terminal process and prints what comes back. The terminal process is
    /// played here by a listener on 127.0.0.1 whose connector echoes every message.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The terminal's error callback compares incoming text with this to detect that its
        /// connection has closed.
        /// </summary>
        private const string CLOSING = "Connector is closing!!!";
        private static TerminalProcessCommunicationConnector m_Terminal;
        /// <summary>
        /// Signalled by the client's message and control callbacks, so it reaches zero once every
        /// echo and the terminal's control message have come back.
        /// </summary>
        private static CountdownEvent m_Replies;
        private static ManualResetEventSlim m_TerminalClosed = new ManualResetEventSlim();

        public static void Main(string[] args)
        {
            // Port 0 lets the system choose a free port, which the client reads back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // One echo for each argument, and the terminal's control message.
            m_Replies = new CountdownEvent(args.Length + 1);

            TerminalProcessCommunicationClient client = new TerminalProcessCommunicationClient(((IPEndPoint)listener.LocalEndpoint).Port,
                (name, message) => { Print("client", name, "message", message); m_Replies.Signal(); },
                name => Print("client", name, "new connection", null),
                (name, message) => { Print("client", name, "control", message); m_Replies.Signal(); },
                (name, message) => Print("client", name, "error", message));
            // Connect must come before AcceptTcpClient below, which blocks until a client arrives.
            client.Connect();

            // The echo lambda reads m_Terminal, which is assigned here before the client sends
            // anything.
            m_Terminal = new TerminalProcessCommunicationConnector(listener.AcceptTcpClient(),
                (name, message) => { Print("terminal", name, "message", message); m_Terminal.Send(message); },
                name => Print("terminal", name, "new connection", null),
                (name, message) => Print("terminal", name, "control", message),
                (name, message) =>
                {
                    Print("terminal", name, "error", message);
                    if (message == CLOSING)
                    {
                        m_TerminalClosed.Set();
                    }
                });
            m_Terminal.SendNewConnectionToCallBack();
            // This is the control message counted by the extra 1 in m_Replies.
            m_Terminal.Send("terminal ready", null, TerminalProcessCommunicationMessage.MessageType.Control);

            foreach (string arg in args)
            {
                client.Send(arg);
            }

            // With no arguments the count is 1, so only the control message is awaited.
            m_Replies.Wait(TimeSpan.FromSeconds(10));
            client.Close();
            // Set only when the terminal's error callback receives the closing text.
            m_TerminalClosed.Wait(TimeSpan.FromSeconds(10));
            listener.Stop();
        }

        private static void Print(string side, string name, string callback, string message)
        {
            Console.WriteLine(side + " " + name + " " + callback + (message == null ? "" : ": " + message));
        }
    }
}
