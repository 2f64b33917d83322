/*
 * Keeps a Discord rich-presence activity set while the app runs. Start arms a timer whose Tick,
 * under the shared gate, either refreshes the activity on the open pipe or, when there is no pipe
 * or the refresh fails, drops it and calls Connect to probe the pipe indices, shake hands and send
 * the first activity. Send writes one frame and Receive reads one reply through ReadExactly. Every
 * failure ends in Drop, so the next tick starts over, and Dispose stops the timer and closes the
 * pipe under the same gate.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalleRia {
    // Discord rich presence, spoken straight to the Discord desktop client over its IPC pipe
    // (\\.\pipe\discord-ipc-0..9). The protocol is frames of [int32 opcode][int32 length][UTF-8 JSON]
    // over a named pipe, driven as simple background I/O on a timer thread.
    sealed class DiscordRpc : IDisposable {
        const string ClientId = "YOUR_DISCORD_APPLICATION_ID";
        const string Details  = "The game engine for Branezo/blockworlds.example!";

        /// <summary>
        /// Fixed once per instance, so every activity sent across reconnects reports the same start
        /// and Discord's elapsed time does not reset.
        /// </summary>
        readonly long startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Serialises everything that touches the pipe. Tick() on the timer thread, Dispose() on the
        // form's, so every touch of pipe/timer/disposed has to hold this first.
        readonly object gate = new object();

        NamedPipeClientStream pipe;
        Timer timer;
        bool disposed;

        public void Start() {
            // Due now, then every 15 seconds until Dispose() stops it.
            timer = new Timer(delegate { Tick(); }, null, 0, 15000);
        }

        void Tick() {
            // A tick that cannot take the gate at once is skipped until the next interval rather
            // than queued.
            if (!Monitor.TryEnter(gate)) return;
            try {
                if (disposed) return;
                if (pipe != null) {
                    // SET_ACTIVITY is idempotent: re-sending it with the same details and timestamps
                    // is harmless while Discord still holds our connection.
                    if (Send(1, ActivityJson()) && Receive(3000)) return;
                    // Reached when the refresh could not be written or the reply failed or was
                    // CLOSE; the stale pipe is discarded and Connect runs in this same tick.
                    Drop();
                }
                Connect();
            } catch {
                Drop();
            } finally {
                Monitor.Exit(gate);
            }
        }

        void Connect() {
            // Stops at the first index that accepts within 150 ms; when all ten refuse, a tick can
            // spend up to about 1.5 s here.
            for (int i = 0; i < 10 && pipe == null; i++) {
                var candidate = new NamedPipeClientStream(".", @"discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                try {
                    candidate.Connect(150);
                    pipe = candidate;
                } catch {
                    candidate.Dispose();
                }
            }
            if (pipe == null) return;                       // Discord is not running; next tick tries again

            // A frame that times out, fails or comes back as a CLOSE drops the connection, so the
            // next tick starts over with a fresh handshake.
            if (!Send(0, @"{""v"":1,""client_id"":""" + ClientId + @"""}") || !Receive(5000)) { Drop(); return; }
            if (!Send(1, ActivityJson()) || !Receive(5000)) { Drop(); return; }
        }

        string ActivityJson() {
            // Built by plain concatenation, so Details must contain no quote or backslash; a fresh
            // nonce is generated on every call.
            int pid = Process.GetCurrentProcess().Id;
            return @"{""cmd"":""SET_ACTIVITY"",""args"":{""pid"":" + pid +
                @",""activity"":{""details"":""" + Details + @""",""timestamps"":{""start"":" + startedAt +
                @"},""instance"":false}},""nonce"":""" + Guid.NewGuid().ToString("N") + @"""}";
        }

        bool Send(int op, string json) {
            try {
                byte[] data = Encoding.UTF8.GetBytes(json);
                // BitConverter writes the two header ints in machine byte order; for opcode 1 with
                // a 20-byte payload the frame is 8 + 20 = 28 bytes.
                byte[] frame = new byte[8 + data.Length];
                BitConverter.GetBytes(op).CopyTo(frame, 0);
                BitConverter.GetBytes(data.Length).CopyTo(frame, 4);
                data.CopyTo(frame, 8);
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
                return true;
            } catch {
                return false;
            }
        }

        // Reads the next frame's header and payload, rejecting anything over 1 MiB. A CLOSE frame
        // means Discord has shut our connection and it is as good as a dropped pipe.
        bool Receive(int timeoutMs) {
            try {
                byte[] header = ReadExactly(8, timeoutMs);
                if (header == null) return false;
                int op  = BitConverter.ToInt32(header, 0);
                int len = BitConverter.ToInt32(header, 4);
                // The limit is 1 << 20 = 1,048,576 bytes; the payload is read only to consume it
                // and is never parsed.
                if (len < 0 || len > 1 << 20) return false;
                if (len > 0 && ReadExactly(len, timeoutMs) == null) return false;
                return op != 2;                             // 2 is CLOSE
            } catch {
                return false;
            }
        }

        byte[] ReadExactly(int n, int timeoutMs) {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n) {
                // Each chunk gets its own timeoutMs wait, and a result of zero means the other end
                // closed the pipe.
                Task<int> read = pipe.ReadAsync(buf, got, n - got);
                if (!read.Wait(timeoutMs) || read.Result <= 0) return null;
                got += read.Result;
            }
            return buf;
        }

        // Drops the connection and closes the stream, which is what looks like a Discord restart
        // from our side: the next Tick sees pipe == null and reconnects.
        void Drop() {
            try { pipe?.Dispose(); } catch {}
            // Cleared even when Dispose threw, so Tick's pipe != null check never finds a closed
            // stream.
            pipe = null;
        }

        public void Dispose() {
            // Taken before the timer is disposed so a Tick already in flight cannot reconnect the
            // pipe this is about to close.
            lock (gate) {
                disposed = true;
                timer?.Dispose();
                Drop();
            }
        }
    }
}
