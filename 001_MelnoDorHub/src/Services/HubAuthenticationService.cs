namespace MelnoDor.Hub.Services;

public sealed class HubAuthenticationService
{
    public Task<HubAccount> SignInAsync() => throw new NotImplementedException();
}
