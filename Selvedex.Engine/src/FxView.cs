namespace Selvedex.Engine;

/// <summary>FX pair for one currency: USD-per-unit of that currency, how it was derived, and when.</summary>
public sealed record FxView(
	string Currency,      // account currency code ("EUR", "GBP", ...)
	double UsdPerUnit,    // USD value of one unit of Currency
	string SourcePair,    // e.g. "EUR/USD"
	bool Inverted,        // true => SourcePair = USD/Currency, rate is 1/price
	DateTime TimeUtc);    // rate observation time
