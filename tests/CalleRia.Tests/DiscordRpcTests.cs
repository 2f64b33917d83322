/*
 * Plays the Discord side of the local IPC pipe so that a real DiscordRpc client can be checked end
 * to end. Frames go both ways as a four-byte opcode and a four-byte body length, in the machine's
 * byte order, followed by that many bytes of UTF-8 JSON. The single fact reads the handshake and
 * the first SET_ACTIVITY, then answers the later refresh with opcode 2 and expects a fresh
 * handshake on the second listener. Disposing the client must then close that pipe.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace CalleRia.Tests {
    public class DiscordRpcTests {
        [Fact]
        public void SetsPresenceAndReconnectsAfterClose() {
            // Both server instances exist before Start, so the reconnect finds the second one
            // waiting while the first is still open.
            using (var first = Listen())
            using (var second = Listen())
            using (var rpc = new DiscordRpc()) {
                rpc.Start();
                Assert.True(first.WaitForConnectionAsync().Wait(5000));
                Assert.Equal(0, Read(first, 5000, out string handshake));
                Assert.Contains(@"""client_id"":""YOUR_DISCORD_APPLICATION_ID""", handshake);
                Write(first, 1, "{}");
                Assert.Equal(1, Read(first, 5000, out string activity));
                Assert.Contains(@"""cmd"":""SET_ACTIVITY""", activity);
                Assert.Contains(@"""pid"":" + Process.GetCurrentProcess().Id + ",", activity);
                Assert.Contains(@"""details"":""The game engine for Branezo/blockworlds.example!""", activity);
                Assert.Matches(@"""timestamps"":\{""start"":\d+\}", activity);
                Write(first, 1, "{}");

                // The refresh 15 s later is answered with CLOSE, and the same tick shakes hands again.
                Assert.Equal(1, Read(first, 20000, out string refresh));
                Assert.Contains(@"""cmd"":""SET_ACTIVITY""", refresh);
                Write(first, 2, "{}");
                Assert.True(second.WaitForConnectionAsync().Wait(5000));
                Assert.Equal(0, Read(second, 5000, out handshake));

                rpc.Dispose();
                // A Read of -1 means zero bytes came back, so Dispose must have closed the
                // client's end of the second pipe.
                Assert.Equal(-1, Read(second, 5000, out string _));
            }
        }

        static NamedPipeServerStream Listen() {
            // Two instances allow the two listeners above. Asynchronous mode lets
            // WaitForConnectionAsync and ReadAsync be waited on with a timeout, so a silent client
            // fails the test instead of hanging it.
            return new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // Returns the frame's opcode, or -1 once the client has closed the pipe.
        static int Read(NamedPipeServerStream pipe, int timeoutMs, out string json) {
            json = null;
            byte[] header = Exactly(pipe, 8, timeoutMs);
            if (header == null) return -1;
            json = Encoding.UTF8.GetString(Exactly(pipe, BitConverter.ToInt32(header, 4), timeoutMs));
            return BitConverter.ToInt32(header, 0);
        }

        static byte[] Exactly(NamedPipeServerStream pipe, int count, int timeoutMs) {
            byte[] buffer = new byte[count];
            for (int got = 0; got < count; ) {
                var read = pipe.ReadAsync(buffer, got, count - got);
                // A read that gets nothing in time fails the assertion, so a missing frame cannot
                // block the test run.
                Assert.True(read.Wait(timeoutMs), "no frame in time");
                if (read.Result == 0) return null;
                got += read.Result;
            }
            return buffer;
        }

        static void Write(NamedPipeServerStream pipe, int op, string json) {
            byte[] body = Encoding.UTF8.GetBytes(json);
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
        }
    }
}
