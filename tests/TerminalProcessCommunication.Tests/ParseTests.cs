/*
 * Checks that the client rebuilds messages from raw bytes correctly when bytes that do not start a
 * frame come first, and when frames are longer than one read or split across writes.
 */
using System.Linq;
using System.Threading;
using ClassesDefinition;
using Xunit;

namespace TerminalProcessCommunication.Tests
{
    public class ParseTests
    {
        [Fact]
        public void BytesBeforeAStartAreDropped()
        {
            using (Link link = new Link(false))
            {
                // The noise contains the End byte, but it comes before any start byte, so none of
                // it is delivered.
                byte[] noise = new byte[] { (byte)'x', TerminalProcessCommunicationMessage.End, 0 };
                link.Raw.GetStream().Write(noise.Concat(new TerminalProcessCommunicationMessage.TcpMessage("after noise").ToByteArray()).ToArray());
                Assert.Equal("after noise", Recorder.Next(link.ClientSide.Messages));
            }
        }

        [Fact]
        public void AFrameSplitInsideItsBodyArrivesOnce()
        {
            using (Link link = new Link())
            {
                // Longer than one 4096-byte read.
                string longMessage = new string('x', 10000);
                // The short messages around the long one show that the long frame neither merges
                // with its neighbours nor arrives twice.
                link.Client.Send("hello");
                link.Client.Send(longMessage);
                link.Client.Send("after");
                Assert.Equal("hello", Recorder.Next(link.TerminalSide.Messages));
                Assert.Equal(longMessage, Recorder.Next(link.TerminalSide.Messages));
                Assert.Equal("after", Recorder.Next(link.TerminalSide.Messages));
            }

            using (Link link = new Link(false))
            {
                byte[] frame = new TerminalProcessCommunicationMessage.TcpMessage("split body").ToByteArray();
                // The test relies on these 8 bytes ending partway through the body of this frame.
                link.Raw.GetStream().Write(frame, 0, 8);
                // Long enough for the first part to be parsed on its own.
                Thread.Sleep(1500);
                // The rest of the body and a whole second frame arrive in one write, so both must
                // be separated correctly.
                link.Raw.GetStream().Write(frame.Skip(8).Concat(new TerminalProcessCommunicationMessage.TcpMessage("next").ToByteArray()).ToArray());
                Assert.Equal("split body", Recorder.Next(link.ClientSide.Messages));
                Assert.Equal("next", Recorder.Next(link.ClientSide.Messages));
            }
        }
    }
}
