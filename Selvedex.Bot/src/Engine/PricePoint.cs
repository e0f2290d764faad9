/*
 * One price sample and its UTC time; the history keeps at most one per second.
 */
using System;

namespace Selvedex.Bot.Engine;

public readonly record struct PricePoint(DateTime TimeUtc, double Price);
