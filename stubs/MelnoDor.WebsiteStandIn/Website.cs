// Stand-in for the DRAROVIO website's Hub API (part of the website stand-in): catalog, downloads, account settings
// and artists in memory; as billing it answers unpaid, as licence server it refuses every activation.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelnoDor.Contracts.Accounts;
using MelnoDor.Contracts.Artists;
using MelnoDor.Contracts.Hub;

namespace MelnoDor.WebsiteStandIn;

/// <summary>A catalog product with the ZIP built for it at start and that ZIP's SHA-256 in hex.</summary>
public sealed record StandInProduct(HubProductResponse Listing, byte[] Zip, string Sha256)
{
    public string FileName => $"{Listing.Slug}-{Listing.Version}.zip";
}

/// <summary>
/// The website's state, in memory only: the catalog, the products granted to each account, account
/// settings and artists. Accounts are keyed by email. Every refusal is a problem response whose
/// detail the Hub shows.
/// </summary>
public sealed partial class Website(IReadOnlyList<StandInProduct> products)
{
    private readonly Lock _gate = new();
    private readonly HashSet<(string Email, Guid ProductId)> _grants = [];
    private readonly Dictionary<string, SavedAccountProfile> _settings = [];
    private readonly Dictionary<Guid, (string Email, ArtistPortfolio Portfolio)> _artists = [];

    private sealed record CatalogFile(string About, HubProductResponse[] Products);

    /// <summary>Reads the catalog file and builds each product's ZIP, one README.txt under its slug; DownloadSize is the ZIP's length.</summary>
    public static Website Load(string catalogFile) => new(JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(catalogFile), JsonSerializerOptions.Web)!.Products.Select(listing =>
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        using (var readme = new StreamWriter(zip.CreateEntry(listing.Slug + "/README.txt").Open()))
            readme.Write($"{listing.Name} {listing.Version}\n{listing.Description}\n");
        var bytes = memory.ToArray();
        return new StandInProduct(listing with { DownloadSize = $"{bytes.Length:N0} bytes" }, bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }).ToArray());

    private bool Owns(WebsiteAccount account, Guid productId) { lock (_gate) return _grants.Contains((account.Email, productId)); }

    public IResult Catalog(WebsiteAccount account) => Results.Ok(new HubCatalogResponse(products.Select(p => p.Listing with { IsOwned = Owns(account, p.Listing.Id) }).ToArray(), DateTimeOffset.UtcNow));

    /// <summary>The billing stand-in's only way to own a product: a call from a test or a try.</summary>
    public IResult Grant(string email, string sku, WebsiteAccount account)
    {
        if (!email.Equals(account.Email, StringComparison.OrdinalIgnoreCase)) return Results.Problem($"No account {email}.", statusCode: 404);
        if (products.FirstOrDefault(p => p.Listing.Sku.Equals(sku, StringComparison.OrdinalIgnoreCase)) is not { } product) return Results.Problem($"No product {sku}.", statusCode: 404);
        lock (_gate) _grants.Add((account.Email, product.Listing.Id));
        return Results.NoContent();
    }

    /// <summary>404 for an unknown product, 403 when the account does not own it, else the answer for the product.</summary>
    public IResult Owned(WebsiteAccount account, Guid productId, Func<StandInProduct, IResult> answer) =>
        products.FirstOrDefault(p => p.Listing.Id == productId) is not { } product ? Results.Problem("No such product.", statusCode: 404)
        : !Owns(account, productId) ? Results.Problem($"This account does not own {product.Listing.Name}. Buy it on the website first.", statusCode: 403)
        : answer(product);

    public IResult Profile(WebsiteAccount account) { lock (_gate) return Results.Ok(new HubAccountProfile(account.DisplayName, account.Email, _settings.GetValueOrDefault(account.Email)!)); }

    /// <summary>Saves when ExpectedRevision is the stored revision (null before the first save); the revision then goes up by one.</summary>
    public IResult SaveProfile(WebsiteAccount account, UpdateAccountProfile update)
    {
        lock (_gate)
        {
            var stored = _settings.GetValueOrDefault(account.Email);
            if (update.ExpectedRevision != stored?.Revision) return Results.Problem("Your account settings were changed elsewhere since you loaded them. Reload, then save again.", statusCode: 409);
            _settings[account.Email] = new(update.Profile, (stored?.Revision ?? 0) + 1, DateTimeOffset.UtcNow);
        }
        return Profile(account);
    }

    public IResult Artists(WebsiteAccount account) { lock (_gate) return Results.Ok(_artists.Values.Where(a => a.Email == account.Email).Select(a => a.Portfolio).OrderBy(a => a.Profile.Name, StringComparer.OrdinalIgnoreCase).ToArray()); }

    /// <summary>
    /// Creates the artist when its Id is new, else updates it with the same revision rule as the
    /// settings. The slug must be free among all accounts' artists.
    /// </summary>
    public IResult SaveArtist(WebsiteAccount account, ArtistPortfolioDraft draft, long? expectedRevision)
    {
        if (!SlugPattern().IsMatch(draft.Slug)) return Results.Problem("The portfolio address may hold only lowercase letters, digits and hyphens.", statusCode: 400);
        lock (_gate)
        {
            var stored = _artists.GetValueOrDefault(draft.Id);
            if (stored.Email is { } owner && owner != account.Email) return Results.Problem("This artist belongs to another account.", statusCode: 403);
            if (expectedRevision != stored.Portfolio?.Revision) return Results.Problem("This artist was changed elsewhere since you loaded it. Reload, then save again.", statusCode: 409);
            if (_artists.Values.Any(a => a.Portfolio.Profile.Id != draft.Id && a.Portfolio.Profile.Slug == draft.Slug)) return Results.Problem($"The portfolio address {draft.Slug} is taken. Choose another.", statusCode: 409);
            var saved = new ArtistPortfolio(draft, (stored.Portfolio?.Revision ?? 0) + 1, DateTimeOffset.UtcNow);
            _artists[draft.Id] = (account.Email, saved);
            return Results.Ok(saved);
        }
    }

    [GeneratedRegex("^[a-z0-9-]+$")]
    private static partial Regex SlugPattern();
}

