/*
 * Connects to the server given on the command line and prints a line for each connection callback.
 * On connect it sends one event with the given name and value. Runs until Enter is pressed, then
 * disposes the client.
 */
using System;
using CalneTix;
using Serilog;

// Usage: dotnet run --project example -- <server url> <access token> <event name> <value>
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var client = new ExampleClient(logger, args[0], args[1]);
client.ConnectedEvent = () =>
{
    Console.WriteLine("ConnectedEvent");
    // The send task is started here but not awaited.
    client.SendAsync(args[2], args[3]);
};
client.DisconnectedEvent = () => Console.WriteLine("DisconnectedEvent");
client.ReconnectedEvent = () => Console.WriteLine("ReconnectedEvent");
client.ErrorEvent = () => Console.WriteLine("ErrorEvent");
client.Connect();
Console.ReadLine();
client.Dispose();

class ExampleClient(ILogger logger, string server, string token) : VeldatixSocketClientBase(logger, server, token);
