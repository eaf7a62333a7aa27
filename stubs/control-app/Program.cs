using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// STAND-IN for the out-of-process control app, which is another program and not in this repo.
//
// args[0]: the folder of the host's exe. Writes "endpoint" there ("<pipe>\n<token>\n"), then serves
// that pipe one connection at a time: the first frame must be the host's auth line with our token;
// every later frame is printed and echoed back unchanged. Framing: 4-byte little-endian length + body.
// Ctrl+C ends it.

internal static class Program
{
    static void Main(string[] args)
    {
        string pipe = "cbh-control-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        File.WriteAllText(Path.Combine(args[0], "endpoint"), pipe + "\n" + token + "\n");
        Console.WriteLine("serving pipe " + pipe);
        while (true)
        {
            using (NamedPipeServerStream s = new NamedPipeServerStream(pipe, PipeDirection.InOut))
            {
                s.WaitForConnection();
                BinaryReader r = new BinaryReader(s);
                BinaryWriter w = new BinaryWriter(s);
                try
                {
                    string why = CheckAuth(ReadFrame(r), token);
                    if (why != null) { Console.WriteLine("refused: " + why); continue; }
                    while (true)
                    {
                        byte[] body = ReadFrame(r);
                        Console.WriteLine("frame: " + Encoding.UTF8.GetString(body));
                        w.Write(body.Length);                  // echo back unchanged
                        w.Write(body);
                        w.Flush();
                    }
                }
                catch (EndOfStreamException) { Console.WriteLine("host disconnected"); }
                catch (IOException e) { Console.WriteLine("dropped: " + e.Message); }
            }
        }
    }

    static byte[] ReadFrame(BinaryReader r)
    {
        int len = r.ReadInt32();                               // little-endian
        byte[] body = r.ReadBytes(len);
        if (body.Length < len) throw new EndOfStreamException();
        return body;
    }

    // Why the frame is not a valid auth line, or null when it is (then prints the origin).
    static string CheckAuth(byte[] frame, string token)
    {
        try
        {
            using (JsonDocument d = JsonDocument.Parse(frame))
            {
                JsonElement a = d.RootElement;
                if (Text(a, "t") != "auth") return "first frame is not an auth line";
                if (Text(a, "role") != "host") return "role is not host";
                if (Text(a, "token") != token) return "wrong token";
                Console.WriteLine("host connected, origin " + Text(a, "origin"));
                return null;
            }
        }
        catch (Exception e) { return "bad auth line: " + e.Message; }   // not JSON, not an object, a non-string field
    }

    static string Text(JsonElement o, string name)
    {
        JsonElement v;
        return o.TryGetProperty(name, out v) ? v.GetString() : null;
    }
}
