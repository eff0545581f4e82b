using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace MelnoDor.Hub.Tests;

/// <summary>
/// Runs the website stand-in (stubs/MelnoDor.WebsiteStandIn, copied into the test output by the
/// project reference) as its own process on a free 127.0.0.1 port with the account Email/Name,
/// waits until it answers and kills it on dispose. Http is bound to BaseAddress and does not follow
/// redirects; it is for the test-only routes.
/// </summary>
public sealed class WebsiteStandIn : IDisposable
{
    public const string Email = "ada@example.com", Name = "Ada Lovelace";
    private readonly Process _process;
    public Uri BaseAddress { get; }
    public HttpClient Http { get; }

    /// <summary>The repository's stubs/ folder, found by walking up from the test output.</summary>
    public static string Stubs
    {
        get
        {
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); ; folder = folder.Parent ?? throw new DirectoryNotFoundException("No stubs/ above the test output."))
                if (File.Exists(Path.Combine(folder.FullName, "MelnoDor.slnx"))) return Path.Combine(folder.FullName, "stubs");
        }
    }

    public WebsiteStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"); probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "MelnoDor.WebsiteStandIn.dll"), "--urls", BaseAddress.AbsoluteUri.TrimEnd('/'), "--account-email", Email, "--account-name", Name })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        var log = new StringBuilder();
        _process.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = BaseAddress };
        for (var attempt = 0; ; attempt++)
            try { Http.GetAsync("api/hub/account").GetAwaiter().GetResult().Dispose(); return; }
            catch (HttpRequestException exception)
            {
                if (_process.HasExited || attempt == 150) { Dispose(); lock (log) throw new InvalidOperationException("The website stand-in did not start:\n" + log, exception); }
                Thread.Sleep(200);
            }
    }

    /// <summary>A fresh access token for the account, read from the sign-in page's redirect without a browser.</summary>
    public async Task<string> SignInAsync()
    {
        using var response = await Http.GetAsync("signin?redirect_uri=http%3A%2F%2F127.0.0.1%3A9%2F&state=test");
        return HttpUtility.ParseQueryString(response.Headers.Location!.Query)["access_token"]!;
    }

    /// <summary>Grants the product with this SKU to the account through the test-only route.</summary>
    public async Task GrantAsync(string sku) => (await Http.PostAsync($"test/grants?email={Email}&sku={sku}", null)).EnsureSuccessStatusCode().Dispose();

    public void Dispose()
    {
        Http.Dispose();
        if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(); }
        _process.Dispose();
    }
}
