/*
 * One page of public artist portfolios, with a total count and page number.
 */
using System.Collections.Generic;

namespace MelnoDor.Contracts.Artists;

public sealed record ArtistSearchResult(
    IReadOnlyList<PublicArtistPortfolio> Artists,
    int Total,
    int Page);
