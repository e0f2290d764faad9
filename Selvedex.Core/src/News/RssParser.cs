/*
 * Turns a feed string into headline records in one forward XmlReader pass. An item or entry start
 * tag opens a record and clears its fields, each child start tag sets which field the following
 * text fills, and the end tag at the same depth closes it. Closed records are kept only with a
 * non-blank title, with dates going through ParseDate and text through Clean.
 */
namespace Selvedex.Core.News;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// RSS/Atom parser. Items without a title are skipped; malformed XML
/// surfaces as an <see cref="XmlException"/> from the reader.
/// </summary>
public static partial class RssParser
{
    public static List<NewsItem> Parse(string xml, string source)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var items = new List<NewsItem>();
        string? title = null;
        string? link = null;
        string? body = null;
        string? date = null;
        // A leading byte-order mark left in the string is removed so the reader starts at the
        // markup, and a DOCTYPE is skipped rather than rejected.
        using (var reader = new StringReader(xml.TrimStart('\uFEFF')))
        using (var xr = XmlReader.Create(reader, new XmlReaderSettings
               {
                   DtdProcessing = DtdProcessing.Ignore,
                   IgnoreWhitespace = true,
                   IgnoreComments = true,
                   IgnoreProcessingInstructions = true
               }))
        {
            bool inItem = false;
            // Name of the element whose text is being read; cleared by a new record or an empty
            // element, not by a child's end tag.
            string ctx = string.Empty;
            int itemDepth = -1;
            string itemNs = string.Empty;
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    string name = xr.LocalName;
                    if (name is "item" or "entry")
                    {
                        inItem = true;
                        itemDepth = xr.Depth;
                        itemNs = xr.NamespaceURI;
                        date = body = link = title = null;
                        ctx = string.Empty;
                        continue;
                    }

                    if (!inItem)
                    {
                        continue;
                    }

                    ctx = name == "title" && xr.NamespaceURI != itemNs ? string.Empty : name;
                    if (name == "link" && xr.HasAttributes)
                    {
                        string? href = xr.GetAttribute("href");
                        string? rel = xr.GetAttribute("rel");
                        // Atom style link: the first non-empty href whose rel is absent or
                        // alternate wins, and links with any other rel are passed over.
                        if (href is { Length: > 0 } && link == null && rel is null or "alternate")
                        {
                            link = href.Trim();
                        }
                    }

                    // An empty element carries no text, so its name must not capture later text
                    // nodes.
                    if (xr.IsEmptyElement)
                    {
                        ctx = string.Empty;
                    }
                    continue;
                }

                if (!inItem || xr.NodeType is not (XmlNodeType.Text or XmlNodeType.CDATA))
                {
                    if (xr.NodeType == XmlNodeType.EndElement && inItem && xr.LocalName is "item" or "entry"
                        && xr.Depth == itemDepth)
                    {
                        inItem = false;
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            // A missing link becomes empty, so Hash falls back to the title; a
                            // missing date becomes the parse time.
                            items.Add(new NewsItem(ParseDate(date), source, Clean(title),
                                Clean(body ?? string.Empty), link?.Trim() ?? string.Empty));
                        }
                    }
                    continue;
                }

                string value = xr.Value.Trim();
                switch (ctx)
                {
                    case "title":
                        // A title may arrive as several text and CDATA pieces, so each piece is
                        // trimmed and appended with no separator.
                        title = (title ?? string.Empty) + value;
                        break;
                    case "link":
                        // Link, body and date keep the first value seen, so a description wins
                        // over a later content:encoded, whose local name is encoded.
                        link ??= value;
                        break;
                    case "description" or "summary" or "content" or "encoded":
                        body ??= value;
                        break;
                    case "date" or "pubDate" or "updated" or "published" or "issued":
                        date ??= value;
                        break;
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Parse with the fallback chain, never throwing: RFC 1123, RFC 822,
    /// ISO 8601, zoned strings; returns UTC now for blank or unparseable text.
    /// </summary>
    public static DateTime ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return DateTime.UtcNow;
        }
        string value = text.Trim();
        // Handles numeric offsets and ISO 8601 text; text with no zone is taken as UTC.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed.UtcDateTime;
        }
        // Abbreviated zone the offset parser rejects: strip it, treat the
        // rest as UTC, shift by the zone offset.
        var m = TrailingZone().Match(value);
        if (m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
        {
            // Offsets are hours east of UTC: '14:30:00 EDT' parses as 14:30, then AddHours(4)
            // gives 18:30 UTC; unlisted abbreviations count as zero.
            int zone = m.Groups[2].Value switch
            {
                "EST" => -5, "EDT" => -4,
                "CST" => -6, "CDT" => -5,
                "PST" => -8, "PDT" => -7,
                "CET" => 1, "CEST" => 2,
                "BST" => 1,
                "AEST" => 10, "AEDT" => 11,
                _ => 0
            };
            return DateTime.SpecifyKind(dt.AddHours(-zone), DateTimeKind.Utc);
        }
        // Exact formats are tried only after both looser attempts fail; zzz needs an offset such
        // as +01:00.
        string[] formats = ["ddd, dd MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz",
            "dd MMM yyyy HH:mm:ss zzz", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd HH:mm:ss"];
        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt2))
        {
            return DateTime.SpecifyKind(dt2, DateTimeKind.Utc);
        }
        return DateTime.UtcNow;
    }

    /// <summary>Strip tags, HTML-decode, collapse whitespace.</summary>
    public static string Clean(string? html) =>
        string.IsNullOrEmpty(html)
            ? string.Empty
            : Spaces().Replace(WebUtility.HtmlDecode(Tags().Replace(html, " ")), " ").Trim();

    /// <summary>
    /// Tags become spaces before decoding, so words split by markup stay apart:
    /// '&lt;p&gt;Rates&amp;nbsp;&lt;b&gt;up&lt;/b&gt;' ends as 'Rates up', since \s also matches
    /// the decoded no-break space.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Group 1 is everything through an HH:mm or HH:mm:ss time, and group 2 is a final three- or
    /// four-letter capital abbreviation.
    /// </summary>
    [GeneratedRegex(@"^(.*\d{2}:\d{2}(?::\d{2})?)\s+([A-Z]{3,4})$")]
    private static partial Regex TrailingZone();
}
