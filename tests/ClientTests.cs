/*
 * Tests the client library against a Node socket server started as a child process. The library's
 * log and the server's standard output are collected into one list. Each client callback is
 * counted in a field. Each test starts the server, connects through Connect, and polls with Wait
 * until a count or log line appears. Dispose kills the server after the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Xunit;

namespace CalneTix.Tests;

public class Client(ILogger logger, string server) : VeldatixSocketClientBase(logger, server, "secret");

// Each test starts the server stand-in on a free port and reads what the library and the server logged.
public class ClientTests : ILogEventSink, IDisposable
{
    /// <summary>
    /// The logger sink and the server's output-reading thread both write here, so Add and Logged
    /// take the lock.
    /// </summary>
    readonly List<string> log = new();
    readonly int port = FreePort();
    Process server;
    /// <summary>
    /// The client's callbacks increment these, and the Wait predicates on the test thread read
    /// them.
    /// </summary>
    int connected, disconnected, errors, reconnected;

    /// <summary>
    /// Renders each event as level then message, with strings unquoted by ":l", giving lines such
    /// as "Information Connected { Address = ...".
    /// </summary>
    static readonly MessageTemplateTextFormatter Format = new("{Level} {Message:l}");

    void ILogEventSink.Emit(LogEvent e)
    {
        var line = new StringWriter();
        Format.Format(e, line);
        Add(line.ToString());
    }

    void Add(string line) { lock (log) log.Add(line); }
    bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }
    /// <summary>
    /// Polls until the condition holds or the timeout passes, e.g. 10 seconds gives 10000 ms; a
    /// timeout fails the test.
    /// </summary>
    static void Wait(Func<bool> condition, int seconds = 10) => Assert.True(SpinWait.SpinUntil(condition, seconds * 1000));

    static int FreePort()
    {
        // Port 0 makes the OS choose a free port, and the listener is stopped to release it before
        // the server binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    void StartServer(string token = "secret")
    {
        // The relative path climbs four levels from the test output directory to the repository's
        // stubs folder.
        var info = new ProcessStartInfo("node", AppContext.BaseDirectory + "../../../../stubs/socket-server/server.js") { RedirectStandardOutput = true };
        info.Environment["PORT"] = port.ToString();
        info.Environment["ACCESS_TOKEN"] = token;
        server = Process.Start(info);
        server.OutputDataReceived += (_, e) => Add("server " + e.Data);
        server.BeginOutputReadLine();
        // A successful TCP connect shows the server is listening, so the client's first connect
        // attempt cannot arrive before the server is ready.
        Wait(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } });
    }

    Client Connect(Action onConnected = null)
    {
        // Routing the client's logger to this sink puts the library's log lines into the same list
        // as the server's output.
        var client = new Client(new LoggerConfiguration().WriteTo.Sink(this).CreateLogger(), "http://127.0.0.1:" + port)
        {
            ConnectedEvent = () => { connected++; onConnected?.Invoke(); },
            DisconnectedEvent = () => disconnected++,
            ErrorEvent = () => errors++,
            ReconnectedEvent = () => reconnected++,
        };
        client.Connect();
        return client;
    }

    void StopServer()
    {
        server.Kill();
        server.WaitForExit();
    }

    public void Dispose() => StopServer();

    [Fact]
    public void ConnectRaisesConnectedAndLogsTheServer()
    {
        StartServer();
        using var client = Connect();
        Wait(() => connected == 1);
        // Doubled braces produce a literal "{" inside the interpolated string.
        Assert.True(Logged($"Information Connected {{ Address = http://127.0.0.1:{port}/"));
    }

    [Fact]
    public async Task SendLogsTheValuesAndTheirEchoes()
    {
        StartServer();
        using var client = Connect();
        Wait(() => connected == 1);
        await client.SendAsync("greet", new { Name = "Ann" });
        await client.SendAsync("count", 5);
        Wait(() => Logged("On count => 5"));
        // "Send" lines show the value's ToString, while "On" lines show the echoed JSON.
        Assert.True(Logged("Send greet => { Name = Ann }") && Logged("Send count => 5") && Logged("On greet => {\"Name\":\"Ann\"}"));
    }

    [Fact]
    public void StoppedServerDisconnectsAndRestartedServerReconnects()
    {
        StartServer();
        using var client = Connect();
        Wait(() => connected == 1);
        StopServer();
        Wait(() => disconnected > 0);
        StartServer();
        Wait(() => reconnected == 1);
        Assert.True(Logged("Warning Reconnected"));
    }

    [Fact]
    public void ErrorsReachErrorEvent()
    {
        StartServer("other");
        // The server expects "other" but the client sends "secret", so the connection is refused;
        // the using block disposes this client before the server is replaced.
        using (Connect()) Wait(() => Logged("Error Error: Access token refused") && errors == 1);
        StopServer();
        StartServer();
        // An exception thrown by the connected handler is expected to become an error log and a
        // second ErrorEvent.
        using var client = Connect(() => throw new InvalidOperationException("handler failed"));
        Wait(() => Logged("Error Error: handler failed") && errors == 2);
        StopServer();
        // The longer wait leaves room for reconnection attempts to run out while the server stays
        // down.
        Wait(() => Logged("Error Error: Реконнект не удался") && errors == 3, 60);
    }

    [Fact]
    public void DisposeDisconnectsAndMayBeRepeated()
    {
        StartServer();
        var client = Connect();
        Wait(() => connected == 1);
        client.Dispose();
        Wait(() => Logged("client namespace disconnect"));
        // Disposing is expected to disconnect without raising DisconnectedEvent.
        Assert.Equal(0, disconnected);
        // A second Dispose must not throw.
        client.Dispose();
    }
}