public static class WebsiteRoutes
{
    /// <summary>The Hub API routes; all but test/grants need a bearer token from the sign-in stand-in.</summary>
    public static void MapWebsite(this WebApplication app)
    {
        var accounts = app.Services.GetRequiredService<Accounts>();
        var site = app.Services.GetRequiredService<Website>();
        app.MapGet("api/hub/account", (HttpRequest request) => accounts.Answer(request, site.Profile));
        app.MapPut("api/hub/account", (HttpRequest request, UpdateAccountProfile update) => accounts.Answer(request, account => site.SaveProfile(account, update)));
        app.MapGet("api/hub/artists", (HttpRequest request) => accounts.Answer(request, site.Artists));
        app.MapPut("api/hub/artists", (HttpRequest request, ArtistPortfolioDraft draft, long? expectedRevision) => accounts.Answer(request, account => site.SaveArtist(account, draft, expectedRevision)));
        app.MapGet("api/hub/catalog", (HttpRequest request) => accounts.Answer(request, site.Catalog));
        app.MapGet("api/hub/activations", (HttpRequest request) => accounts.Answer(request, _ => Results.Ok(Array.Empty<HubDeviceActivationResponse>())));
        app.MapPost("api/hub/activations", (HttpRequest request) => accounts.Answer(request, _ => Results.Problem("Activation refused: the licence server grants no device licence to this account.", statusCode: 403)));
        app.MapGet("api/hub/downloads/{productId:guid}", (HttpRequest request, Guid productId) => accounts.Answer(request, account => site.Owned(account, productId, product =>
            Results.Ok(new HubDownloadResponse(productId, product.FileName, product.Listing.Version, product.Sha256, $"files/{productId}/{product.FileName}")))));
        app.MapGet("files/{productId:guid}/{fileName}", (HttpRequest request, Guid productId) => accounts.Answer(request, account => site.Owned(account, productId, product => Results.File(product.Zip, "application/zip", product.FileName))));
        app.MapPost("test/grants", (string email, string sku) => site.Grant(email, sku, accounts.Account));
    }
}
