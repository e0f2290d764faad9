/*
 * Reads and writes bars as semicolon-separated UTF-8 text, with one header line followed by one
 * twelve-column line per bar. Format and TryParse must agree on column order, time format and
 * number style. Write replaces a whole file, keeping the bars in the order given. AppendNewer asks
 * LastTime for the newest stored time and adds only later bars, sorted. Read and LastTime both
 * assume the file is in ascending time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Selvedex.Core.Baskets.Data
{
    /// <summary>
    /// Persistenza CSV delle BidAskBar, UTF-8, separatore ';' (stesso schema dei tick grezzi).
    ///
    /// Colonne: timeUtc;bidOpen;bidHigh;bidLow;bidClose;askOpen;askHigh;askLow;askClose;spreadMean;ticks;motivazione
    /// </summary>
    public static class BidAskBarCsv
    {
        /// <summary>
        /// TryParse recognises the header only by its leading "timeUtc", so the first column name
        /// must stay as it is.
        /// </summary>
        public const string Header =
            "timeUtc;bidOpen;bidHigh;bidLow;bidClose;askOpen;askHigh;askLow;askClose;spreadMean;ticks;motivazione";

        /// <summary>
        /// T and Z are not format specifiers, so they are written and expected literally. Parsed
        /// times always come back with UTC kind.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>Nome standardizzato del file di dettaglio, nella stessa cartella dei consolidati.</summary>
        public static string FileName(string symbol, string timeFrame = "M15")
            => $"candles_{symbol.ToUpperInvariant()}_{timeFrame}.csv";

        /// <summary>Serializza una barra in una riga senza newline. Invariante, fino a sette decimali.</summary>
        public static string Format(in BidAskBar b)
        {
            var sb = new StringBuilder(160);
            sb.Append(b.TimeUtc.ToString(TimeFormat, CultureInfo.InvariantCulture)).Append(';');
            Append(sb, b.BidOpen).Append(';');
            Append(sb, b.BidHigh).Append(';');
            Append(sb, b.BidLow).Append(';');
            Append(sb, b.BidClose).Append(';');
            Append(sb, b.AskOpen).Append(';');
            Append(sb, b.AskHigh).Append(';');
            Append(sb, b.AskLow).Append(';');
            Append(sb, b.AskClose).Append(';');
            Append(sb, b.SpreadMean).Append(';');
            sb.Append(b.Ticks.ToString(CultureInfo.InvariantCulture)).Append(';');
            // Semicolons and line breaks in Source are replaced so the label cannot add a column
            // or split the line.
            sb.Append(b.Source.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' '));
            return sb.ToString();
        }

        /// <summary>
        /// Values get up to seven decimals, with trailing zeros dropped and extra digits rounded:
        /// 1.5 gives "1.5" and 1.23456789 gives "1.2345679".
        /// </summary>
        private static StringBuilder Append(StringBuilder sb, double v)
            => sb.Append(v.ToString("0.#######", CultureInfo.InvariantCulture));

        /// <summary>Parsa una riga; false se e' l'intestazione, una riga vuota o malformata.</summary>
        public static bool TryParse(string line, out BidAskBar bar)
        {
            bar = default;
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("timeUtc", StringComparison.Ordinal))
                return false;

            var f = line.Split(';');
            // A line with fewer than twelve fields is malformed. Any fields beyond the twelfth are
            // ignored.
            if (f.Length < 12) return false;

            if (!DateTime.TryParseExact(f[0], TimeFormat, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                return false;

            var n = new double[9];
            for (int i = 0; i < 9; i++)
                if (!double.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]))
                    return false;

            if (!int.TryParse(f[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                return false;

            bar = new BidAskBar(DateTime.SpecifyKind(t, DateTimeKind.Utc),
                                n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], n[8],
                                ticks, f[11]);
            return true;
        }

        /// <summary>Scrive l'intestazione e tutte le barre; sovrascrive il file esistente.</summary>
        public static void Write(string path, IEnumerable<BidAskBar> bars)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(bars);

            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);

            // Lines go to a temporary file first, and the target is replaced only after the writer
            // has closed. If enumerating bars throws, the previous file stays as it was.
            var tmp = full + ".tmp";
            using (var w = new StreamWriter(tmp, append: false, new UTF8Encoding(false), 64 * 1024))
            {
                w.WriteLine(Header);
                foreach (var b in bars) w.WriteLine(Format(b));
            }
            File.Move(tmp, full, overwrite: true);
        }

        /// <summary>
        /// Aggiunge in coda solo le barre piu' recenti dell'ultima gia' presente; idempotente
        /// rispetto alle barre gia' salvate (nessuna duplicazione, caso bar effimera).
        /// </summary>
        public static int AppendNewer(string path, IEnumerable<BidAskBar> bars)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(bars);

            // A missing file, or one whose tail holds no parsable line, gives DateTime.MinValue,
            // so every incoming bar counts as newer.
            var last = LastTime(path) ?? DateTime.MinValue;
            // Only strictly later bars are kept. With 10:15 stored and incoming bars at 10:00,
            // 10:15 and 10:30, only 10:30 is appended and 1 is returned.
            var news = bars.Where(b => b.TimeUtc > last).OrderBy(b => b.TimeUtc).ToList();
            if (news.Count == 0) return 0;

            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);

            // The header is written only when the file is new or empty, so appending to an
            // existing file keeps a single header.
            bool needHeader = !File.Exists(full) || new FileInfo(full).Length == 0;
            using var w = new StreamWriter(full, append: true, new UTF8Encoding(false));
            if (needHeader) w.WriteLine(Header);
            foreach (var b in news) w.WriteLine(Format(b));
            return news.Count;
        }

        /// <summary>Ultimo timestamp presente leggendo solo la coda del file, O(1) rispetto alla dimensione.</summary>
        public static DateTime? LastTime(string path)
        {
            if (!File.Exists(path)) return null;

            // ReadWrite sharing lets the tail be read while another stream still holds the file
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            const int window = 4096;
            // Only the last 4096 bytes are read, or the whole file if it is shorter; for a
            // 10000-byte file the read starts at byte 5904.
            long start = Math.Max(0, fs.Length - window);
            fs.Seek(start, SeekOrigin.Begin);

            var buf = new byte[fs.Length - start];
            int got = fs.Read(buf, 0, buf.Length);
            var text = Encoding.UTF8.GetString(buf, 0, got);

            // The first piece may be a line cut off by the window. It fails TryParse and is passed
            // over by the backward scan, which returns the last line that parses.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (int i = lines.Length - 1; i >= 0; i--)
                if (TryParse(lines[i].TrimEnd('\r'), out var b))
                    return b.TimeUtc;
            return null;
        }

        /// <summary>Legge tutte le barre, opzionalmente filtrando per intervallo temporale UTC.</summary>
        public static List<BidAskBar> Read(string path, DateTime? fromUtc = null, DateTime? toUtc = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            var list = new List<BidAskBar>();
            if (!File.Exists(path)) return list;

            using var r = new StreamReader(path, Encoding.UTF8, true, 64 * 1024);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                if (!TryParse(line, out var b)) continue;
                // Both bounds are inclusive. Bars before fromUtc are skipped one at a time from
                // the start of the file.
                if (fromUtc is { } f && b.TimeUtc < f) continue;
                if (toUtc is { } e && b.TimeUtc > e) break;   // file ordinato per tempo: si puo' fermare
                list.Add(b);
            }
            return list;
        }
    }
}
