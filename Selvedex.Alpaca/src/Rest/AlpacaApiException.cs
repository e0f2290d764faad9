namespace Selvedex.Alpaca.Rest;

/// <summary>An Alpaca REST call answered with a non-success HTTP status.</summary>
public sealed class AlpacaApiException : Exception
{
    public AlpacaApiException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>The HTTP status; 401/403 mean the keys were refused, 422 an invalid order, 429 throttling.</summary>
    public int StatusCode { get; }
}
