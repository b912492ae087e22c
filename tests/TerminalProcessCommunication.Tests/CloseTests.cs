using Xunit;

namespace TerminalProcessCommunication.Tests
{
    public class CloseTests
    {
        [Fact]
        public void ClosingReportsOnBothSidesAndLeavesTheProcessRunning()
        {
            // The receive thread may be inside Poll or between two calls when the socket closes, so
            // the close is done several times to meet both.
            for (int i = 0; i < 10; i++)
            {
                using (Link link = new Link())
                {
                    link.Client.Close();
                    // The second report is the client's receive thread seeing the close.
                    Assert.Equal("Connector is closing!!!", Recorder.Next(link.ClientSide.Errors));
                    Assert.Equal("Connector is closing!!!", Recorder.Next(link.ClientSide.Errors));
                    Assert.Equal("Connector is closing!!!", Recorder.Next(link.TerminalSide.Errors));
                    Assert.False(link.Terminal.IsAlive);
                }
            }
        }

        [Fact]
        public void AMessageSentJustBeforeTheTerminalClosesArrives()
        {
            using (Link link = new Link())
            {
                link.Terminal.Send("last");
                link.Terminal.Close();
                Assert.Equal("last", Recorder.Next(link.ClientSide.Messages));
            }
        }
    }
}
