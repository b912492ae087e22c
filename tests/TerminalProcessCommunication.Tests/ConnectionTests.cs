/*
 * Checks a client and a terminal connector over loopback sockets. It covers new-connection reports
 * on both sides, message order, and which frame types reach which callback. It also checks that
 * sends naming another connector are refused, and how a connect to a port with no listener is
 * reported.
 */
using System.Net;
using System.Net.Sockets;
using Biz.Common.TerminalProcessCommunicationClient;
using ClassesDefinition;
using Xunit;

namespace TerminalProcessCommunication.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectReportsTheNewConnectionOnBothSides()
        {
            using (Link link = new Link())
            {
                // The client's reported name must match its Name property.
                Assert.Equal(link.Client.Name, Recorder.Next(link.ClientSide.NewConnections));
                Assert.NotNull(link.Client.Name);
                Assert.Equal(link.Terminal.Name, Recorder.Next(link.TerminalSide.NewConnections));
            }
        }

        [Fact]
        public void ClientMessagesReachTheTerminalInOrder()
        {
            using (Link link = new Link())
            {
                link.Client.Send("one");
                // Non-ASCII text must survive the round trip and keep its place between the other
                // two messages.
                link.Client.Send("שלום עולם");
                link.Client.Send("three");
                Assert.Equal("one", Recorder.Next(link.TerminalSide.Messages));
                Assert.Equal("שלום עולם", Recorder.Next(link.TerminalSide.Messages));
                Assert.Equal("three", Recorder.Next(link.TerminalSide.Messages));
            }
        }

        [Fact]
        public void MessageAndControlReachTheirCallbacksAndKeepAliveOrEmptyReachNone()
        {
            using (Link link = new Link())
            {
                // Keep-alive and empty messages go first, so if either reached a callback it would
                // come out of Next ahead of the later frames.
                link.Terminal.Send("Keep Alive!", null, TerminalProcessCommunicationMessage.MessageType.KeepAlive);
                link.Terminal.Send("");
                link.Terminal.Send("message");
                link.Terminal.Send("control", null, TerminalProcessCommunicationMessage.MessageType.Control);
                Assert.Equal("message", Recorder.Next(link.ClientSide.Messages));
                Assert.Equal("control", Recorder.Next(link.ClientSide.Controls));
                // Nothing may remain after the two expected items.
                Assert.Empty(link.ClientSide.Messages);
                Assert.Empty(link.ClientSide.Controls);
            }
        }

        [Fact]
        public void SendWithAnotherNameIsSkipped()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A raw peer receives the terminal's bytes directly, so each frame can be compared
            // byte for byte.
            using (TcpClient peer = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                // Null callbacks are enough here because nothing is received through the
                // connector.
                TerminalProcessCommunicationConnector terminal = new TerminalProcessCommunicationConnector(listener.AcceptTcpClient(), null, null, null, null);
                byte[] frame = new TerminalProcessCommunicationMessage.TcpMessage("to you").ToByteArray();
                Assert.True(terminal.Send("to you", terminal.Name));
                Assert.Equal(frame, Link.Read(peer, frame.Length));

                // Another connector's name makes Send return false without sending anything or
                // closing the connection.
                Assert.False(terminal.Send("skipped", "another connector"));
                Assert.True(terminal.IsAlive);
                Assert.True(terminal.Send("to you"));
                // This read returns the second "to you" frame rather than "skipped", which shows
                // no bytes were written for the refused send.
                Assert.Equal(frame, Link.Read(peer, frame.Length));
            }
            listener.Stop();
        }

        [Fact]
        public void ConnectFailureIsReportedAndLaterSendsAreDropped()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port with nothing listening, so Connect fails.
            listener.Stop();

            Recorder recorder = new Recorder();
            TerminalProcessCommunicationClient client = new TerminalProcessCommunicationClient(port,
                recorder.OnMessage, recorder.OnNewConnection, recorder.OnControl, recorder.OnError);
            client.Connect();
            // The failure arrives as an error carrying the exception text, with a null name.
            Assert.Contains("SocketException", Recorder.Next(recorder.Errors));
            Assert.Null(Recorder.Next(recorder.ErrorNames));
            client.Send("dropped");
            client.Close();
            // A failed connect reports no new connection.
            Assert.Empty(recorder.NewConnections);
        }
    }
}
