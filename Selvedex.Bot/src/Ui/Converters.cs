using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Selvedex.Bot.Ui;

internal static class Palette
{
	/// <summary>
	/// Frozen brushes are immutable and can be shared across threads and by every binding that
	/// returns them, so each palette entry is built once here.
	/// </summary>
	private static SolidColorBrush Freeze(Color c)
	{
		var b = new SolidColorBrush(c);
		b.Freeze();
		return b;
	}

	public static readonly SolidColorBrush Up = Freeze(Color.FromRgb(46, 230, 168));
	public static readonly SolidColorBrush Down = Freeze(Color.FromRgb(255, 90, 122));
	public static readonly SolidColorBrush Dim = Freeze(Color.FromRgb(163, 175, 198));
	public static readonly SolidColorBrush Faint = Freeze(Color.FromRgb(126, 138, 164));
	public static readonly SolidColorBrush Warn = Freeze(Color.FromRgb(255, 179, 71));
	public static readonly SolidColorBrush Accent = Freeze(Color.FromRgb(91, 140, 255));
	public static readonly SolidColorBrush Text = Freeze(Color.FromRgb(230, 235, 245));
}

/// <summary>Profit and loss is green when positive, red when negative, grey at zero.</summary>
public sealed class PnlBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Values within 1e-9 of zero, and NaN or infinities, get the neutral brush, so float noise
		// such as 1e-12 left after a subtraction does not show as a gain.
		var number = ToDouble(value);
		if (Math.Abs(number) < 1e-9 || !double.IsFinite(number))
		{
			return Palette.Dim;
		}

		return number > 0 ? Palette.Up : Palette.Down;
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();

	/// <summary>
	/// Shared numeric reader for several converters; a string such as "1.5" is not parsed and comes
	/// back as 0, like any other unlisted type.
	/// </summary>
	internal static double ToDouble(object value) => value switch
	{
		double d => d,
		float f => f,
		decimal m => (double)m,
		int i => i,
		long l => l,
		_ => 0.0,
	};
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// The parameter "invert", in any letter case, flips the result; a null or non-bool value
		// counts as false, so with invert it shows the element.
		var inverted = parameter is string s && s.Equals("invert", StringComparison.OrdinalIgnoreCase);
		var shown = value is bool b && b;
		if (inverted)
		{
			shown = !shown;
		}

		return shown ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
	/// <summary>
	/// A null or non-bool value counts as false and so converts to true, in either direction.
	/// </summary>
	public object Convert(object value, Type t, object p, CultureInfo c) => !(value is bool b && b);

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => !(value is bool b && b);
}

/// <summary>Event log levels get a colour; anything unknown reads as informational.</summary>
public sealed class LevelBrushConverter : IValueConverter
{
	/// <summary>
	/// Matching is case-insensitive through ToLowerInvariant; null and levels such as debug or
	/// trace get the faint brush.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string)?.ToLowerInvariant() switch
	{
		"error" => Palette.Down,
		"warn" => Palette.Warn,
		"info" => Palette.Dim,
		_ => Palette.Faint,
	};

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// The strategy score is a signed value in [-1, 1], centred on zero. To make a bar
/// growing left or right from a middle line, the bar is pushed in from the
/// left edge by the same fraction of its own width.
/// </summary>
public sealed class ScoreOffsetConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Example: a score of -0.3 gives a left margin of 70 and, through ScoreWidthConverter, a
		// width of 30, so the bar ends at 100; a score of 0.4 starts at 100 and runs to 140.
		// Out-of-range scores are clamped first.
		var score = Math.Clamp(PnlBrushConverter.ToDouble(value), -1, 1);
		var magnitude = Math.Abs(score) * 100;
		return new Thickness(score >= 0 ? 100 : 100 - magnitude, 0, 0, 0);
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class ScoreWidthConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		Math.Clamp(Math.Abs(PnlBrushConverter.ToDouble(value)), 0, 1) * 100;

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class ScoreBrushConverter : IValueConverter
{
	/// <summary>
	/// Zero counts as positive here, unlike PnlBrushConverter, which greys it.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		PnlBrushConverter.ToDouble(value) >= 0 ? Palette.Up : Palette.Down;

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Prices get enough decimals for whatever they are worth.</summary>
public sealed class PriceConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var price = PnlBrushConverter.ToDouble(value);
		if (!double.IsFinite(price) || price == 0)
		{
			return "—";
		}

		// Decimals grow as the price shrinks: 1234.5 shows two, 2.5 shows four, 0.0001234 shows
		// six; a negative price falls through to six because it is below 1.
		return price switch
		{
			>= 1_000 => price.ToString("N2", culture),
			>= 1 => price.ToString("N4", culture),
			_ => price.ToString("N6", culture),
		};
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class YesNoConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is bool b && b ? "sì" : "no";

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Times are stored in UTC; what the operator wants to see is local clock time.</summary>
public sealed class LocalTimeConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is not DateTime utc || utc == default)
		{
			return "—";
		}

		// A Local or Unspecified value is relabelled as UTC without shifting its clock reading,
		// since stored times are UTC.
		if (utc.Kind != DateTimeKind.Utc)
		{
			utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
		}

		var local = utc.ToLocalTime();
		// Times from today show hours, minutes and seconds; other days show day and month instead
		// of seconds.
		return local.Date == DateTime.Now.Date
			? local.ToString("HH:mm:ss", culture)
			: local.ToString("dd/MM HH:mm", culture);
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class SideBrushConverter : IValueConverter
{
	/// <summary>
	/// Matching is exact and case-sensitive; any other side, null included, gets the neutral brush.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
	{
		"acquisto" => Palette.Up,
		"vendita" => Palette.Down,
		_ => Palette.Dim,
	};

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class OrderStatusBrushConverter : IValueConverter
{
	/// <summary>
	/// Any unlisted status, null included, gets the accent brush.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string) switch
	{
		"eseguito" => Palette.Up,
		"parziale" => Palette.Warn,
		"rifiutato" => Palette.Down,
		"annullato" or "scaduto" => Palette.Faint,
		_ => Palette.Accent,
	};

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>A restriction is a problem — a flatten-only symbol, a recommended liquidation — so it is coloured like one.</summary>
public sealed class RestrictionBrushConverter : IValueConverter
{
	/// <summary>
	/// Only the exact string "nessuna" is green; null and every other value get the warning brush.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value as string == "nessuna" ? Palette.Up : Palette.Warn;

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Crypto moves in fractions of a unit, which must not be rounded down to nothing.</summary>
public sealed class QuantityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var quantity = PnlBrushConverter.ToDouble(value);
		if (!double.IsFinite(quantity))
		{
			return "—";
		}

		// Values within 1e-9 of a whole number use grouped integer format; fractions keep up to
		// eight decimals without trailing zeros, so 0.00012345 stays as it is instead of rounding
		// to 0.
		return Math.Abs(quantity - Math.Truncate(quantity)) < 1e-9
			? quantity.ToString("N0", culture)
			: quantity.ToString("0.########", culture);
	}

	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
