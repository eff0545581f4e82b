using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MelnoDor.Hub.Services;

/// <summary>
/// Signs in through the website's sign-in page in the system browser; the Hub never sees the
/// password. The website redirects to a loopback address on 127.0.0.1 with the access token and
/// the state sent. baseAddress is resolved as in HubApiCatalog.
/// </summary>
public sealed class HubAuthenticationService(Uri? baseAddress = null)
{
    private readonly Uri _website = HubApiCatalog.Website(baseAddress);
    private readonly HubApiCatalog _catalog = new(null, baseAddress);

    /// <summary>
    /// Only the first request to the loopback address is answered. A wrong state or a missing token
    /// fails the sign-in, as does no answer within 5 minutes. The email and display name come from
    /// the account profile read with the new token.
    /// </summary>
    public async Task<HubAccount> SignInAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var redirect = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        Process.Start(new ProcessStartInfo(new Uri(_website, $"signin?redirect_uri={Uri.EscapeDataString(redirect)}&state={state}").AbsoluteUri) { UseShellExecute = true })?.Dispose();
        HttpListenerContext answer;
        try { answer = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5)); }
        catch (TimeoutException) { throw new TimeoutException("The browser sign-in did not come back within 5 minutes. Try again."); }
        var accessToken = answer.Request.QueryString["state"] == state ? answer.Request.QueryString["access_token"] : null;
        answer.Response.StatusCode = accessToken is { Length: > 0 } ? 200 : 400;
        await answer.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.Response.StatusCode == 200 ? "Signed in. You can return to DRAROVIO Hub." : "Sign-in refused: this answer does not belong to the Hub's sign-in."));
        answer.Response.Close();
        if (accessToken is not { Length: > 0 }) throw new InvalidOperationException("The sign-in answer did not match this sign-in request. Try again.");
        var profile = await _catalog.GetAccountProfileAsync(accessToken, CancellationToken.None);
        return new HubAccount(accessToken, profile.SignInEmail, profile.SignInDisplayName);
    }
}
