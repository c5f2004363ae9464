/*
 * The plugin interface's command clients against a loopback peer, made through
 * CommandClientFactory as a program gets them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;
using UniversalDataRouter.Plugin.Interface.CommandClients;
using UniversalDataRouter.Plugin.Interface.CommandClients.Serial;
using UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp;
using Xunit;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// Each TCP test starts a listener on a loopback port that the system picks and runs Peer
    /// beside the client, so what the client wrote can be compared with what the peer recorded
    /// after the client is closed.
    /// </summary>
    public class CommandClientTests
    {
        /// <summary>
        /// An endpoint derived from ConnectionEndpointBase that is neither TCP/IP nor serial, so
        /// the factory has no client type to make for it.
        /// </summary>
        private class OtherEndpoint : ConnectionEndpointBase
        {
        }

        /// <summary>
        /// Accepts one client and reads until the received text ends with the given text; then
        /// writes the reply, or closes the connection when the reply is null.
        /// </summary>
        private static Task<string> Peer(TcpListener listener, string until, string reply)
        {
            // The peer runs on a pool thread so that the test thread can drive the client at the
            // same time; callers join it through Result or Wait.
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var received = string.Empty;
                    var buffer = new byte[256];
                    // Text is gathered as ASCII across reads, because one request may arrive split
                    // over several reads or several requests in one read.
                    while (!received.EndsWith(until))
                    {
                        var count = stream.Read(buffer, 0, buffer.Length);
                        // A read of zero bytes means the client closed its side; without the
                        // break, EndsWith would stay false and the loop would never end.
                        if (count == 0) break;
                        received += Encoding.ASCII.GetString(buffer, 0, count);
                    }
                    if (reply != null)
                    {
                        var data = Encoding.ASCII.GetBytes(reply);
                        stream.Write(data, 0, data.Length);
                        // This read holds the connection open until the client sends more or
                        // closes, so the reply can still be read; whatever it gets is dropped and
                        // not added to the returned text.
                        stream.Read(buffer, 0, buffer.Length);
                    }
                    return received;
                }
            });
        }

        private static TcpListener StartListener()
        {
            // Port 0 lets the system choose a free port, which the tests read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        [Fact]
        public void TcpClient_SendsCommandsAndQueries_AndReturnsTheReplyUpToTheTerminator()
        {
            var listener = StartListener();
            // The reply has text after its "\n", and the query must give only "1.23", the part
            // before the first terminator; the peer waits for "VALUE?\n", so the command and the
            // query both reach it before it answers.
            var peer = Peer(listener, "VALUE?\n", "1.23\nrest");
            using (var client = CommandClientFactory.CreateClient(new TcpIpEndpoint("localhost", ((IPEndPoint)listener.LocalEndpoint).Port) { ConnectionTimeout = 3000 }))
            {
                client.Connect();
                Assert.True(client.IsConnected);
                client.ExecuteCommand("RESET");
                Assert.Equal("1.23", client.ExecuteQuery("VALUE?"));
                client.Disconnect();
            }
            // Each request arrives with "\n" appended, the endpoint's request terminator when none
            // is set.
            Assert.Equal("RESET\nVALUE?\n", peer.Result);
            listener.Stop();
        }

        [Fact]
        public void TcpClient_GivesNull_WhenThePeerClosesBeforeReplying()
        {
            var listener = StartListener();
            // The peer waits for the request's "\n" and then closes without replying, so the
            // client meets the end of the stream before any "\r\n" and the query gives null.
            var endpoint = new TcpIpEndpoint("localhost", ((IPEndPoint)listener.LocalEndpoint).Port) { ConnectionTimeout = 3000, ResponseTerminationSequence = "\r\n" };
            var peer = Peer(listener, "\n", null);
            using (var client = CommandClientFactory.CreateClient(endpoint))
            {
                client.Connect();
                Assert.Null(client.ExecuteQuery("VALUE?"));
            }
            // Joining the peer first lets its accept and read finish before the listener is
            // stopped.
            peer.Wait();
            listener.Stop();
        }

        [Fact]
        public void SerialClient_OnAMissingPort_StaysUnconnectedAndGivesNull()
        {
            // Connect on a port that does not exist must not throw; the client stays unconnected,
            // queries give null and Disconnect also does not throw.
            using (var client = CommandClientFactory.CreateClient(new SerialEndpoint("/dev/no-such-port", 9600, Parity.None, 8, StopBits.One)))
            {
                client.Connect();
                Assert.False(client.IsConnected);
                Assert.Null(client.ExecuteQuery("VALUE?"));
                client.Disconnect();
            }
        }

        [Fact]
        public void Factory_GivesNullForAnEndpointItDoesNotKnow()
        {
            // An unknown endpoint type and a null endpoint both give null rather than an
            // exception.
            Assert.Null(CommandClientFactory.CreateClient(new OtherEndpoint()));
            Assert.Null(CommandClientFactory.CreateClient(null));
        }

        [Fact]
        public void Endpoint_KeepsTerminatorsAndTimeouts_OnBadInput()
        {
            // Zero and negative timeouts, an empty terminator and a null terminator are not taken;
            // each ends as 500 or "\n".
            var endpoint = new TcpIpEndpoint("localhost", 1) { ReadTimeout = 0, WriteTimeout = -5, ConnectionTimeout = -2, RequestTerminationSequence = "" };
            endpoint.ResponseTerminationSequence = null;
            Assert.Equal(500, endpoint.ReadTimeout);
            Assert.Equal(500, endpoint.WriteTimeout);
            Assert.Equal(500, endpoint.ConnectionTimeout);
            Assert.Equal("\n", endpoint.RequestTerminationSequence);
            Assert.Equal("\n", endpoint.ResponseTerminationSequence);

            // -1 is accepted as a read timeout although 0 and -5 are not, and a nonempty
            // terminator such as "\r" replaces the one before.
            endpoint.ReadTimeout = -1;
            endpoint.RequestTerminationSequence = "\r";
            Assert.Equal(-1, endpoint.ReadTimeout);
            Assert.Equal("\r", endpoint.RequestTerminationSequence);
        }
    }
}
