/*
 * Checks contract records: CustomerIdentity trims and lowercases a usable email, and
 * ArtistPortfolio survives a round trip through JSON with web options.
 */
using System.Text.Json;
using MelnoDor.Contracts.Artists;
using MelnoDor.Contracts.Identity;

namespace MelnoDor.Hub.Tests;

public sealed class ContractsTests
{
    [Fact]
    public void CustomerIdentity_normalizes_only_an_email_it_can_use()
    {
        Assert.Equal("ann@example.com", new CustomerIdentity("c1", "  Ann@Example.COM ").NormalizedEmail);
        Assert.False(new CustomerIdentity("c1", "ann").HasEmail);
        // With no email given, NormalizedEmail is empty rather than null.
        Assert.Equal("", new CustomerIdentity("c1").NormalizedEmail);
    }

    [Fact]
    public void A_portfolio_crosses_as_web_JSON_with_its_optional_lists()
    {
        var sent = new ArtistPortfolio(new ArtistPortfolioDraft(Guid.NewGuid(), "nova", "Nova", Songs: [new FeaturedSong("Glow", "https://example.com/glow")]), 3, DateTimeOffset.UnixEpoch);
        var json = JsonSerializer.Serialize(sent, JsonSerializerOptions.Web);
        var received = JsonSerializer.Deserialize<ArtistPortfolio>(json, JsonSerializerOptions.Web)!;
        // Web options write camelCase property names.
        Assert.Contains("\"slug\":\"nova\"", json);
        Assert.Null(received.Profile.Links);
        Assert.Equal(sent.Profile.Songs, received.Profile.Songs);
        // Songs compares by reference in record equality, so the received list is put into the
        // sent record before the whole records are compared.
        Assert.Equal(sent with { Profile = sent.Profile with { Songs = received.Profile.Songs } }, received);
    }
}
