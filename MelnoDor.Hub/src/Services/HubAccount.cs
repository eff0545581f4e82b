namespace MelnoDor.Hub.Services;

/// <summary>The signed-in website account; AccessToken is sent as the bearer on every catalog call.</summary>
public sealed record HubAccount(string AccessToken, string Email, string DisplayName);
