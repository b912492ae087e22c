using System.Linq;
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
                byte[] noise = new byte[] { (byte)'x', TerminalProcessCommunicationMessage.End, 0 };
                link.Raw.GetStream().Write(noise.Concat(new TerminalProcessCommunicationMessage.TcpMessage("after noise").ToByteArray()).ToArray());
                Assert.Equal("after noise", Recorder.Next(link.ClientSide.Messages));
            }
        }
    }
}
