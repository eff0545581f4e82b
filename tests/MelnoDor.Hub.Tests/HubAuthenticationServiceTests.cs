using System.Net;
using System.Web;
using System.Runtime.Versioning;
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

/// <summary>
/// The only tests that change PATH (to pick the browser stand-in); they stay in this one class so
/// they never run at the same time.
/// </summary>
[Collection("Browser")]
public sealed class HubAuthenticationServiceTests(WebsiteStandIn site) : IClassFixture<WebsiteStandIn>, IDisposable
{
    /// <summary>
    /// PATH is captured at construction so Dispose can restore it after a test prepends its stub
    /// folder.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH")!, _log = Path.GetTempFileName();
    public void Dispose() { Environment.SetEnvironmentVariable("PATH", _path); Environment.SetEnvironmentVariable("DRAROVIO_BROWSER_LOG", null); }

    [Fact]
    public async Task Sign_in_through_the_browser_returns_the_started_account_with_a_token_the_catalog_accepts()
    {
        Environment.SetEnvironmentVariable("PATH", WebsiteStandIn.Stubs + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("DRAROVIO_BROWSER_LOG", _log);
        var account = await new HubAuthenticationService(site.BaseAddress).SignInAsync();
        Assert.Equal((WebsiteStandIn.Email, WebsiteStandIn.Name), (account.Email, account.DisplayName));
        Assert.Empty(await new HubApiCatalog(null, site.BaseAddress).GetArtistsAsync(account.AccessToken, default));
        // The logged URL shows the service asks the site to redirect back to a listener on
        // 127.0.0.1.
        Assert.StartsWith(site.BaseAddress + "signin?redirect_uri=http%3A%2F%2F127.0.0.1%3A", File.ReadAllText(_log));
    }

    [Fact, SupportedOSPlatform("linux")]
    public async Task A_redirect_with_the_wrong_state_is_refused_and_fails_the_sign_in()
    {
        var browser = Directory.CreateTempSubdirectory().FullName;
        // This xdg-open only appends the URL it is given to the log and never follows it, leaving
        // the redirect to the test.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{_log}'\n");
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + _path);
        var signIn = new HubAuthenticationService(site.BaseAddress).SignInAsync();
        // Polls for up to 200 × 50 ms = 10 s until the sign-in URL has been logged.
        for (var wait = 0; wait < 200 && File.ReadAllText(_log).Length == 0; wait++) await Task.Delay(50);
        var redirect = HttpUtility.ParseQueryString(new Uri(File.ReadAllText(_log).Trim()).Query)["redirect_uri"];
        // A forged token with a wrong state gets 400, and the pending sign-in then fails instead
        // of accepting it.
        using var answer = await new HttpClient().GetAsync(redirect + "?access_token=forged&state=wrong");
        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        await Assert.ThrowsAsync<InvalidOperationException>(() => signIn);
    }
}
