using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

// Native-messaging host stub.
//
// The browser starts this exe for the extension; it is the named-pipe CLIENT of the
// out-of-process control app, which runs the pipe SERVER.
//
//  - endpoint file (beside this exe, "<pipe>\n<token>\n"): pipe name + auth token.
//  - The optional first argument is the caller's origin, sent in the auth line.
//  - The stub connects to the pipe, authenticates and relays length-prefixed frames both
//    ways, using the 4-byte-length native-messaging framing on stdio.
//
//  OPAQUE RELAY: all browser->app bytes are forwarded VERBATIM and all app->extension bytes
//  pass through verbatim; nothing is interpreted here. The only output the stub composes
//  itself is the status notification {"t":"host","state":...} ("connected" / "no-app").
//  On app disconnect the stub reports "no-app" and keeps trying to reconnect; it exits when
//  the extension closes stdin.

internal static class Program
{
    // Upper bound for a single frame (64 MiB). The relay still NEVER interprets frames.
    const int MaxFrame = 64 * 1024 * 1024;
    static readonly object OutLock = new object();   // extension-bound writers only
    static readonly object PipeLock = new object();  // serializes every pipe write: auth + relay
    static Stream _stdout;                           // stdout stream; extension ONLY
    static string _origin = "";
    static volatile NamedPipeClientStream _pipe;

    static int Main(string[] args)
    {
        // args[0]: the caller's origin -> auth origin field (empty when absent).
        if (args.Length > 0) _origin = args[0];
        Stream stdin = Console.OpenStandardInput();
        _stdout = Console.OpenStandardOutput();

        // pipe relay on its own thread: (re)connect, auth, relay app->console until break
        Thread t = new Thread(PipeLoop);
        // A background thread does not keep the process alive, so returning from Main ends it even
        // while this loop sleeps or blocks.
        t.IsBackground = true;
        t.Name = "pipe";
        t.Start();

        // console->pipe on the main thread; exits when the native-messaging pipe closes.
        while (true)
        {
            byte[] body;
            try { body = ReadFrame(stdin); }
            catch { return 1; }
            if (body == null) return 0;                // clean EOF
            // Read once into a local so the null check and the write use the same pipe while the
            // pipe thread may swap it. Frames arriving with no connected app are discarded.
            NamedPipeClientStream p = _pipe;
            if (p != null)
            {
                try { lock (PipeLock) WriteFrame(p, body); }
                catch { Drop(p); }                     // dropped; the pipe loop reconnects
            }
        }
    }

    static void PipeLoop()
    {
        // Keeps "no-app" from being resent on every 2-second retry. It is set again after a
        // disconnect, so the failed reconnects that follow stay quiet.
        bool announced = false;
        while (true)
        {
            string token;
            NamedPipeClientStream p = TryConnect(out token);
            if (p == null)                             // no live app
            {
                if (!announced) { ToExtension("{\"t\":\"host\",\"state\":\"no-app\"}"); announced = true; }
                Thread.Sleep(2000);
                continue;
            }
            try
            {
                string auth = "{\"t\":\"auth\",\"role\":\"host\",\"token\":\"" + Json(token)
                            + "\",\"origin\":\"" + Json(_origin) + "\"}";
                lock (PipeLock) WriteFrame(p, Encoding.UTF8.GetBytes(auth));
                // Published only after the auth frame is written, so the main thread never relays
                // a browser frame onto this pipe ahead of the auth line.
                _pipe = p;
                announced = false;
                ToExtension("{\"t\":\"host\",\"state\":\"connected\"}");
                while (true)
                {
                    byte[] body = ReadFrame(p);
                    if (body == null) break;           // app dropped the pipe
                    // The lock keeps the length prefix and body of one frame together against
                    // status writes.
                    lock (OutLock) WriteFrame(_stdout, body); // relay VERBATIM
                }
            }
            catch { }
            Drop(p);
            ToExtension("{\"t\":\"host\",\"state\":\"no-app\"}");
            announced = true;
            Thread.Sleep(500);                         // benign reconnect spin bound
        }
    }

    static NamedPipeClientStream TryConnect(out string token)
    {
        token = null;
        // endpoint file beside this exe: line 1 pipe name, line 2 token.
        string[] lines;
        try
        {
            lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoint"), Encoding.UTF8);
        }
        catch { return null; }                          // no endpoint file
        if (lines.Length < 2 || lines[0].Trim().Length == 0) return null;
        token = lines[1].Trim();
        NamedPipeClientStream p = new NamedPipeClientStream(".", lines[0].Trim(),
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try { p.Connect(1000); return p; }              // stale/missing pipe -> retry later
        catch { p.Dispose(); return null; }
    }

    static void Drop(NamedPipeClientStream p)
    {
        // Clears the shared pipe only if it is still this instance, so a late Drop of an old pipe
        // cannot discard a newer connection.
        if (ReferenceEquals(_pipe, p)) _pipe = null;
        try { p.Dispose(); } catch { }
    }

    static void ToExtension(string json)
    {
        try { lock (OutLock) WriteFrame(_stdout, Encoding.UTF8.GetBytes(json)); }
        catch { }
    }

    static byte[] ReadFrame(Stream s)
    {
        byte[] lenb = new byte[4];
        if (!ReadExactly(s, lenb, 4, true)) return null;
        int len = BitConverter.ToInt32(lenb, 0);        // little-endian (x86/arm64 .NET)
        // Lengths at or above 2^31 decode as negative here and are rejected along with anything
        // over MaxFrame.
        if (len < 0 || len > MaxFrame) throw new InvalidDataException("frame too large");
        byte[] body = new byte[len];
        if (!ReadExactly(s, body, len, false)) throw new EndOfStreamException();
        return body;
    }

    static bool ReadExactly(Stream s, byte[] buf, int count, bool eofOk)
    {
        int got = 0;
        while (got < count)
        {
            int r = s.Read(buf, got, count - got);
            if (r == 0)
            {
                // End of stream counts as clean only before the first byte of a length prefix. A
                // partial prefix or a short body throws instead.
                if (got == 0 && eofOk) return false;
                throw new EndOfStreamException();
            }
            got += r;
        }
        return true;
    }

    static void WriteFrame(Stream s, byte[] body)
    {
        byte[] lenb = BitConverter.GetBytes(body.Length);
        s.Write(lenb, 0, 4);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    // Minimal JSON string escape for the values embedded in the auth line.
    static string Json(string v)
    {
        StringBuilder sb = new StringBuilder(v.Length);
        foreach (char c in v)
        {
            if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
            else if (c < 0x20) { sb.AppendFormat("\\u{0:x4}", (int)c); }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
