using MelnoDor.Contracts.Accounts;
using MelnoDor.Contracts.Artists;
using MelnoDor.Contracts.Hub;
using MelnoDor.Hub.Models;

namespace MelnoDor.Hub.Services;

/// <summary>Activations is null when they could not be read; ActivationWarning then says so.</summary>
public sealed record HubLibraryRefresh(IReadOnlyList<HubDeviceActivationResponse>? Activations, string? ActivationWarning);

public sealed class HubApiCatalog
{
    public HubApiCatalog(HttpClient? transport, Uri? baseAddress) { }
    public Task<HubAccountProfile> GetAccountProfileAsync(string accessToken, CancellationToken token) => throw new NotImplementedException();
    public Task<HubAccountProfile> UpdateAccountProfileAsync(UpdateAccountProfile update, string accessToken, CancellationToken token) => throw new NotImplementedException();
    public Task<IReadOnlyList<ArtistPortfolio>> GetArtistsAsync(string accessToken, CancellationToken token) => throw new NotImplementedException();
    public Task<ArtistPortfolio> UpdateArtistAsync(ArtistPortfolioDraft draft, long? expectedRevision, string accessToken, CancellationToken token) => throw new NotImplementedException();
    public Task<HubLibraryRefresh> RefreshLibraryAsync(string accessToken, Action<IReadOnlyList<HubProduct>> onProducts, CancellationToken token) => throw new NotImplementedException();
    public Task<HubActivationResponse> ActivateAsync(Guid productId, string deviceId, string deviceName, string deviceFingerprint, string accessToken, CancellationToken token = default) => throw new NotImplementedException();
    public Task<string> DownloadAsync(Guid productId, string accessToken, string destination) => throw new NotImplementedException();
}
