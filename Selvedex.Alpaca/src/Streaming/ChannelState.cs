namespace Selvedex.Alpaca.Streaming;

/// <summary>Where a <see cref="WebSocketChannel"/> stands in its connect/authenticate cycle.</summary>
public enum ChannelState
{
    /// <summary>No socket: not started yet, stopped, or between reconnect attempts.</summary>
    Disconnected = 0,

    /// <summary>Opening the socket.</summary>
    Connecting,

    /// <summary>Socket open, handshake (auth, subscribe) in progress.</summary>
    Authenticating,

    /// <summary>Handshake done; data is flowing.</summary>
    Live,

    /// <summary>The last attempt failed; a reconnect follows after the backoff.</summary>
    Faulted
}
