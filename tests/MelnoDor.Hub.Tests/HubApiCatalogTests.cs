using System.IO.Compression;
using System.Net;
using MelnoDor.Contracts.Accounts;
using MelnoDor.Contracts.Artists;
using MelnoDor.Hub.Models;
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

/// <summary>Each test gets its own website stand-in, so grants and saves do not leak between tests.</summary>
public sealed class HubApiCatalogTests : IDisposable
{
    /// <summary>
    /// Ids the catalog reports for the SKUs DRAROVIO-GD-001 and DRAROVIO-VD-002, compared against
    /// refreshed products and passed to downloads and activation.
    /// </summary>
    private static readonly Guid GhostDrip = Guid.Parse("ae81ce4c-2935-4e52-acd6-93012a96ad72"), VelvetDust = Guid.Parse("801a56b1-4356-4d5e-8ccc-891902988379");
    private readonly WebsiteStandIn _site = new();
    private readonly HubApiCatalog _catalog;
    public HubApiCatalogTests() => _catalog = new(null, _site.BaseAddress);
    public void Dispose() => _site.Dispose();

    /// <summary>Passes every response of the stand-in through change before the catalog reads it.</summary>
    private sealed class Altered(Action<HttpRequestMessage, HttpResponseMessage> change) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The change runs after the real response arrives and before the catalog sees it, so only
        /// the matched paths are altered.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { var response = await base.SendAsync(request, token); change(request, response); return response; }
    }

    [Fact]
    public async Task Library_refresh_hands_on_only_granted_products_then_reads_activations_or_warns()
    {
        var token = await _site.SignInAsync();
        IReadOnlyList<HubProduct> handed = [];
        // With nothing granted, the callback gets an empty list and activations read as an empty
        // list with no warning, so an unowned account is not an error.
        var before = await _catalog.RefreshLibraryAsync(token, products => handed = products, default);
        Assert.Empty(handed);
        Assert.Equal((0, null), (before.Activations?.Count, before.ActivationWarning));
        await _site.GrantAsync("DRAROVIO-GD-001");
        var after = await _catalog.RefreshLibraryAsync(token, products => handed = products, default);
        var product = Assert.Single(handed);
        // Only the granted SKU is handed on, as an owned plugin with an activation limit of 3.
        Assert.Equal((GhostDrip, "DRAROVIO-GD-001", HubProductKind.Plugin, true, 3), (product.Id, product.Sku, product.Kind, product.IsOwned, product.MaximumActivations));
        Assert.EndsWith(" bytes", product.Size);
        Assert.Equal((0, null), (after.Activations?.Count, after.ActivationWarning));
        // Only the activations route is turned into a 503; product routes still answer.
        var unreadable = new HubApiCatalog(new HttpClient(new Altered((request, response) => { if (request.RequestUri!.AbsolutePath == "/api/hub/activations") response.StatusCode = HttpStatusCode.ServiceUnavailable; })), _site.BaseAddress);
        var warned = await unreadable.RefreshLibraryAsync(token, products => handed = products, default);
        Assert.Single(handed);
        // Products still reach the callback, but Activations is null rather than empty, which
        // marks the count as unknown next to the warning.
        Assert.Null(warned.Activations);
        Assert.Contains("activations could not be read", warned.ActivationWarning);
    }

    [Fact]
    public async Task Download_writes_an_owned_file_and_leaves_nothing_when_refused_or_its_hash_differs()
    {
        var token = await _site.SignInAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        await _site.GrantAsync("DRAROVIO-VD-002");
        // Only Velvet Dust is granted, so a Ghost Drip download is refused with a message naming
        // the product.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _catalog.DownloadAsync(GhostDrip, token, Path.Combine(folder, "ghost.zip")));
        Assert.Contains("does not own Ghost Drip", refused.Message);
        var path = await _catalog.DownloadAsync(VelvetDust, token, Path.Combine(folder, "velvet.zip"));
        using (var zip = ZipFile.OpenRead(path)) Assert.Equal("velvet-dust/README.txt", Assert.Single(zip.Entries).FullName);
        // Appends one zero byte to every /files/ response, so the body no longer matches and the
        // download must throw InvalidDataException.
        var tampered = new HubApiCatalog(new HttpClient(new Altered((request, response) => { if (request.RequestUri!.AbsolutePath.StartsWith("/files/")) response.Content = new ByteArrayContent([.. response.Content.ReadAsByteArrayAsync().Result, 0]); })), _site.BaseAddress);
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.DownloadAsync(VelvetDust, token, Path.Combine(folder, "tampered.zip")));
        // The refused and the tampered downloads leave no file behind; only the good download
        // exists.
        Assert.Equal(["velvet.zip"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Activation_refusal_carries_the_website_reason_while_a_transport_failure_stays_an_HttpRequestException()
    {
        var token = await _site.SignInAsync();
        await _site.GrantAsync("DRAROVIO-GD-001");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _catalog.ActivateAsync(GhostDrip, "device-1", "Studio Mac", "fingerprint", token));
        Assert.StartsWith("Activation refused:", refused.Message);
        // Nothing answers at this address, so the failure must stay an HttpRequestException,
        // unlike a website refusal.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HubApiCatalog(null, new Uri("http://127.0.0.1:9/")).GetArtistsAsync(token, default));
    }

    [Fact]
    public async Task Account_settings_start_unsaved_save_with_a_revision_and_refuse_a_stale_one()
    {
        var token = await _site.SignInAsync();
        var loaded = await _catalog.GetAccountProfileAsync(token, default);
        Assert.Equal((WebsiteStandIn.Name, WebsiteStandIn.Email, null), (loaded.SignInDisplayName, loaded.SignInEmail, loaded.Settings));
        var draft = new AccountProfileDraft("Ada L.", "ada@studio.example", "London", "Europe/London");
        // A null revision claims no earlier save; the first save returns revision 1.
        var saved = await _catalog.UpdateAccountProfileAsync(new(draft, null), token, default);
        Assert.Equal((draft, 1L), (saved.Settings.Profile, saved.Settings.Revision));
        // A second save with a null revision is stale and refused, and the stored profile keeps
        // the first draft.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => _catalog.UpdateAccountProfileAsync(new(draft with { Location = "Paris" }, null), token, default));
        Assert.Contains("changed elsewhere", stale.Message);
        Assert.Equal(draft, (await _catalog.GetAccountProfileAsync(token, default)).Settings.Profile);
    }

    [Fact]
    public async Task Artist_saves_reloads_updates_by_revision_and_a_taken_slug_is_refused()
    {
        var token = await _site.SignInAsync();
        var draft = new ArtistPortfolioDraft(Guid.NewGuid(), "nova-lights", "Nova Lights", Links: [new("Site", "https://nova.example")]);
        var saved = await _catalog.UpdateArtistAsync(draft, null, token, default);
        var reloaded = Assert.Single(await _catalog.GetArtistsAsync(token, default));
        Assert.Equal((draft.Id, "nova-lights", "Nova Lights", 1L), (reloaded.Profile.Id, reloaded.Profile.Slug, reloaded.Profile.Name, reloaded.Revision));
        Assert.Equal(draft.Links, reloaded.Profile.Links);
        // Passing the revision of the first save lets the update through and moves it from 1 to 2.
        Assert.Equal(2, (await _catalog.UpdateArtistAsync(draft with { IsPublic = true }, saved.Revision, token, default)).Revision);
        // A different artist id with an existing slug is refused.
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => _catalog.UpdateArtistAsync(new(Guid.NewGuid(), "nova-lights", "Other"), null, token, default));
        Assert.Contains("is taken", taken.Message);
    }
}
