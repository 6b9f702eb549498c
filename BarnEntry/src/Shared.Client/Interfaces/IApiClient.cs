namespace Shared.Client.Interfaces;

/// <summary>The terminal's connection to the central server.</summary>
public interface IApiClient
{
    IApiHub Hub { get; }
    bool IsConnected { get; }
    /// <summary>
    /// The handler type is Func&lt;Task&gt; rather than a plain delegate, so each subscriber
    /// returns a Task the raiser can await on connect.
    /// </summary>
    event Func<Task>? Connected;
}
