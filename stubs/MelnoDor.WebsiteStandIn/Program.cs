// DRAROVIO website stand-in, for tests and tries: replaces the website https://www.studio-portal.example/ that the Hub
// calls. It signs in the one account it was started with, serves the Hub API from memory (catalog, downloads, account
// settings, artists), answers purchases unpaid (only POST test/grants, used by tests and tries, grants a product) and,
// as licence server, refuses every activation.
// Start: dotnet run --project stubs/MelnoDor.WebsiteStandIn -- --urls http://127.0.0.1:5080 --account-email ada@example.com --account-name "Ada Lovelace"
// Route groups live in their own files, each mapped below by an extension method on WebApplication.
using MelnoDor.WebsiteStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(new Accounts(new(builder.Configuration["account-email"] ?? throw new ArgumentException("Start with --account-email ADDRESS."),
    builder.Configuration["account-name"] ?? throw new ArgumentException("Start with --account-name NAME."))));
builder.Services.AddSingleton(Website.Load(Path.Combine(AppContext.BaseDirectory, "website-catalog.json")));
var app = builder.Build();
app.MapSignIn();
app.MapWebsite();
app.MapHubAudio();
app.Run();
