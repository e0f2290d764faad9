using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Selvedex.Tests.Bot;

/// <summary>
/// The Alpaca stand-in (stubs/alpaca) as a child process on a free loopback port, plain http/ws (the Alpaca
/// options accept http); killed on dispose.
/// </summary>
internal sealed class AlpacaStubProcess : StubHost
{
    /// <summary>Starts the stand-in requiring this key pair, with <paramref name="timeScale"/> simulated seconds per real second.</summary>
    public static async Task<AlpacaStubProcess> StartAsync(string keyId, string secretKey, double timeScale = 1)
    {
        var stub = new AlpacaStubProcess();
        await stub.LaunchAsync("alpaca", "AlpacaStub", "http", "Alpaca", ["--key-id", keyId, "--secret-key", secretKey,
            "--time-scale", timeScale.ToString(CultureInfo.InvariantCulture)], stub.StateAsync);
        return stub;
    }

    /// <summary>Account, positions and orders as the stand-in holds them (its test hook).</summary>
    public async Task<JsonElement> StateAsync() => await Http.GetFromJsonAsync<JsonElement>("stub/state");

    /// <summary>From now on the symbol's price moves this many percent per simulated minute.</summary>
    public async Task DriftAsync(string symbol, double pctPerMinute)
    {
        using var reply = await Http.PostAsJsonAsync("stub/drift", new { symbol, pctPerMinute });
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }
}
