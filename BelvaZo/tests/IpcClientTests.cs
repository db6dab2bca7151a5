/*
 * Tests the client side of the pipe round trip against an in-process server that plays the
 * service. ServePeer answers a fixed number of connections on a background task and records each
 * raw request line. The first test then checks both the exact wire text sent and the reply decoded
 * from the peer's answer. The second test checks that both round-trip calls return null when
 * nothing is listening.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;
using Message = BelvaZo.IPC.Message;

namespace BelvaZo.Tests
{
    // All pipe tests live here: they share the pipe name
    public class IpcClientTests
    {
        // The name is private in IPC
        private const string IPC_PIPE_NAME = "com.belvazo.windows.ipc.1967202821";

        // Plays the service's side for the given number of connections: echoes the
        // request with a code and the request's arguments reversed
        private static Task<string[]> ServePeer(NamedPipeServerStream pipe, int connections)
        {
            // Runs on the thread pool because WaitForConnection and ReadLine block, and the test
            // thread must stay free to make the client calls.
            return Task.Run(() =>
            {
                var requests = new string[connections];
                for (int i = 0; i < connections; i++)
                {
                    pipe.WaitForConnection();
                    requests[i] = new StreamReader(pipe).ReadLine();
                    Message msg = Message.StringToMessage(requests[i]);
                    System.Array.Reverse(msg.cmdArgs);
                    msg.PopulateResponse(Constants.ERR_NOTEXIST, msg.cmdArgs);
                    var sw = new StreamWriter(pipe);
                    sw.WriteLine(Message.MessageToString(msg));
                    sw.Flush();
                    // The pipe allows one instance, so it must be disconnected before the next
                    // WaitForConnection can accept the second client.
                    pipe.Disconnect();
                }
                return requests;
            });
        }

        [Fact]
        public async Task RoundTripReturnsThePeersAnswer()
        {
            using (var pipe = new NamedPipeServerStream(IPC_PIPE_NAME, PipeDirection.InOut, 1))
            {
                // Two connections are served, one for the async call and one for the sync call, in
                // that order.
                Task<string[]> peer = ServePeer(pipe, 2);
                var ipc = new IPC(false);

                Message async = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_REGISTER, new[] { "jo@example.com", "x" }, 5000);
                Message sync = ipc.client_DoRoundTrip(new Message(IPC.IPC_CMD_WDE_INFO, new[] { "285714", "y" }), 5000);

                // Awaiting the peer completes only after both connections were served. It also
                // yields the request lines in arrival order.
                Assert.Equal(new[] { "1003;jo@example.com;x=987654321", "1006;285714;y=987654321" }, await peer);
                Assert.Equal(IPC.IPC_CMD_REGISTER, async.cmd);
                Assert.Equal(Constants.ERR_NOTEXIST, async.responseCode);
                Assert.Equal(new[] { "x", "jo@example.com" }, async.responseArgs);
                Assert.Equal(IPC.IPC_CMD_WDE_INFO, sync.cmd);
                Assert.Equal(new[] { "y", "285714" }, sync.responseArgs);
            }
        }

        [Fact]
        public async Task RoundTripWithNothingListeningReturnsNull()
        {
            var ipc = new IPC(false);

            // A 500 ms timeout keeps the test short; with no server, both the async and sync forms
            // must give null rather than throw.
            Assert.Null(await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_ISREGISTERED, null, 500));
            Assert.Null(ipc.client_DoRoundTrip(new Message(IPC.IPC_CMD_ISREGISTERED), 500));
        }
    }
}
