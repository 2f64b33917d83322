/*
 * STAND-IN for the Discord desktop client, which this machine lacks. It listens on the pipe
 * discord-ipc-0 the way the client does, prints each frame's opcode and JSON on one line, answers
 * the handshake with a READY dispatch and each SET_ACTIVITY with the activity it was sent, and
 * waits for the next client once one goes away. It checks no client id.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace DiscordStandIn {
    static class Program {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static void Main() {
            while (true) {
                using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1)) {
                    pipe.WaitForConnection();
                    Console.WriteLine("client connected");
                    // A broken pipe or a frame that is not what DiscordRpc sends ends this client only.
                    try { while (Serve(pipe)) { } } catch (Exception ex) { Console.WriteLine(ex.Message); }
                    Console.WriteLine("client gone");
                }
            }
        }

        // Reads one frame and answers it; false once the client has closed the pipe.
        static bool Serve(NamedPipeServerStream pipe) {
            byte[] header = Read(pipe, 8);
            if (header == null) return false;
            byte[] body = Read(pipe, BitConverter.ToInt32(header, 4));
            if (body == null) return false;
            int op = BitConverter.ToInt32(header, 0);
            string json = Encoding.UTF8.GetString(body);
            Console.WriteLine(op + " " + json);
            if (op == 0) {
                Write(pipe, 1, @"{""cmd"":""DISPATCH"",""evt"":""READY"",""data"":{""v"":1}}");
            } else if (op == 1) {
                var request = (Dictionary<string, object>)Json.DeserializeObject(json);
                var args = (Dictionary<string, object>)request["args"];
                Write(pipe, 1, Json.Serialize(new Dictionary<string, object> {
                    { "cmd", request["cmd"] }, { "nonce", request["nonce"] }, { "data", args["activity"] }
                }));
            }
            return true;
        }

        static byte[] Read(NamedPipeServerStream pipe, int count) {
            byte[] buffer = new byte[count];
            for (int got = 0, n; got < count; got += n) {
                n = pipe.Read(buffer, got, count - got);
                if (n <= 0) return null;
            }
            return buffer;
        }

        static void Write(NamedPipeServerStream pipe, int op, string json) {
            byte[] body = Encoding.UTF8.GetBytes(json);
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
        }
    }
}
