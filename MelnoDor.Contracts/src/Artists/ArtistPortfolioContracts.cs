/*
 * Records for an artist portfolio: a draft holds the editable fields with defaults,
 * ArtistPortfolio pairs a draft with a revision number and update time, and PublicArtistPortfolio
 * repeats the profile fields without IsPublic.
 */
using System;
using System.Collections.Generic;

namespace MelnoDor.Contracts.Artists;

public sealed record ArtistLink(string Label, string Url);

public sealed record FeaturedSong(string Title, string Url, string Description = "");

/// <summary>
/// Links and Songs default to null, not empty lists.
/// </summary>
public sealed record ArtistPortfolioDraft(
    Guid Id,
    string Slug,
    string Name,
    string Tagline = "",
    string Bio = "",
    string Genres = "",
    string Location = "",
    string Theme = "violet",
    bool IsPublic = false,
    IReadOnlyList<ArtistLink>? Links = null,
    IReadOnlyList<FeaturedSong>? Songs = null);

public sealed record ArtistPortfolio(ArtistPortfolioDraft Profile, long Revision, DateTimeOffset UpdatedUtc);

/// <summary>
/// Unlike the draft, Links and Songs here are non-nullable.
/// </summary>
public sealed record PublicArtistPortfolio(
    Guid Id,
    string Slug,
    string Name,
    string Tagline,
    string Bio,
    string Genres,
    string Location,
    string Theme,
    IReadOnlyList<ArtistLink> Links,
    IReadOnlyList<FeaturedSong> Songs);
