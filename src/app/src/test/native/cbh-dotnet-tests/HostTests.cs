/*
 * Each test runs a fresh copy of the built cbh-dotnet host from its own temp folder and plays both
 * of its peers: the extension, through the host's stdin and stdout with length-prefixed frames,
 * and the control app, as a named-pipe server whose name and token go into an "endpoint" file
 * beside the exe. The constructor copies the build outputs and Start launches the host with Origin
 * as its only argument. StartConnected writes the endpoint before Start, so the pipe is known when
 * the host starts. AppConnected checks the handshake order: the auth frame on the pipe, then
 * "connected" on stdout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test starts its own copy of the built host as the browser does and plays the control app.
public sealed class HostTests : IDisposable
{
    const int Timeout = 10000;
    const string Connected = "{\"t\":\"host\",\"state\":\"connected\"}";
    const string NoApp = "{\"t\":\"host\",\"state\":\"no-app\"}";
    const string Token = "to\"k\\en";  // a quote and a backslash, to check the escaping
    const string Origin = "chrome-extension://a\"b\\c/";
    /// <summary>
    /// The exact auth frame the host must send, with JSON escaping applied, so to"k\en becomes
    /// to\"k\\en and a"b\c becomes a\"b\\c.
    /// </summary>
    const string Auth = "{\"t\":\"auth\",\"role\":\"host\",\"token\":\"to\\\"k\\\\en\",\"origin\":\"chrome-extension://a\\\"b\\\\c/\"}";
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cbh-" + Guid.NewGuid().ToString("N"));
    readonly string _pipeName = "cbh-test-" + Guid.NewGuid().ToString("N");
    Process _host;

    public HostTests()
    {
        Directory.CreateDirectory(_dir);
        // Copies each file whose name up to its first dot is cbh-dotnet, such as cbh-dotnet.dll or
        // cbh-dotnet.runtimeconfig.json, so the host runs from _dir where the tests write the
        // endpoint.
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            if (Path.GetFileName(f).Split('.')[0] == "cbh-dotnet") File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
    }

    public void Dispose()
    {
        // _host is still null if a test failed before Start, and Kill can throw once the host has
        // exited; the empty catch covers both so the folder is still deleted.
        try { _host.Kill(); _host.WaitForExit(Timeout); } catch { }
        Directory.Delete(_dir, true);
    }

    void WriteEndpoint(string text) { File.WriteAllText(Path.Combine(_dir, "endpoint"), text); }

    NamedPipeServerStream Serve()
    {
        // Allows a single server instance and is asynchronous so that Accepts can bound the wait
        // for a client.
        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    void Start()
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(_dir, "cbh-dotnet"));
        psi.ArgumentList.Add(Origin);
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        _host = Process.Start(psi);
    }

    Stream Stdin { get { return _host.StandardInput.BaseStream; } }
    Stream Stdout { get { return _host.StandardOutput.BaseStream; } }

    static bool Accepts(NamedPipeServerStream server, int ms)
    {
        return server.WaitForConnectionAsync().Wait(ms);
    }

    static void WriteFrame(Stream s, byte[] body)
    {
        // BitConverter uses the machine's byte order, so a 5-byte body is prefixed by 05 00 00 00
        // on a little-endian machine.
        s.Write(BitConverter.GetBytes(body.Length), 0, 4);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    // Next frame's body, or null at end of stream; fails after Timeout.
    static byte[] ReadFrame(Stream s)
    {
        Task<byte[]> read = Task.Run(() =>
        {
            byte[] len = new byte[4];
            // With throwOnEndOfStream false, a stream closed before four length bytes yields null,
            // while a body cut short makes ReadExactly throw.
            if (s.ReadAtLeast(len, 4, false) < 4) return null;
            byte[] body = new byte[BitConverter.ToInt32(len, 0)];
            s.ReadExactly(body);
            return body;
        });
        // The read runs on a pool thread so that a silent host fails the test after Timeout
        // instead of hanging it.
        Assert.True(read.Wait(Timeout), "no frame in time");
        return read.Result;
    }

    static string ReadText(Stream s) { return Encoding.UTF8.GetString(ReadFrame(s)); }

    // Serves the pipe; returns the app's end once the host authenticated and the extension got "connected".
    NamedPipeServerStream AppConnected()
    {
        NamedPipeServerStream server = Serve();
        Assert.True(Accepts(server, Timeout), "host did not connect");
        Assert.Equal(Auth, ReadText(server));
        Assert.Equal(Connected, ReadText(Stdout));
        return server;
    }

    NamedPipeServerStream StartConnected()
    {
        WriteEndpoint(_pipeName + "\n" + Token + "\n");
        Start();
        return AppConnected();
    }

    [Fact]
    public void AuthLineCarriesTokenAndOriginThenConnected()
    {
        StartConnected().Dispose();
    }

    [Fact]
    public void ExtensionFramesReachAppVerbatim()
    {
        using NamedPipeServerStream server = StartConnected();
        byte[] json = Encoding.UTF8.GetBytes("{\"t\":\"ping\"}");
        byte[] raw = { 0, 0xff, (byte)'{', 10, 0x80 };
        WriteFrame(Stdin, json);
        WriteFrame(Stdin, raw);
        Assert.Equal(json, ReadFrame(server));
        Assert.Equal(raw, ReadFrame(server));
    }

    [Fact]
    public void AppFramesReachExtensionVerbatim()
    {
        using NamedPipeServerStream server = StartConnected();
        byte[] json = Encoding.UTF8.GetBytes("{\"t\":\"pong\",\"n\":1}");
        byte[] raw = { 0xfe, 0, 1, 2 };
        WriteFrame(server, json);
        WriteFrame(server, raw);
        Assert.Equal(json, ReadFrame(Stdout));
        Assert.Equal(raw, ReadFrame(Stdout));
    }

    [Fact]
    public void NoAppOnceThenConnectedAndReconnectsAfterDrop()
    {
        Start();
        Assert.Equal(NoApp, ReadText(Stdout));
        // Gives the host time to retry while no endpoint file exists; the next AppConnected then
        // expects "connected" and not a second no-app.
        Thread.Sleep(2500);  // past one retry without an app
        WriteEndpoint(_pipeName + "\n" + Token + "\n");
        AppConnected().Dispose();  // connected, no second no-app; then the app drops the pipe
        // Disposing the server dropped the pipe; the endpoint file still names it, so the host
        // reconnects once a new server instance is listening.
        Assert.Equal(NoApp, ReadText(Stdout));
        AppConnected().Dispose();  // the app accepts again: new auth line, connected
    }

    [Theory]
    [InlineData("", true, 0)]  // stdin closed: clean exit
    [InlineData("01000004", false, 1)]  // length 64 MiB + 1: refused before its body
    [InlineData("0a000000616263", true, 1)]  // frame cut short
    public void ExitCodeOnEndOfInput(string input, bool close, int code)
    {
        Start();
        // The hex is raw stdin bytes: 01000004 is length 0x04000001 = 67108865, and stdin stays
        // open so exit code 1 must come from the length check; 0a000000616263 announces 10 bytes
        // but sends only abc before closing.
        byte[] bytes = Convert.FromHexString(input);
        Stdin.Write(bytes, 0, bytes.Length);
        Stdin.Flush();
        if (close) Stdin.Close();
        Assert.True(_host.WaitForExit(Timeout), "host did not exit");
        Assert.Equal(code, _host.ExitCode);
    }

    [Theory]
    [InlineData("\n{0}\ntok\n")]  // first line empty
    [InlineData("{0}\n")]  // no token line
    public void BadEndpointGivesNoAppWithoutConnecting(string endpoint)
    {
        WriteEndpoint(string.Format(endpoint, _pipeName));
        using NamedPipeServerStream server = Serve();
        Start();
        Assert.Equal(NoApp, ReadText(Stdout));
        // Only shows that no connection came within 1.5 seconds of the no-app report.
        Assert.False(Accepts(server, 1500), "host connected");
    }
}
