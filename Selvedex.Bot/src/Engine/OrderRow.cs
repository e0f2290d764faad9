/*
 * Immutable order record deriving a notional value and a local-time submission stamp from its
 * fields.
 */
using System;
using System.Globalization;

namespace Selvedex.Bot.Engine {
    public sealed record OrderRow(
        string OrderId,
        string Symbol,
        string Side,
        string Type,
        string Status,
        double Quantity,
        double FilledQuantity,
        double FilledAveragePrice,
        double LimitPrice,
        DateTime SubmittedUtc,
        DateTime? FilledUtc
    ) {
        public bool IsWorking { get; init; }
        /// <summary>
        /// Filled quantity times average fill price when both are positive; otherwise quantity
        /// times limit, with a non-finite or non-positive limit counting as zero (5 unfilled at NaN
        /// gives 0).
        /// </summary>
        public double Notional => FilledQuantity > 0 && FilledAveragePrice > 0
            ? FilledQuantity * FilledAveragePrice
            : Quantity * (double.IsFinite(LimitPrice) && LimitPrice > 0 ? LimitPrice : 0d);
        public string SubmittedLocal => SubmittedUtc.ToLocalTime().ToString("dd/MM HH:mm:ss", CultureInfo.CurrentCulture);
    }
}
