/*
 * Checks the byte layout of a frame built from one message.
 */
using System.Linq;
using ClassesDefinition;
using Xunit;

namespace TerminalProcessCommunication.Tests
{
    public class FrameTests
    {
        [Fact]
        public void FramesCarryTypeAndTheBodyLengthInCodePage1255Bytes()
        {
            // For "hi", the frame is a leading byte, a type byte of 0 for a plain message, the
            // body length "2" as a character, another byte, and then the body.
            Assert.Equal(new byte[] { 2, 0, (byte)'2', 3, (byte)'h', (byte)'i' },
                new TerminalProcessCommunicationMessage.TcpMessage("hi").ToByteArray());
            // A Control message puts 2 in the type byte.
            Assert.Equal(2, new TerminalProcessCommunicationMessage.TcpMessage("c", TerminalProcessCommunicationMessage.MessageType.Control).ToByteArray()[1]);

            byte[] hebrew = new TerminalProcessCommunicationMessage.TcpMessage("שלום").ToByteArray();
            Assert.Equal(new byte[] { 2, 0, (byte)'4', 3 }, hebrew.Take(4));
            // Four header bytes plus four body bytes give 8, one byte for each Hebrew letter.
            Assert.Equal(8, hebrew.Length);
        }
    }
}
