/*
 * Collects event rows from any thread into a concurrent queue and moves them into the bound list
 * only when Flush runs, which is also where the list is trimmed to its capacity. A filtered
 * default view over that list hides rows below the chosen level or without the search text, and is
 * refreshed whenever either setting changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Selvedex.Bot.Engine;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The event log, capped in memory so that hours of trading cannot grow it without
/// bound. The complete history stays on disk in the file writer; this holds what the
/// operator sees.
/// </summary>
public sealed class LogViewModel : INotifyPropertyChanged
{
	private readonly int _capacity;
	private readonly ConcurrentQueue<EventRow> _pending = new();
	private bool _paused;
	private string _levelFilter = "tutti";
	private string _search = string.Empty;
	private bool _autoScroll = true;
	private long _dropped;

	public LogViewModel(int capacity)
	{
		// Capacities under 100 are raised to 100, so a configured 50 keeps 100 rows.
		_capacity = Math.Max(100, capacity);
		View = (CollectionView)CollectionViewSource.GetDefaultView(Lines);
		// The filter is set on the default view of Lines, so anything bound to that collection
		// sees only passing rows.
		View.Filter = Passes;
	}

	public ObservableCollection<EventRow> Lines { get; } = new();

	public CollectionView View { get; }

	public static IReadOnlyList<string> LevelFilters { get; } = new[] { "tutti", "debug", "info", "warn", "error" };

	public string LevelFilter
	{
		get => _levelFilter;
		set
		{
			if (Set(ref _levelFilter, value))
			{
				View.Refresh();
			}
		}
	}

	public string Search
	{
		get => _search;
		set
		{
			if (Set(ref _search, value))
			{
				View.Refresh();
			}
		}
	}

	public bool AutoScroll
	{
		get => _autoScroll;
		set => Set(ref _autoScroll, value);
	}

	public bool Paused
	{
		get => _paused;
		set => Set(ref _paused, value);
	}

	public string Status => _dropped > 0
		? $"{Lines.Count:N0} righe in memoria (limite {_capacity:N0}) — {_dropped:N0} più vecchie scartate, il file su disco è completo"
		: $"{Lines.Count:N0} righe in memoria (limite {_capacity:N0})";

	public void Enqueue(EventRow row) => _pending.Enqueue(row);

	/// <summary>Drains the queue into the collection. One place touches the UI.</summary>
	public void Flush()
	{
		// While paused, rows keep accumulating in the queue and appear together on the next
		// unpaused flush.
		if (Paused || _pending.IsEmpty)
		{
			return;
		}

		var added = false;
		while (_pending.TryDequeue(out var row))
		{
			Lines.Add(row);
			added = true;
		}

		// Trim in one step rather than one row at a time, so a burst does not trim repeatedly.
		if (Lines.Count > _capacity)
		{
			// Trims an extra tenth of capacity as headroom: with capacity 1000 and 1050 rows, 150
			// go, leaving 900, so the next few flushes add rows without trimming.
			var excess = Lines.Count - _capacity + _capacity / 10;
			for (var i = 0; i < excess && Lines.Count > 0; i++)
			{
				Lines.RemoveAt(0);
			}

			_dropped += excess;
		}

		if (added)
		{
			Raise(nameof(Status));
		}
	}

	public void Clear()
	{
		while (_pending.TryDequeue(out _))
		{
		}

		Lines.Clear();
		_dropped = 0;
		Raise(nameof(Status));
	}

	private bool Passes(object item)
	{
		if (item is not EventRow row)
		{
			return false;
		}

		if (!Rank(row.Level, out var rank) || rank < MinimumRank)
		{
			return false;
		}

		// An empty search passes every row; otherwise the message must contain it, ignoring case.
		return _search.Length == 0 || row.Message.Contains(_search, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// "tutti" and any unknown filter map to 0, which lets every rank through, trace included.
	/// </summary>
	private int MinimumRank => _levelFilter switch
	{
		"debug" => 1,
		"info" => 2,
		"warn" => 3,
		"error" => 4,
		_ => 0,
	};

	private static bool Rank(string level, out int rank)
	{
		// Unrecognised levels rank as info, so they stay visible under the info filter but are
		// hidden by warn and error.
		rank = level switch
		{
			"trace" => 0,
			"debug" => 1,
			"info" => 2,
			"warn" => 3,
			"error" => 4,
			_ => 2,
		};
		return true;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}

		field = value;
		Raise(name);
		return true;
	}

	private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
