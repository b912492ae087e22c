/*
 * Checks that a client created with keep-alive enabled sends a keep-alive frame once it has been
 * idle long enough.
 */
using System;
using System.Diagnostics;
using ClassesDefinition;
using Xunit;

namespace TerminalProcessCommunication.Tests
{
    public class KeepAliveTests
    {
        [Fact]
        public void AnIdleClientSendsKeepAliveAfterThirtySeconds()
        {
            Stopwatch idle = Stopwatch.StartNew();
            // The raw socket stands in for the terminal, so the exact bytes the client sends can
            // be read.
            using (Link link = new Link(false, true))
            {
                byte[] frame = new TerminalProcessCommunicationMessage.TcpMessage("Keep Alive!", TerminalProcessCommunicationMessage.MessageType.KeepAlive).ToByteArray();
                // The 60-second timeout leaves room beyond the 30-second idle period.
                Assert.Equal(frame, Link.Read(link.Raw, frame.Length, 60000));
                Assert.True(idle.Elapsed > TimeSpan.FromSeconds(30));
            }
        }
    }
}
