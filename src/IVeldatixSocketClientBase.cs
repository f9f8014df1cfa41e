/*
 * Declares the client's contract: four settable connection and error callbacks, a Connect call,
 * and an asynchronous send of named events.
 */
using System;
using System.Threading.Tasks;

namespace CalneTix;

public interface IVeldatixSocketClientBase
{
    Action ConnectedEvent { get; set; }
    Action DisconnectedEvent { get; set; }
    Action ErrorEvent { get; set; }
    Action ReconnectedEvent { get; set; }

    void Connect();
    Task SendAsync(string eventName, object value);
}
