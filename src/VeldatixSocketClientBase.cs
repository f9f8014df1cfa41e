/*
 * Wraps a Socket.IO client that authenticates by putting an access token in the query string. It
 * logs every sent and received event through Serilog and forwards connection changes to Action
 * callbacks set by the caller. The constructor builds and configures the client and wires the
 * library's events to private handlers. Each handler invokes the matching callback and logs. The
 * constructor does not connect, so Connect must be called to start. Dispose clears the callbacks
 * and blocks until the disconnect finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;
using SocketIOClient;
using SocketIOClient.Newtonsoft.Json;
using SocketIOClient.Transport;

namespace CalneTix;

public abstract class VeldatixSocketClientBase : IVeldatixSocketClientBase, IDisposable
{
    public ILogger Logger { get; set; }
    public SocketIO SocketClient { get; set; }
    public string SocketServer { get; private set; }
    public string AccessToken { get; private set; }
        
    public Action ConnectedEvent { get; set; }
    public Action DisconnectedEvent { get; set; }
    public Action ErrorEvent { get; set; }
    public Action ReconnectedEvent { get; set; }
        
    protected VeldatixSocketClientBase(ILogger logger, string socketServer, string accessToken)
    {
        Logger = logger;
        SocketServer = socketServer;
        AccessToken = accessToken;

        // Reconnection waits between 1 and 5 seconds for at most 10 attempts, and EIO = 3 selects
        // Engine.IO protocol version 3.
        var options = new SocketIOOptions
        {
            Path = "/socket.io",
            Query = new Dictionary<string, string>
            {
                { "access_token", accessToken }
            },
            Transport = TransportProtocol.WebSocket,
            Reconnection = true,
            ReconnectionDelay = TimeSpan.FromSeconds(1).TotalMilliseconds,
            ReconnectionDelayMax = (int)TimeSpan.FromSeconds(5).TotalMilliseconds,
            ConnectionTimeout = TimeSpan.FromSeconds(5),
            ReconnectionAttempts = 10,
            EIO = 3,
        };

        SocketClient = new SocketIO(socketServer, options) { JsonSerializer = new NewtonsoftJsonSerializer() };
        SocketClient.OnAny(OnAny);
        SocketClient.OffAny(OffAny);
        SocketClient.OnDisconnected += (_, _) => OnDisconnected();
        SocketClient.OnReconnected += (_, _) => OnReconnected();
        // A final failed reconnect is reported as an error, while each individual reconnect error
        // is reported as a disconnect.
        SocketClient.OnReconnectFailed += (_, _) => OnError("Реконнект не удался");
        SocketClient.OnReconnectError += (_, _) => OnDisconnected();
        SocketClient.OnConnected += (_, _) => OnConnected();
        SocketClient.OnError += (_, arg) => OnError(arg);
    }

    public void Connect()
    {
        // The returned task is not awaited, so Connect returns before the connection is made and
        // the outcome arrives through the event handlers.
        SocketClient.ConnectAsync();
    }

    public Task SendAsync(string eventName, object value)
    {
        // The finally block logs once EmitAsync hands back its task or throws synchronously. It
        // does not wait for the emit to complete.
        try
        {
            return SocketClient.EmitAsync(eventName, value);
        }
        finally
        {
            Logger.Information("Send {EventName} => {EventValue}", eventName, value);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void OnAny(string eventName, SocketIOResponse resp)
    {
        try
        {
            // The catch covers an event with no payload at index 0 and logs just the event name
            // instead.
            Logger.Information("On {EventName} => {EventValue}", eventName, resp.GetValue(0));
        }
        catch (ArgumentOutOfRangeException)
        {
            Logger.Information("On {EventName}", eventName);
        }
    }

    private void OffAny(string eventName, SocketIOResponse resp)
    {
        try
        {
            Logger.Information("Off {EventName} => {EventValue}", eventName, resp?.GetValue(0));
        }
        catch (ArgumentOutOfRangeException)
        {
            Logger.Information("Off {EventName}", eventName);
        }
    }

    private void OnConnected()
    {
        try
        {
            // Exceptions from this log call or from the ConnectedEvent subscriber are routed to
            // OnError. A failing subscriber therefore raises ErrorEvent instead of propagating
            // into the socket library.
            Logger.Information("Connected {ConnectionParams}", new
            {
                Address = SocketClient?.ServerUri,
                Options = SocketClient?.Options
            });
        
            ConnectedEvent?.Invoke();
        }
        catch (Exception e)
        {
            OnError(e.Message);
        }
    }
    
    private void OnDisconnected()
    {
        // Logging in finally writes the message even when the callback throws, though that
        // exception still propagates to the caller.
        try
        {
            DisconnectedEvent?.Invoke();
        }
        finally
        {
            Logger.Information("Disconnected");
        }
    }
    
    private void OnError(string error)
    {
        try
        {
            ErrorEvent?.Invoke();
        }
        finally
        {
            Logger.Error("Error: {Error}", error);
        }
    }

    private void OnReconnected()
    {
        try
        {
            ReconnectedEvent?.Invoke();
        }
        finally
        {
            Logger.Warning("Reconnected");
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing && SocketClient != null)
        {
            // Callbacks are cleared first so the disconnect below cannot reach subscribers during
            // teardown.
            ErrorEvent = null;
            ConnectedEvent = null;
            ReconnectedEvent = null;
            DisconnectedEvent = null;
            // Task.Run plus Wait blocks the caller until DisconnectAsync completes.
            Task.Run(SocketClient.DisconnectAsync).Wait();
            SocketClient.Dispose();

            // Nulling SocketClient turns a second Dispose into a no-op through the check above.
            SocketClient = null;
        }
    }

    ~VeldatixSocketClientBase()
    {
        // Passing false means the finalizer never touches the managed socket.
        Dispose(false);
    }
}
