// Stand-in for the website identity provider's sign-in page (part of the DRAROVIO website stand-in): signs in the one
// account the stand-in was started with and redirects to the Hub's loopback address with a fresh bearer token.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace MelnoDor.WebsiteStandIn;

public sealed record WebsiteAccount(string Email, string DisplayName);

/// <summary>The account the stand-in was started with and the bearer tokens issued for it.</summary>
public sealed class Accounts(WebsiteAccount account)
{
    private readonly ConcurrentDictionary<string, WebsiteAccount> _tokens = new();
    public WebsiteAccount Account => account;

    public string Issue() { var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); _tokens[token] = account; return token; }

    /// <summary>The account of the request's bearer token, or null.</summary>
    public WebsiteAccount? Find(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && _tokens.TryGetValue(header["Bearer ".Length..], out var found) ? found : null;

    /// <summary>401 without a known bearer token, otherwise the handler's answer for its account.</summary>
    public IResult Answer(HttpRequest request, Func<WebsiteAccount, IResult> handler) => Find(request) is { } found ? handler(found) : Results.Problem("Sign in again: the website does not know this sign-in.", statusCode: 401);
}

public static class SignInRoutes
{
    /// <summary>
    /// GET signin?redirect_uri=&amp;state=: signs in the started account under a fresh token and
    /// redirects at once to the loopback redirect_uri with access_token and state.
    /// </summary>
    public static void MapSignIn(this WebApplication app)
    {
        var accounts = app.Services.GetRequiredService<Accounts>();
        app.MapGet("signin", (string redirect_uri, string state) =>
            Uri.TryCreate(redirect_uri, UriKind.Absolute, out var target) && target.Scheme == "http" && target.IsLoopback
                ? Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["access_token"] = accounts.Issue(), ["state"] = state }))
                : Results.Problem("redirect_uri must be an http address on the loopback interface.", statusCode: 400));
    }
}
