/*
 * Result of an ordinary least squares fit: the coefficients in the column order of the design
 * matrix handed to Ols.Fit.
 */
namespace Selvedex.Core.Statistics;

/// <summary>Coefficienti di una regressione OLS, nell'ordine delle colonne di X.</summary>
public sealed record OlsFit(double[] Coefficients);
