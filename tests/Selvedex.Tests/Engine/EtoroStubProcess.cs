using System.Net.Http.Json;
using System.Text.Json;

namespace Selvedex.Tests.Engine;

/// <summary>
/// The eToro stand-in (stubs/etoro) as a child process on a free HTTPS port; killed on dispose. Its certificate
/// (stubs/certs/server.pfx) and the trusted CA come from stubs/cert.sh, which runs before the tests.
/// </summary>
internal sealed class EtoroStubProcess : StubHost
{
    /// <summary>Starts the stand-in with <paramref name="timeScale"/> simulated seconds per real second, on
    /// <paramref name="clock"/> when one is given.</summary>
    public static async Task<EtoroStubProcess> StartAsync(double timeScale, FakeClock? clock = null)
    {
        var stub = new EtoroStubProcess { Clock = clock };
        await stub.LaunchAsync("etoro", "EtoroStub", "https", "eToro", ["--cert", Cert(),
            "--time-scale", timeScale.ToString(System.Globalization.CultureInfo.InvariantCulture)], stub.StateAsync, clock?.Environment);
        return stub;
    }

    /// <summary>The shifted clock the stand-in runs on, if any; a TradingServer over it runs on it too.</summary>
    public FakeClock? Clock { get; private init; }

    /// <summary>The wall clock that the stand-in (and a server on its clock) reads now.</summary>
    public DateTime UtcNow => Clock?.UtcNow ?? DateTime.UtcNow;

    /// <summary>The stand-in's account state (positions, trades, orders), from its test hook.</summary>
    public async Task<JsonElement> StateAsync() => await Http.GetFromJsonAsync<JsonElement>("stub/state");

    /// <summary>Opens a position on the demo account as if from the eToro app; returns its position id.</summary>
    public async Task<long> OpenAsync(string symbol, bool isBuy, double units)
    {
        using var reply = await Http.PostAsJsonAsync("stub/positions", new { symbol, isBuy, units, leverage = 10 });
        var body = await reply.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(reply.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("positionId").GetInt64();
    }
}
