/*
 * Holds one parsed headline whose key depends only on its link, or on its title when the link is
 * empty.
 */
namespace Selvedex.Core.News;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A normalised news headline. Immutable; <see cref="Hash"/> is a 24-char
/// lowercase SHA-256 prefix of the link (titles stand in when a feed carries
/// none) and serves as the stable dedup key.
/// </summary>
public sealed record NewsItem(DateTime PublishedUtc, string Source, string Title, string Summary, string Link)
{
    /// <summary>
    /// Recomputed on each read: the uppercase hex digest is cut to 24 characters, then lowercased.
    /// </summary>
    public string Hash =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Link.Length > 0 ? Link : Title)))[..24]
            .ToLowerInvariant();
}
