using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using MelnoDor.Contracts.Accounts;
using MelnoDor.Contracts.Artists;
using MelnoDor.Contracts.Hub;
using MelnoDor.Hub.Models;

namespace MelnoDor.Hub.Services;

/// <summary>Activations is null when they could not be read; ActivationWarning then says so.</summary>
public sealed record HubLibraryRefresh(IReadOnlyList<HubDeviceActivationResponse>? Activations, string? ActivationWarning);

/// <summary>
/// The Hub's client of the DRAROVIO website API: JSON with the contract records, the account's
/// access token as bearer on every call. A refusal the website explains (a problem response with a
/// detail) throws InvalidOperationException with that detail; any other failure stays an
/// HttpRequestException.
/// </summary>
public sealed class HubApiCatalog
{
    private readonly HttpClient _http;
    private readonly Uri _website;

    public HubApiCatalog(HttpClient? transport, Uri? baseAddress) { _http = transport ?? new HttpClient(); _website = Website(baseAddress); }

    /// <summary>The given base, else the setting DRAROVIO_HUB_API, else the public website.</summary>
    internal static Uri Website(Uri? baseAddress) => baseAddress ?? new Uri(Environment.GetEnvironmentVariable("DRAROVIO_HUB_API") is { Length: > 0 } configured ? configured : "https://www.studio-portal.example/");

    public Task<HubAccountProfile> GetAccountProfileAsync(string accessToken, CancellationToken token) => Read<HubAccountProfile>(HttpMethod.Get, "api/hub/account", null, accessToken, token);
    public Task<HubAccountProfile> UpdateAccountProfileAsync(UpdateAccountProfile update, string accessToken, CancellationToken token) => Read<HubAccountProfile>(HttpMethod.Put, "api/hub/account", update, accessToken, token);
    public async Task<IReadOnlyList<ArtistPortfolio>> GetArtistsAsync(string accessToken, CancellationToken token) => await Read<ArtistPortfolio[]>(HttpMethod.Get, "api/hub/artists", null, accessToken, token);
    /// <summary>The draft's Id names the artist: an unknown Id creates one. expectedRevision is null for a new artist.</summary>
    public Task<ArtistPortfolio> UpdateArtistAsync(ArtistPortfolioDraft draft, long? expectedRevision, string accessToken, CancellationToken token) => Read<ArtistPortfolio>(HttpMethod.Put, "api/hub/artists" + (expectedRevision is { } revision ? "?expectedRevision=" + revision : ""), draft, accessToken, token);

    /// <summary>
    /// Hands the owned products to onProducts on the caller's context (no ConfigureAwait(false)
    /// before it), then reads the activations. Only a failure of that second read is turned into a
    /// warning; cancellation still throws.
    /// </summary>
    public async Task<HubLibraryRefresh> RefreshLibraryAsync(string accessToken, Action<IReadOnlyList<HubProduct>> onProducts, CancellationToken token)
    {
        var catalog = await Read<HubCatalogResponse>(HttpMethod.Get, "api/hub/catalog", null, accessToken, token);
        var owned = catalog.Products.Where(p => p.IsOwned).Select(Row).ToList();
        onProducts(owned);
        try { return new(await Read<HubDeviceActivationResponse[]>(HttpMethod.Get, "api/hub/activations", null, accessToken, token), null); }
        catch (Exception exception) when (!token.IsCancellationRequested) { return new(null, $"Loaded {owned.Count} owned products, but their device activations could not be read: {exception.Message}"); }
    }

    /// <summary>Fields the response lacks get the plainest value; an unknown ProductType reads as a sample library.</summary>
    private static HubProduct Row(HubProductResponse product) => new()
    {
        Id = product.Id, Name = product.Name, Description = product.Description, Version = product.Version, Sku = product.Sku, Size = product.DownloadSize,
        Kind = Enum.TryParse<HubProductKind>(product.ProductType, true, out var kind) ? kind : HubProductKind.Library,
        Accent = "", Tags = [], IsOwned = product.IsOwned, MaximumActivations = product.MaximumActivations
    };

    public Task<HubActivationResponse> ActivateAsync(Guid productId, string deviceId, string deviceName, string deviceFingerprint, string accessToken, CancellationToken token = default) =>
        Read<HubActivationResponse>(HttpMethod.Post, "api/hub/activations", new HubActivationRequest(productId, deviceId, deviceName, deviceFingerprint), accessToken, token);

    /// <summary>
    /// Streams the file into destination + ".partial" and moves it to destination only when its
    /// SHA-256 matches the offer's; on any failure the partial file is deleted and destination is
    /// left as it was.
    /// </summary>
    public async Task<string> DownloadAsync(Guid productId, string accessToken, string destination)
    {
        var offer = await Read<HubDownloadResponse>(HttpMethod.Get, $"api/hub/downloads/{productId}", null, accessToken, default);
        var partial = destination + ".partial";
        try
        {
            string actual;
            using (var response = await Send(HttpMethod.Get, offer.DownloadPath, null, accessToken, default))
            await using (var file = File.Create(partial))
            {
                await (await response.Content.ReadAsStreamAsync()).CopyToAsync(file);
                file.Position = 0;
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
            }
            if (!actual.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{offer.FileName} does not match its SHA-256 checksum; nothing was saved.");
            File.Move(partial, destination, true);
            return destination;
        }
        finally { File.Delete(partial); }
    }

    private async Task<T> Read<T>(HttpMethod method, string path, object? body, string accessToken, CancellationToken token)
    {
        using var response = await Send(method, path, body, accessToken, token);
        return (await response.Content.ReadFromJsonAsync<T>(token))!;
    }

    /// <summary>Returns a successful response with its body unread; the caller disposes it.</summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, string accessToken, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, new Uri(_website, path)) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        try
        {
            if (!response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType == "application/problem+json" && (await response.Content.ReadFromJsonAsync<Problem>(token))?.Detail is { Length: > 0 } detail)
                throw new InvalidOperationException(detail);
            return response.EnsureSuccessStatusCode();
        }
        catch { response.Dispose(); throw; }
    }

    private sealed record Problem(string? Detail);
}
