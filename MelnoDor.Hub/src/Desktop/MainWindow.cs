/*
 * Main desktop window that builds its sidebar-and-content layout in code and switches between four
 * work areas: the purchased product library, a local audio library served by an audio worker, a
 * Studio pairing panel, and account and artist management backed by the server catalog. Connect
 * sets `_account`. Account-bound async work captures that account and compares it by reference
 * after each await, so results that arrive after a new sign-in are dropped. Each area has its own
 * busy flag and cancellation source, and the window's Closed handlers cancel them. Local library
 * actions send JSON requests tagged by a `type` field to the worker and rebuild file cards from
 * the JSON it returns.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics;
using MelnoDor.AudioAgent;
using MelnoDor.Contracts.Accounts;
using MelnoDor.Contracts.Artists;
using MelnoDor.Contracts.Audio;
using MelnoDor.Hub.Models;
using MelnoDor.Hub.Services;
using System.Text.Json;
namespace MelnoDor.Hub.Desktop;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Parsed once when the type initializes; Button(accent: true) fills primary buttons with this
    /// color.
    /// </summary>
    private static readonly Color Accent = Color.Parse("#B8FF42");
    /// <summary>
    /// Holds one card per entry in _artistLinks; RenderArtistLinks rebuilds it from that list, so
    /// the list is the source of truth.
    /// </summary>
    private readonly StackPanel _linkInputs = new() { Spacing = 8 };
    /// <summary>
    /// Holds one card per entry in _artistSongs; RenderArtistSongs rebuilds it from that list.
    /// </summary>
    private readonly StackPanel _songInputs = new() { Spacing = 8 };
    /// <summary>
    /// Its items are ComboBoxItem objects whose Tag holds the ArtistPortfolio, built by
    /// RenderArtistChoices.
    /// </summary>
    private readonly ComboBox _artistChoices = new() { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Choose a saved artist" };
    private readonly TextBlock _artistSelectionInfo = Copy("New artist — not saved yet.");
    private readonly Button _viewArtist = Button("View public portfolio");
    /// <summary>
    /// These are assigned in BuildAccountManagement, which runs from the constructor through
    /// BuildShell, so they are null only during construction; Nav still null-checks each one.
    /// </summary>
    private StackPanel? _managementContent, _profilePage, _artistsPage;
    private Border? _profileCard, _artistCard;
    /// <summary>
    /// The last artist list received from the server, used for the "Saved artists" count in the
    /// selection line.
    /// </summary>
    private IReadOnlyList<ArtistPortfolio> _ownedArtists = [];
    private readonly TextBlock _managementStatus = Text("Sign in to review account settings and your artists.", 12, "#A5ABB4");
    private readonly TextBlock _signInIdentity = Text("", 12, "#FFFFFF");
    /// <summary>
    /// Each number is the MaxLength of that text box.
    /// </summary>
    private readonly TextBox _profileName = Input(100), _profileEmail = Input(254), _profileLocation = Input(100), _profileZone = Input(100);
    private readonly TextBox _artistName = Input(100), _artistSlug = Input(60), _artistTagline = Input(180);
    private readonly TextBox _artistBio = Input(4000), _artistGenres = Input(200), _artistLocation = Input(100);
    private readonly ComboBox _artistTheme = new() { ItemsSource = new[] { "violet", "cyan", "amber", "rose" }, SelectedIndex = 0 };
    private readonly CheckBox _artistPublic = new() { Content = "Display in The Artist Corner", Foreground = Brushes.White };
    /// <summary>
    /// Settings last returned by the server; its Revision goes back with the next account save.
    /// </summary>
    private SavedAccountProfile? _savedProfile;
    /// <summary>
    /// Null while a new, unsaved artist is being edited; otherwise its Revision is sent with the
    /// next save.
    /// </summary>
    private ArtistPortfolio? _editingArtist;
    /// <summary>
    /// Id of the artist in the editor: the saved profile's id, or a fresh Guid for a new artist, so
    /// a first save already carries a client-generated id.
    /// </summary>
    private Guid _artistId = Guid.NewGuid();
    private readonly List<LinkEdit> _artistLinks = [];
    private readonly List<SongEdit> _artistSongs = [];
    /// <summary>
    /// _managementBusy lets ManagementRun run one request at a time; _artistDirty marks unsaved
    /// user edits; _settingArtist is true while code, not the user, fills the artist fields, so
    /// those writes do not set _artistDirty.
    /// </summary>
    private bool _managementBusy, _artistDirty, _settingArtist;
    /// <summary>
    /// Source of the in-flight management request; ResetAccountManagement and window close cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _managementRequest;

    /// <summary>
    /// Runs one server action for the signed-in account with both pages disabled. It captures the
    /// account, passes it and a fresh token to the action, and turns errors into status text only
    /// if that account is still current. The finally block restores the flags only while
    /// _managementRequest still points at this run. For example, if the user reconnects during a
    /// load, ResetAccountManagement cancels and clears the request; the old run then sees a
    /// different account and leaves the new account's state alone.
    /// </summary>
    private async Task ManagementRun( Func<HubAccount, CancellationToken, Task> action)
    {
        // A second call while one is running returns silently.
        if (_managementBusy) return;
        // The account is captured here; every later check compares _account against this
        // reference, not against the email.
        if (_account is not { } account) { _managementStatus.Text = "Sign in with your DRAROVIO account first."; return; }
        using var lifetime = new CancellationTokenSource();
        _managementRequest = lifetime;
        _managementBusy = true;
        // Disabling both pages keeps the user from editing fields that the request's result is
        // about to overwrite.
        _profilePage!.IsEnabled = _artistsPage!.IsEnabled = false;
        _managementStatus.Text = "Connecting to your website account...";
        // A cancellation or failure that belongs to an account that has since been replaced
        // returns without touching the status, because the status now belongs to the new sign-in.
        try { await action(account, lifetime.Token); }
        catch (OperationCanceledException) { if (!ReferenceEquals(_account, account)) return; _managementStatus.Text = "Request canceled. Reload to verify the saved state."; }
        catch (Exception exception)
        {
            if (!ReferenceEquals(_account, account)) return;
            // Network failures get a fixed hint that the server update may still be pending; other
            // exceptions show their own message.
            _managementStatus.Text = exception is HttpRequestException ? "Profile service unavailable. Check your connection and reload; the website update may still be pending." : exception.Message;
        }
        finally
        {
            // A run that was superseded by ResetAccountManagement skips this, so it cannot clear
            // the busy flag of a newer request.
            if (ReferenceEquals(_managementRequest, lifetime)) {
                _managementRequest = null;
                _managementBusy = false;
                // The pages are re-enabled only while someone is signed in.
                _profilePage.IsEnabled = _artistsPage.IsEnabled = _account is not null;
            }
        }
    }

    /// <summary>
    /// Called after each await inside a management action and before results touch the UI. It
    /// throws OperationCanceledException when the token fired or the account changed, so
    /// ManagementRun treats a stale result as a silent cancel.
    /// </summary>
    private void EnsureManagementAccount(HubAccount account, CancellationToken token) { token.ThrowIfCancellationRequested(); if (!ReferenceEquals(_account, account)) throw new OperationCanceledException(); }
    /// <summary>
    /// The section "account" loads the profile; any other value loads the artist list and opens its
    /// first entry, or a blank draft when the list is empty.
    /// </summary>
    private async Task LoadAccountManagement(string section)
    {
        await ManagementRun(async (account, token) => {
            if (section == "account") { var profile = await _catalog.GetAccountProfileAsync(account.AccessToken, token); EnsureManagementAccount(account, token); ApplyProfile(profile); }
            else { var artists = await _catalog.GetArtistsAsync(account.AccessToken, token); EnsureManagementAccount(account, token); RenderArtistChoices(artists); EditArtist(artists.FirstOrDefault()); }
            // Set after either branch succeeds; if a step throws, ManagementRun sets the status
            // instead.
            _managementStatus.Text = "Loaded from your website account. No profile data is saved on this computer."; });
    }

    /// <summary>
    /// Copies a server profile into the settings form. When the account has no saved settings yet,
    /// it builds a default from the display name, the sign-in identity, an empty location and the
    /// "UTC" time zone.
    /// </summary>
    private void ApplyProfile(HubAccountProfile value)
    {
        _savedProfile = value.Settings;
        // The identity is the server's sign-in email if it is not blank, else the local account
        // email, else an empty string.
        var identity = !string.IsNullOrWhiteSpace(value.SignInEmail) ? value.SignInEmail : _account?.Email ?? "";
        // For the default profile, the local account's display name is preferred over the server's
        // sign-in display name.
        var profile = value.Settings?.Profile ?? new(_account?.DisplayName ?? value.SignInDisplayName, identity, "", "UTC");
        _profileName.Text = profile.DisplayName;
        _profileEmail.Text = profile.ContactEmail;
        _profileLocation.Text = profile.Location;
        _profileZone.Text = profile.TimeZone;
        _signInIdentity.Text = "Signed in as: " + identity;
        // The sidebar name follows the saved display name, not the sign-in name.
        _accountName.Text = profile.DisplayName;
    }

    private void ResetAccountManagement()
    {
        // Connecting an account must invalidate every request or unsaved edit from the prior
        // account even when the signed-in email address is identical.
        _managementRequest?.Cancel();
        // Clearing the reference means the old run's finally block no longer matches and leaves
        // these flags to the new account.
        _managementRequest = null;
        _managementBusy = false;
        _savedProfile = null;
        _ownedArtists = [];
        // The combo box is emptied before EditArtist(null), so SelectCurrentArtist finds no item
        // and reports "Saved artists: 0".
        _artistChoices.ItemsSource = null;
        // Starts a blank draft with a new id and clears _artistDirty, so no unsaved edits carry
        // over to the next account.
        EditArtist(null);
        _profileName.Text = _profileEmail.Text = _profileLocation.Text = _profileZone.Text = "";
        _signInIdentity.Text = "";
        _managementStatus.Text = "Choose Account settings or My artists to load this sign-in's profiles.";
    }

    /// <summary>
    /// Returns true at once when nothing is dirty; otherwise it asks the user. Callers abort the
    /// switch, reload or sign-in when it returns false.
    /// </summary>
    private async Task<bool> DiscardArtist() => !_artistDirty || await Confirm("Discard unsaved artist changes?", "Switching or reloading will discard your unsaved artist edits. Continue?");
    /// <summary>
    /// Replaces the combo box items with one "Name | Public" or "Name | Private" entry per artist.
    /// _settingArtist is held while ItemsSource changes so the SelectionChanged handler ignores the
    /// reset, and then the artist being edited is selected again.
    /// </summary>
    private void RenderArtistChoices(IReadOnlyList<ArtistPortfolio> artists)
    {
        _ownedArtists = artists;
        _settingArtist = true;
        try { _artistChoices.ItemsSource = artists.Select(a => new ComboBoxItem { Content = a.Profile.Name + (a.Profile.IsPublic ? " | Public" : " | Private"), Tag = a }).ToArray(); }
        finally { _settingArtist = false; }
        SelectCurrentArtist();
    }

    /// <summary>
    /// Points the combo box and info line at _editingArtist. It saves and restores the previous
    /// flag instead of clearing it, so a call from inside EditArtist or RenderArtistChoices keeps
    /// their suppression in effect.
    /// </summary>
    private void SelectCurrentArtist()
    {
        // Keep this synchronous programmatic selection distinct from the tracked unsaved user edits.
        var previous = _settingArtist;
        _settingArtist = true;
        try {
            // Matching is by Profile.Id because a reload creates new portfolio objects; with a new
            // artist, or no match, the selection becomes null.
            _artistChoices.SelectedItem = (_artistChoices.ItemsSource as IEnumerable<ComboBoxItem>)?.FirstOrDefault(i => i.Tag is ArtistPortfolio v && v.Profile.Id == _editingArtist?.Profile.Id);
            // For example, editing a public artist "Nova" with 3 saved artists gives "Editing:
            // Nova | Public  Saved artists: 3".
            _artistSelectionInfo.Text = (_editingArtist is { } current ? "Editing: " + current.Profile.Name + (current.Profile.IsPublic ? " | Public" : " | Private") : "New artist — not saved yet.") + "  Saved artists: " + _ownedArtists.Count;
            // The public-portfolio button is shown only for an artist whose saved profile is
            // public.
            _viewArtist.IsVisible = _editingArtist?.Profile.IsPublic == true;
        }
        finally { _settingArtist = previous; }
    }

    /// <summary>
    /// Loads a saved artist into the form, or a blank private draft when item is null. All writes
    /// happen with _settingArtist set, so they do not count as edits, and _artistDirty is cleared
    /// once the form matches the loaded model.
    /// </summary>
    private void EditArtist(ArtistPortfolio? item)
    {
        _settingArtist = true;
        try {
            _editingArtist = item;
            _artistId = item?.Profile.Id ?? Guid.NewGuid();
            // The blank draft's slug is "artist-" plus the first 8 of the 32 hex digits of the new
            // id in "N" format; an id starting 3f2a9c1e gives "artist-3f2a9c1e". The theme is
            // "violet" and the draft starts private.
            var model = item?.Profile ?? new(_artistId, "artist-" + _artistId.ToString("N")[..8], "", "", "", "", "", "violet", false, null, null);
            _artistName.Text = model.Name; _artistSlug.Text = model.Slug; _artistTagline.Text = model.Tagline; _artistBio.Text = model.Bio;
            _artistGenres.Text = model.Genres; _artistLocation.Text = model.Location; _artistTheme.SelectedItem = model.Theme; _artistPublic.IsChecked = model.IsPublic;
            // Links are copied into mutable LinkEdit objects so the text boxes can write into
            // them; null link or song lists become empty.
            _artistLinks.Clear(); _artistLinks.AddRange((model.Links ?? []).Select(l => new LinkEdit { Label = l.Label, Url = l.Url }));
            _artistSongs.Clear(); _artistSongs.AddRange((model.Songs ?? []).Select(s => new SongEdit { Title = s.Title, Url = s.Url, Description = s.Description }));
            // The rows are rebuilt only after both lists are filled, and the combo box is synced
            // last, after the dirty flag is cleared.
            RenderArtistLinks(); RenderArtistSongs(); _artistDirty = false; SelectCurrentArtist();
        } finally { _settingArtist = false; }
    }

    /// <summary>
    /// Creates a text box for one link or song field. Text is set before the handler is attached,
    /// so the initial value neither calls changed nor marks the form dirty; later edits write
    /// through changed into the LinkEdit or SongEdit.
    /// </summary>
    private TextBox ArtistInput(string value, int max, Action<string> changed)
    {
        var input = Input(max); input.Text = value;
        input.PropertyChanged += (_, e) => { if (e.Property != TextBox.TextProperty) return; changed(input.Text ?? ""); if (!_settingArtist) _artistDirty = true; };
        return input;
    }

    /// <summary>
    /// Rebuilds every link row from _artistLinks. Each row's closures capture their own LinkEdit,
    /// so Remove deletes that object by reference and redraws the list.
    /// </summary>
    private void RenderArtistLinks()
    {
        _linkInputs.Children.Clear();
        foreach (var link in _artistLinks)
        {
            var row = new StackPanel { Spacing = 6 };
            Field(row, "Platform / label", ArtistInput(link.Label, 60, v => link.Label = v));
            Field(row, "HTTPS profile URL", ArtistInput(link.Url, 2000, v => link.Url = v));
            var remove = Button("Remove link");
            // A removal counts as an unsaved edit even though no text box changed.
            remove.Click += (_, _) => { _artistLinks.Remove(link); _artistDirty = true; RenderArtistLinks(); };
            row.Children.Add(remove);
            _linkInputs.Children.Add(Card(row, new(12)));
        }
    }

    /// <summary>
    /// Rebuilds every featured-song row from _artistSongs in the same way as the links, with three
    /// fields per song.
    /// </summary>
    private void RenderArtistSongs()
    {
        _songInputs.Children.Clear();
        foreach (var song in _artistSongs)
        {
            var row = new StackPanel { Spacing = 6 };
            Field(row, "Song title", ArtistInput(song.Title, 150, v => song.Title = v));
            Field(row, "HTTPS listening URL", ArtistInput(song.Url, 2000, v => song.Url = v));
            Field(row, "Short description", ArtistInput(song.Description, 300, v => song.Description = v));
            var remove = Button("Remove featured song");
            // Removes this song object by reference, marks the form dirty and redraws.
            remove.Click += (_, _) => { _artistSongs.Remove(song); _artistDirty = true; RenderArtistSongs(); };
            row.Children.Add(remove);
            _songInputs.Children.Add(Card(row, new(12)));
        }
    }

    /// <summary>
    /// Saves the editor as a draft. Confirmation is asked only when the box is checked and the
    /// artist is new or not yet public. It sends the previous revision (null for a new artist),
    /// reloads the editor from the server's response, then refreshes the selector. A network or
    /// timeout failure in that refresh only adds a hint, because the save itself already succeeded;
    /// other errors reach ManagementRun.
    /// </summary>
    private async Task SaveManagedArtist()
    {
        if (_artistPublic.IsChecked == true && (_editingArtist is null || !_editingArtist.Profile.IsPublic) && !await Confirm("Publish artist portfolio?", "Saving makes the artist biography, location, links and featured songs public in The Artist Corner. Continue?")) return;
        await ManagementRun(async (account, token) => {
            // The slug is trimmed and lowercased before sending; " My-Band " becomes "my-band".
            var slug = (_artistSlug.Text ?? "").Trim().ToLowerInvariant();
            var draft = new ArtistPortfolioDraft(_artistId, slug, _artistName.Text ?? "", _artistTagline.Text ?? "",
                _artistBio.Text ?? "", _artistGenres.Text ?? "", _artistLocation.Text ?? "", (_artistTheme.SelectedItem?.ToString()) ?? "violet",
                _artistPublic.IsChecked == true, _artistLinks.Select(l => new ArtistLink(l.Label, l.Url)).ToArray(),
                _artistSongs.Select(s => new FeaturedSong(s.Title, s.Url, s.Description)).ToArray());
            // The revision is null for a new artist.
            var saved = await _catalog.UpdateArtistAsync(draft, _editingArtist?.Revision, account.AccessToken, token);
            // EditArtist(saved) clears the dirty flag and stores the new revision for the next
            // save.
            EnsureManagementAccount(account, token); EditArtist(saved);
            // The message follows the visibility the server saved, not the checkbox state.
            _managementStatus.Text = saved.Profile.IsPublic ? "Artist profile saved publicly. Use View public portfolio or refresh The Artist Corner to see it." : "Artist profile saved privately to SharePoint. It is available in the saved artist selector above.";
            // Persisted-save confirmation is authoritative; artist list refresh can lag for other reasons.
            try { var artists = await _catalog.GetArtistsAsync(account.AccessToken, token); EnsureManagementAccount(account, token); RenderArtistChoices(artists); }
            catch (Exception refreshError) when (refreshError is HttpRequestException or TimeoutException) { _managementStatus.Text += " Reload the artist list to refresh it."; }
        });
    }

    /// <summary>
    /// Adds a button to the panel with a right and bottom margin that awaits the given action on
    /// each click.
    /// </summary>
    private static void AddAction(Panel panel, string label, Func<Task> action)
    {
        var button = Button(label); button.Margin = new(0, 0, 8, 8);
        button.Click += async (_, _) => await action();
        panel.Children.Add(button);
    }

    /// <summary>
    /// Builds the management container with an account-settings card and a hidden artists card. Nav
    /// shows one of them, and both pages stay disabled until ManagementRun finishes for a signed-in
    /// account.
    /// </summary>
    private Control BuildAccountManagement()
    {
        _managementContent = new StackPanel { Spacing = 16, Margin = new(34, 26), IsVisible = false };
        _managementContent.Children.Add(Copy("These are the profiles owned by your DRAROVIO customer sign-in. Studio sign-ins may have separate artists. Account and artist changes are shared with the website; audio asset and release saving stays in Studio."));
        _managementStatus.TextWrapping = TextWrapping.Wrap;
        _managementContent.Children.Add(_managementStatus);

        _profilePage = new StackPanel { Spacing = 12, IsEnabled = false };
        _profilePage.Children.Add(Text("ACCOUNT SETTINGS", 20, "#FFFFFF", FontWeight.SemiBold));
        _signInIdentity.TextWrapping = TextWrapping.Wrap;
        _profilePage.Children.Add(_signInIdentity);
        _profilePage.Children.Add(Copy("Your sign-in email and password are managed by Microsoft. Contact email below does not change your login. These settings stay private."));
        Field(_profilePage, "Display name", _profileName);
        Field(_profilePage, "Contact email (optional)", _profileEmail);
        Field(_profilePage, "Location (optional)", _profileLocation);
        Field(_profilePage, "Time zone (e.g. America/New_York or UTC)", _profileZone);
        var profileActions = new WrapPanel();
        // Sends the form with the saved settings' revision, or null if nothing was saved yet. Only
        // a null Text falls back to "UTC"; an empty box sends an empty string.
        AddAction(profileActions, "Save account settings", async () => await ManagementRun(async (account, token) => {
            var profile = await _catalog.UpdateAccountProfileAsync(new UpdateAccountProfile(new AccountProfileDraft(_profileName.Text ?? "", _profileEmail.Text ?? "", _profileLocation.Text ?? "", _profileZone.Text ?? "UTC"), _savedProfile?.Revision), account.AccessToken, token);
            EnsureManagementAccount(account, token); ApplyProfile(profile); _managementStatus.Text = "Account settings saved to SharePoint and shared with the website."; }));
        // Reloading the account settings does not check for unsaved changes; it overwrites the
        // form.
        AddAction(profileActions, "Reload settings", () => LoadAccountManagement("account"));
        AddAction(profileActions, "Open website settings", () => { Browse("/account/settings"); return Task.CompletedTask; });
        _profilePage.Children.Add(profileActions);
        _profileCard = Card(_profilePage, new(22)); _managementContent.Children.Add(_profileCard);

        _artistsPage = new StackPanel { Spacing = 12, IsEnabled = false, IsVisible = false };
        _artistsPage.Children.Add(Text("MY ARTISTS", 20, "#FFFFFF", FontWeight.SemiBold));
        var artistListActions = new WrapPanel();
        // Reloading is gated on DiscardArtist because a reload replaces the form with the first
        // saved artist.
        AddAction(artistListActions, "Reload my artists", async () => { if (await DiscardArtist()) await LoadAccountManagement("artists"); });
        // Starting a new artist is also gated, because it clears the form.
        AddAction(artistListActions, "New artist", async () => { if (await DiscardArtist()) EditArtist(null); });
        AddAction(artistListActions, "Open website artists", () => { Browse("/account/profile"); return Task.CompletedTask; });
        _artistsPage.Children.Add(artistListActions);
        Field(_artistsPage, "Select a saved artist (private and public)", _artistChoices);
        _artistsPage.Children.Add(_artistSelectionInfo);
        // Reacts only to user choices: programmatic changes, items without a portfolio, and
        // reselecting the artist already open are ignored. If the user keeps their edits, the
        // selection is pointed back at the artist being edited.
        _artistChoices.SelectionChanged += async (_, _) =>
        {
            if (_settingArtist || _artistChoices.SelectedItem is not ComboBoxItem { Tag: ArtistPortfolio selected } || selected.Profile.Id == _editingArtist?.Profile.Id) return;
            if (await DiscardArtist()) EditArtist(selected); else SelectCurrentArtist();
        };
        _viewArtist.IsVisible = false;
        // The slug is escaped so it forms a single path segment of the portfolio address.
        _viewArtist.Click += (_, _) => { if (_editingArtist is { Profile.IsPublic: true } a) Browse("/artists/corner/" + Uri.EscapeDataString(a.Profile.Slug)); };
        _artistsPage.Children.Add(_viewArtist);
        Field(_artistsPage, "Artist name", _artistName);
        Field(_artistsPage, "Portfolio address (lowercase letters, digits, hyphens)", _artistSlug);
        Field(_artistsPage, "Tagline", _artistTagline);
        // The biography accepts line breaks and wraps within a minimum height of 140.
        _artistBio.AcceptsReturn = true; _artistBio.MinHeight = 140; _artistBio.TextWrapping = TextWrapping.Wrap;
        Field(_artistsPage, "Biography", _artistBio);
        Field(_artistsPage, "Genres", _artistGenres);
        Field(_artistsPage, "Location", _artistLocation);
        Field(_artistsPage, "Profile color", _artistTheme);
        _artistsPage.Children.Add(Text("SOCIAL AND ARTIST LINKS (UP TO 12)", 12, "#FFFFFF"));
        _artistsPage.Children.Add(_linkInputs);
        var addLink = Button("Add link");
        // At most 12 links; further clicks do nothing.
        addLink.Click += (_, _) => { if (_artistLinks.Count < 12) { _artistLinks.Add(new()); _artistDirty = true; RenderArtistLinks(); } };
        _artistsPage.Children.Add(addLink);
        _artistsPage.Children.Add(Text("FEATURED SONGS (UP TO 3)", 12, "#FFFFFF"));
        _artistsPage.Children.Add(_songInputs);
        var addSong = Button("Add featured song");
        // At most 3 featured songs; further clicks do nothing.
        addSong.Click += (_, _) => { if (_artistSongs.Count < 3) { _artistSongs.Add(new()); _artistDirty = true; RenderArtistSongs(); } };
        _artistsPage.Children.Add(addSong);
        _artistsPage.Children.Add(_artistPublic);
        _artistsPage.Children.Add(Copy("Public profiles expose the biography, location, social links and featured songs in The Artist Corner. Leave unchecked for a private profile. Only represent artists you are authorized to manage."));
        var save = Button("Save artist profile", true);
        save.Click += async (_, _) => await SaveManagedArtist();
        _artistsPage.Children.Add(save);
        var artistStatus = Copy("");
        // Binding to the shared status block repeats the same message next to the save button.
        artistStatus.Bind(TextBlock.TextProperty, new Binding("Text") { Source = _managementStatus });
        _artistsPage.Children.Add(artistStatus);
        var returnToSelector = Button("Back to artist selector");
        returnToSelector.Click += (_, _) => _artistChoices.BringIntoView();
        _artistsPage.Children.Add(returnToSelector);
        // The artists card starts hidden; Nav shows it only for the "artists" section.
        _artistCard = Card(_artistsPage, new(22)); _artistCard.IsVisible = false;
        _managementContent.Children.Add(_artistCard);
        // User edits to the main artist fields mark the form dirty; writes made while
        // _settingArtist is set are skipped.
        foreach (var dirty in new TextBox[] { _artistName, _artistSlug, _artistTagline, _artistBio, _artistGenres, _artistLocation }) dirty.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && !_settingArtist) _artistDirty = true; };
        _artistPublic.IsCheckedChanged += (_, _) => { if (!_settingArtist) _artistDirty = true; };
        _artistTheme.SelectionChanged += (_, _) => { if (!_settingArtist) _artistDirty = true; };
        // Closing the window cancels any in-flight account request.
        Closed += (_, _) => _managementRequest?.Cancel();
        return _managementContent;
    }

    /// <summary>
    /// The connection to the Studio workspace. Its Status event is handled in
    /// InitializeEmployeeAudio by posting to the UI thread.
    /// </summary>
    private readonly EmployeeAudioConnection _employeeAudio = new(null, null, null);
    /// <summary>
    /// Canceled when the window closes; each pairing attempt links its token to this one.
    /// </summary>
    private readonly CancellationTokenSource _employeeLifetime = new();
    /// <summary>
    /// The running pairing attempt, if any; Disconnect and close cancel it.
    /// </summary>
    private CancellationTokenSource? _pairAttempt;
    private readonly TextBlock _employeeStatus = Text("Pair with your Studio website account, then approve a local folder.", 12, "#A5ABB4");
    private readonly TextBox _pairCode = new() { IsReadOnly = true, PlaceholderText = "Pairing code appears here" };
    private readonly Button _employeePair = Button("Pair Studio workspace", true), _employeeFolder = Button("Approve a folder and share its catalog"), _employeeDisconnect = Button("Disconnect");
    private readonly TextBlock _approvedFolders = Text("No folders approved this session.", 11, "#8D939D");
    /// <summary>
    /// Folder paths approved in the current pairing, shown one per line; a new pairing clears them.
    /// </summary>
    private readonly List<string> _folderLabels = [];
    private readonly Button _studioLaunch = Button("Get Studio");

    /// <summary>
    /// Builds the Studio pairing card: pairing code box, status, pair, disconnect and launch
    /// buttons, the folder-approval button and the approved-folder list.
    /// </summary>
    private Control BuildEmployeeAudio()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Text("STUDIO AUDIO WORKSPACE", 12, "#FFFFFF", FontWeight.Bold));
        var explanation = Text("Scan approved folders on this computer from the website. Estimate BPM, preview tracks, and open their location in Finder or File Explorer. Studio pairing is separate from customer purchases.", 12, "#A5ABB4");
        explanation.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(explanation);
        panel.Children.Add(_pairCode);
        _employeeStatus.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(_employeeStatus);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var action in new[] { _employeePair, _employeeDisconnect }){action.Margin = new(0, 0, 10, 0);actions.Children.Add(action);}
        // When connected, the button opens the audio page in the browser; otherwise it opens the
        // download page through the shell.
        _studioLaunch.Click += (_, _) => { if (_employeeAudio.Connected) OpenAudioWebsite(); else Process.Start(new ProcessStartInfo("https://www.studio-portal.example/get-studio") { UseShellExecute = true }); };
        actions.Children.Add(_studioLaunch);
        panel.Children.Add(actions);
        panel.Children.Add(_employeeFolder);
        _approvedFolders.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(_approvedFolders);
        return Card(panel, new(22));
    }

    /// <summary>
    /// Wires the Studio panel. The folder button starts disabled, and each Status message is posted
    /// to the UI thread, where it also updates the folder button and launch label from Connected.
    /// </summary>
    private void InitializeEmployeeAudio()
    {
        _employeeFolder.IsEnabled = false;
        _employeeAudio.Status += message => Dispatcher.UIThread.Post(() => { _employeeStatus.Text = message; _employeeFolder.IsEnabled = _employeeAudio.Connected; _studioLaunch.Content = _employeeAudio.Connected ? "Open in Studio" : "Get Studio"; });
        _employeePair.Click += async (_, _) => await PairEmployeeAudio();
        _employeeFolder.Click += async (_, _) => await ApproveEmployeeFolder();
        // Cancels a pending pairing first so PairEmployeeAudio's wait ends, then disconnects and
        // clears the code, folder list and buttons.
        _employeeDisconnect.Click += async (_, _) => {
            _pairAttempt?.Cancel();
            await _employeeAudio.DisconnectAsync(); _pairCode.Text = ""; _folderLabels.Clear();
            _approvedFolders.Text = "No folders approved this session."; _employeeFolder.IsEnabled = false;
            _studioLaunch.Content = "Get Studio";
            _employeeStatus.Text = "Disconnected. Pair again and approve folders to resume.";
        };
        // On close the lifetime and any attempt are canceled before the connection is disposed;
        // the lifetime source is disposed last.
        Closed += async (_, _) => { _employeeLifetime.Cancel(); _pairAttempt?.Cancel(); await _employeeAudio.DisposeAsync(); _employeeLifetime.Dispose(); };
    }

    private static void OpenAudioWebsite() => Process.Start(new ProcessStartInfo("https://www.studio-portal.example/studio/audio-discovery") { UseShellExecute = true });

    /// <summary>
    /// Pairs in order: request a code, show it, open the website, wait for approval, ask the user
    /// to confirm the account, then ConfirmAccount. One token, linked to the window lifetime with a
    /// five-minute limit, covers the whole sequence including the dialog. A decline, timeout,
    /// cancel or error disconnects, so no partly paired state is left behind.
    /// </summary>
    private async Task PairEmployeeAudio()
    {
        _employeePair.IsEnabled = _employeeFolder.IsEnabled = false;
        _studioLaunch.Content = "Get Studio";
        // Folders from an earlier pairing are cleared because the new pairing may be for a
        // different account.
        _folderLabels.Clear(); _approvedFolders.Text = "No folders approved this session.";
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_employeeLifetime.Token);
        // The five minutes include the time the confirmation dialog is open.
        attempt.CancelAfter(TimeSpan.FromMinutes(5));
        _pairAttempt = attempt;
        try {
            var ticket = await _employeeAudio.BeginAsync(attempt.Token);
            _pairCode.Text = ticket.Code;
            _employeeStatus.Text = "Enter this code in the Studio website workspace, then return here to confirm the account.";
            // The website opens right after the code is shown so the user can enter it there.
            OpenAudioWebsite();
            var device = await _employeeAudio.WaitForApprovalAsync(attempt.Token);
            var confirmed = await Confirm("Confirm Studio account",
                $"The website approved this Mac/computer for:\n\n{device.AccountLabel}\n\nIs this the account you intend to share with? No folders have been approved yet.");
            // If the limit passed or Disconnect fired while the dialog was open, this throws and
            // the catch disconnects, even when the user confirmed.
            attempt.Token.ThrowIfCancellationRequested();
            if (!confirmed) {
                // Do not leave an account-bound pending/active pairing behind after cancellation.
                await _employeeAudio.DisconnectAsync(); _employeeStatus.Text = "Pairing declined. No folders shared."; return;
            }
            // Folder approval is enabled only after the user has confirmed the account shown.
            _employeeAudio.ConfirmAccount(device);
            _employeeFolder.IsEnabled = true;
            _studioLaunch.Content = "Open in Studio";
            _pairCode.Text = "";
            _employeeStatus.Text = $"Paired with {device.AccountLabel}. Approve a folder locally, then request a scan on the website.";
        } catch (OperationCanceledException) {
            // An approval left unconfirmed past the limit is dropped, as a declined one is.
            await _employeeAudio.DisconnectAsync();
            // A timeout and a user cancel give the same message.
            _employeeStatus.Text = "Pairing canceled or expired. Request a new code to retry.";
        } catch (Exception exception) {
            // Any other failure also disconnects before reporting the message.
            await _employeeAudio.DisconnectAsync();
            _employeeStatus.Text = "Pairing failed: " + exception.Message;
        } finally { _pairAttempt = null; _employeePair.IsEnabled = true; }
    }

    /// <summary>
    /// Lets the user approve one local folder for the paired account: it needs a connection, a
    /// local path and an explicit confirmation that names the account. The button is disabled
    /// during the call and afterward follows Connected.
    /// </summary>
    private async Task ApproveEmployeeFolder()
    {
        if (!_employeeAudio.Connected) return;
        var selected = await StorageProvider.OpenFolderPickerAsync(new() { Title = "Choose a local audio folder", AllowMultiple = false });
        if (selected.Count == 0) return;
        // A picked storage item with no local path is refused.
        var folder = selected[0].TryGetLocalPath(); if (folder is null) { _employeeStatus.Text = "Choose a folder on this computer."; return; }
        if (!await Confirm("Approve local folder", $"Share catalog metadata from:\n{folder}\n\nWith: {_employeeAudio.AccountLabel}\n\nScan results are temporary website session data. Only items explicitly saved in Studio persist to SharePoint. Originals and absolute source paths remain local. Website requests can estimate BPM and open Finder/File Explorer. Playback uploads a private MP3 preview (first 10 minutes, expires after 15 minutes). The system does not delete original files.\n\nAllow this folder for this pairing session?")) return;
        _employeeFolder.IsEnabled = false;
        // The path is added to the list only after the approval call succeeds.
        try { await _employeeAudio.ApproveFolderAsync(folder); _folderLabels.Add(folder); _approvedFolders.Text = string.Join("\n", _folderLabels); _employeeStatus.Text = "Folder approved. Select this Hub and folder on the website, then Scan audio files."; }
        catch (Exception exception) { _employeeStatus.Text = "Folder approval failed: " + exception.Message; }
        finally { _employeeFolder.IsEnabled = _employeeAudio.Connected; _studioLaunch.Content = _employeeAudio.Connected ? "Open in Studio" : "Get Studio"; }
    }

    /// <summary>
    /// Shows a modal yes/no dialog owned by this window. Only the Confirm button closes it with
    /// true; Cancel, or closing the window any other way, yields false.
    /// </summary>
    private async Task<bool> Confirm(string title, string message)
    {
        var dialog = new Window { Title = title, Width = 570, Height = 440, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush("#121519") };
        var text = Text(message, 13, "#FFFFFF"); text.TextWrapping = TextWrapping.Wrap;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Button("Cancel"); var ok = Button("Confirm", true);
        cancel.Click += (_, _) => dialog.Close(false); ok.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        // The message row takes the remaining height and scrolls; the button row sizes to its
        // content.
        var layout = new Grid { Margin = new(24), RowDefinitions = new("*,Auto") };
        layout.Children.Add(new ScrollViewer { Content = text }); Grid.SetRow(buttons, 1); layout.Children.Add(buttons);
        dialog.Content = layout;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Status line for the local library; operations, scans and playback all write their messages
    /// here.
    /// </summary>
    private readonly TextBlock _localStatus = Text("Local catalog loads when you open this tab. No Studio subscription or account is needed.", 12, "#A5ABB4");
    private readonly StackPanel _localFiles = new() { Spacing = 10 };
    private readonly TextBox _localQuery = new() { PlaceholderText = "Search local titles, artists, folders or tags" };
    private readonly CheckBox _localExcluded = new() { Content = "Show excluded items", Foreground = Brushes.White };
    private readonly CheckBox _localFavorites = new() { Content = "Favorites only", Foreground = Brushes.White };
    /// <summary>
    /// Plays the preview files the worker returns; disposed when the window closes.
    /// </summary>
    private readonly LocalAudioPlayer _localPlayer = new();
    /// <summary>
    /// The library buttons that LocalOperation disables while an operation runs.
    /// </summary>
    private readonly List<Button> _localControls = [];
    /// <summary>
    /// Created on first use by LocalWorker.
    /// </summary>
    private AudioWorkerExecutor? _localWorker;
    private bool _localBusy;
    private readonly CancellationTokenSource _localLifetime = new();
    /// <summary>
    /// Token source of the running local operation; the Stop button cancels it.
    /// </summary>
    private CancellationTokenSource? _localOperation;
    /// <summary>
    /// Zero-based page of the list; the status line shows it plus one.
    /// </summary>
    private int _localPage;
    /// <summary>
    /// While a preview plays, each tick refreshes the active widget's slider and labels.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// At most one file card's player is active; every widget control first checks it is the active
    /// one.
    /// </summary>
    private LocalPlaybackWidget? _activePlayback;
    /// <summary>
    /// Per-card player controls. Updating is set while code moves the slider, so its change handler
    /// does not seek back. Dragging is set while the pointer holds the slider, so timer ticks leave
    /// it alone and the seek waits for release.
    /// </summary>
    private sealed class LocalPlaybackWidget
    {
        public required Border Container;
        public required Slider Seek;
        public required TextBlock Time;
        public required Button Toggle;
        public required Button RowPlay;
        public bool Updating;
        public bool Dragging;
    }

    /// <summary>
    /// Sends a request object to the worker with the running operation's token, or the window
    /// lifetime token when no operation is running.
    /// </summary>
    private Task<JsonElement> LocalExecute(object request) => LocalWorker.ExecuteAsync(request, _localOperation?.Token ?? _localLifetime.Token);
    /// <summary>
    /// Creates the worker on first use with the workspace, the Python executable and a library
    /// folder under the user's local application data.
    /// </summary>
    private AudioWorkerExecutor LocalWorker => _localWorker ??= new(EmployeeAudioConnection.Workspace(), EmployeeAudioConnection.PythonExecutable(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO Hub", "Audio", "LocalLibrary"));

    /// <summary>
    /// Builds the local library card: search box, action buttons, filters, status and the file
    /// list. It also registers the close cleanup and the playback timer handler.
    /// </summary>
    private Control BuildLocalAssets()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Text("LOCAL AUDIO LIBRARY", 20, "#FFFFFF", FontWeight.SemiBold));
        var intro = Text("Scan folders, audition sounds, estimate BPM and edit original-file tags with verified backups. Your catalog, favorites and exclusions stay in this computer's SQLite database. To store selected assets in your account, use Studio on the website.", 13, "#A5ABB4");
        intro.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(intro);
        panel.Children.Add(_localQuery);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each button is registered in _localControls and runs through LocalOperation, which
        // catches its own errors, so the task is discarded.
        void LocalButton(string label, Func<Task> run)
        {
            var button = Button(label); button.Margin = new(0, 0, 8, 8); _localControls.Add(button);
            button.Click += (_, _) => _ = LocalOperation(run); actions.Children.Add(button);
        }
        LocalButton("Choose folder and scan", ScanLocalFolder);
        LocalButton("Check audio tools", async () => { await LocalExecute(new { type = "health" }); _localStatus.Text = "Included audio tools are ready. No separate Python setup is required."; });
        // A new search restarts at the first page.
        LocalButton("Search / refresh", async () => { _localPage = 0; await LoadLocalFiles(); });
        // Asks the worker to analyze up to 50 files matching the query; the re-analyze button adds
        // recalculate.
        LocalButton("Estimate matching BPM (50)", async () => { await LocalExecute(new { type = "analyze", query = _localQuery.Text ?? "", limit = 50 }); _localPage = 0; await LoadLocalFiles(); });
        LocalButton("Re-analyze matching BPM (50)", async () => { await LocalExecute(new { type = "analyze", query = _localQuery.Text ?? "", limit = 50, recalculate = true }); _localPage = 0; await LoadLocalFiles(); });
        // Previous stops at page 0.
        LocalButton("Previous", async () => { _localPage = Math.Max(0, _localPage - 1); await LoadLocalFiles(); });
        // Next has no upper bound; LoadLocalFiles steps back when the page comes back empty.
        LocalButton("Next", async () => { _localPage++; await LoadLocalFiles(); });
        // Stop is not registered in _localControls, so it stays enabled during an operation; it
        // cancels the operation and playback.
        var stop = Button("Stop"); stop.Click += (_, _) => { _localOperation?.Cancel(); StopLocalPlayback(); }; actions.Children.Add(stop);
        panel.Children.Add(actions);
        panel.Children.Add(_localExcluded);
        panel.Children.Add(_localFavorites);
        // If another operation is running, LocalOperation returns at once and this filter change
        // does not reload the list.
        _localFavorites.IsCheckedChanged += async (_, _) => await LocalOperation(async () => { _localPage = 0; await LoadLocalFiles(); });
        _localExcluded.IsCheckedChanged += async (_, _) => await LocalOperation(async () => { _localPage = 0; await LoadLocalFiles(); });
        _localStatus.TextWrapping = TextWrapping.Wrap; panel.Children.Add(_localStatus); panel.Children.Add(_localFiles);
        // Closing cancels local work, stops the timer and disposes the player.
        Closed += (_, _) => { _localLifetime.Cancel(); _localOperation?.Cancel(); _playbackTimer.Stop(); _localPlayer.Dispose(); };
        _playbackTimer.Tick += (_, _) => UpdateLocalPlayback();

        return Card(panel, new(22));
    }

    /// <summary>
    /// Runs one local action at a time with a token linked to the window lifetime. The library
    /// buttons are disabled meanwhile, and cancellation and errors become status text; a call made
    /// while busy returns at once.
    /// </summary>
    private async Task LocalOperation(Func<Task> action)
    {
        if (_localBusy) return;
        _localBusy = true;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_localLifetime.Token);
        _localOperation = operation;
        foreach (var control in _localControls) control.IsEnabled = false;
        _localStatus.Text = "Working locally...";
        try { await action(); }
        catch (OperationCanceledException) { _localStatus.Text = "Stopped. Completed local catalog results remain available."; }
        catch (Exception exception) { _localStatus.Text = "Local audio: " + exception.Message; }
        finally { _localOperation = null; _localBusy = false; foreach (var control in _localControls) control.IsEnabled = true; }
    }

    /// <summary>
    /// Scans one chosen folder. The discover request runs as one long worker call; meanwhile, every
    /// 1.5 seconds a scanSnapshot request reports how many files were found. For a 4-second scan,
    /// WhenAny returns on the delay at about 1.5 and 3 seconds, each time followed by a snapshot,
    /// and then on the job.
    /// </summary>
    private async Task ScanLocalFolder()
    {
        var chosen = await StorageProvider.OpenFolderPickerAsync(new() { Title = "Choose a folder to scan locally", AllowMultiple = false });
        if (chosen.Count == 0 || chosen[0].TryGetLocalPath() is not { } folder) { _localStatus.Text = "No folder selected."; return; }
        var job = LocalExecute(new { type = "discover", roots = new[] { folder } });
        while (!job.IsCompleted)
        {
            await Task.WhenAny(job, Task.Delay(1500));
            if (!job.IsCompleted)
            {
                var snapshot = await LocalExecute(new { type = "scanSnapshot" });
                // A snapshot without state.found shows "0".
                _localStatus.Text = "Scanning locally: " + (snapshot.GetProperty("state").TryGetProperty("found", out var found) ? found.ToString() : "0") + " files found. Nothing is uploaded.";
            }
        }
        // Awaiting the finished job rethrows its failure or cancellation into LocalOperation.
        await job;
        _localPage = 0;
        await LoadLocalFiles();
    }

    /// <summary>
    /// Returns the property's text, or an empty string when it is missing or JSON null.
    /// </summary>
    private static string Value(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "";

    /// <summary>
    /// Lists one page for the query and the two filters. An empty page after the first steps back
    /// one page and lists again; if page 3 is empty it shows page 2. Playback stops before the
    /// cards are replaced, because the active widget belongs to an old card.
    /// </summary>
    private async Task LoadLocalFiles()
    {
        var result = await LocalExecute(new { type = "list", query = _localQuery.Text ?? "", page = _localPage, excluded = _localExcluded.IsChecked == true, favorites = _localFavorites.IsChecked == true });
        // The recursion ends at page 0 or at the first page that has files.
        if (_localPage > 0 && result.GetProperty("files").GetArrayLength() == 0) { _localPage--; await LoadLocalFiles(); return; }
        StopLocalPlayback();
        _localFiles.Children.Clear();
        var files = result.GetProperty("files");
        // Each element is cloned because the card's closures keep it after this result is gone.
        foreach (var file in files.EnumerateArray()) _localFiles.Children.Add(LocalFileCard(file.Clone()));
        // Counts come from the worker's matching, total and excludedCount fields.
        _localStatus.Text = $"{Value(result, "matching")} matches | Page {_localPage + 1} | {Value(result, "total")} local files | {Value(result, "excludedCount")} excluded. No cloud storage.";
    }

    /// <summary>
    /// Builds one file card from a worker item: title, path, artist, BPM, status, an optional error
    /// line, action buttons and a hidden player widget.
    /// </summary>
    private Control LocalFileCard(JsonElement item)
    {
        var id = Value(item, "id");
        var metadata = item.GetProperty("metadata");
        var panel = new StackPanel { Spacing = 7 };
        var title = Text(Value(metadata, "title"), 15, "#FFFFFF", FontWeight.SemiBold); title.TextWrapping = TextWrapping.Wrap; panel.Children.Add(title);
        var path = Text(Value(item, "path"), 11, "#A5ABB4"); path.TextWrapping = TextWrapping.Wrap; panel.Children.Add(path);
        panel.Children.Add(Text($"{Value(metadata, "artist")} | BPM {Value(item, "bpm")} | {Value(item, "status")}", 12, "#B8FF42"));
        if (Value(item, "error").Length > 0) { var error = Text(Value(item, "error"), 11, "#FFA080"); error.TextWrapping = TextWrapping.Wrap; panel.Children.Add(error); }
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Item actions go through LocalOperation, like the top buttons.
        void ItemButton(string label, Func<Task> run) { var button = Button(label); button.Margin = new(8, 0, 0, 8); button.Click += (_, _) => _ = LocalOperation(run); actions.Children.Add(button); }
        // Clicking Play on the card that is already playing toggles pause. Otherwise it asks the
        // worker for a preview of this id, with qualify set on Windows, stops any other preview,
        // plays the returned path and activates this card's widget.
        var rowPlay = Button("Play"); var widget = CreatePlaybackWidget(rowPlay); rowPlay.Click += async (_, _) =>
        {
            if (_activePlayback == widget && _localPlayer.HasAudio) { ToggleLocalPlayback(); return; }
            await LocalOperation(async () => {
                var result = await LocalExecute(new { type = "preview", id, qualify = OperatingSystem.IsWindows() });
                StopLocalPlayback(); _localPlayer.Play(Value(result, "path")); _activePlayback = widget; widget.Container.IsVisible = true; UpdateLocalPlayback(); _playbackTimer.Start(); _localStatus.Text = "Local preview (up to 10 minutes): " + Value(metadata, "title");
            });
        }; actions.Children.Add(rowPlay);
        // The worker resolves the path and whether it still exists; the launcher gets both.
        ItemButton("Open folder", async () => { var result = await LocalExecute(new { type = "locate", id }); await LocalFolderLauncher.OpenAsync(Value(result, "path"), result.GetProperty("exists").GetBoolean()); _localStatus.Text = "Opened containing folder."; });
        // The worker marks favorites as "1"; the button sends the opposite, and the reload
        // rebuilds the cards with new labels.
        ItemButton(Value(item, "favorite") == "1" ? "Unfavorite" : "Favorite", async () => { await LocalExecute(new { type = "setFavorite", id, favorite = Value(item, "favorite") != "1" }); await LoadLocalFiles(); });
        ItemButton("Edit tags", async () => await EditLocalTags(item));
        // Re-estimates BPM for this file alone, using its path as the query with limit 1.
        ItemButton("Estimate BPM", async () => { await LocalExecute(new { type = "analyze", query = item.GetProperty("path").GetString(), limit = 1, recalculate = true }); await LoadLocalFiles(); });
        // The label and the value sent depend on the excluded filter when the card was built: in
        // the normal view it excludes, in the excluded view it restores.
        ItemButton(_localExcluded.IsChecked == true ? "Restore to searches" : "Exclude", async () => { await LocalExecute(new { type = "setExcluded", id, excluded = _localExcluded.IsChecked != true }); await LoadLocalFiles(); });
        panel.Children.Add(actions);
        panel.Children.Add(widget.Container);
        return Card(panel, new(16));
    }

    /// <summary>
    /// Opens a modal editor for five tags and then sends all five to the worker, changed or not,
    /// before reloading the list and showing the worker's message. The BPM box is filled from the
    /// file's tagBpm value, not from the estimated bpm.
    /// </summary>
    private async Task EditLocalTags(JsonElement item)
    {
        StopLocalPlayback();
        var dialog = new Window { Title = "Edit local file tags", Width = 570, Height = 620, MinWidth = 400, MinHeight = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush("#121519") };
        var panel = new StackPanel { Spacing = 12, Margin = new(24) };
        var intro = Text("Writes tags to this original file after creating and verifying a local backup. Nothing is stored in your DRAROVIO account.", 13, "#FFFFFF");
        intro.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(intro);
        var fields = new Dictionary<string, TextBox>();
        var metadata = item.GetProperty("metadata");
        foreach (var key in new[] { "title", "artist", "album", "genre", "bpm" })
        {
            panel.Children.Add(Text(key.ToUpperInvariant(), 11, "#A5ABB4"));
            // Each field allows at most 1000 characters.
            var input = new TextBox { Text = Value(metadata, key == "bpm" ? "tagBpm" : key), MaxLength = 1000 };
            fields[key] = input; panel.Children.Add(input);
        }
        var save = Button("Write tags to original (with backup)", true); var cancel = Button("Cancel");
        save.Click += (_, _) => dialog.Close(true); cancel.Click += (_, _) => dialog.Close(false);
        panel.Children.Add(save); panel.Children.Add(cancel);
        dialog.Content = new ScrollViewer { Content = panel };
        // Closing the dialog without a button also counts as cancel.
        if (!await dialog.ShowDialog<bool>(this)) { _localStatus.Text = "Tag editing canceled."; return; }
        var result = await LocalExecute(new { type = "writeTags", id = Value(item, "id"), fields = fields.ToDictionary(field => field.Key, field => field.Value.Text ?? "") });
        await LoadLocalFiles();
        _localStatus.Text = Value(result, "message");
    }

    /// <summary>
    /// Builds a hidden player panel for one card. Every handler acts only while this widget is the
    /// active one, so controls on other cards do nothing.
    /// </summary>
    private LocalPlaybackWidget CreatePlaybackWidget(Button rowPlay)
    {
        // Maximum stays 1 until UpdateLocalPlayback sets the duration; the small and large steps
        // are in seconds.
        var seek = new Slider { Minimum = 0, Maximum = 1, SmallChange = 1, LargeChange = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(seek, "Playback position in seconds");
        var timeLabel = Text("0:00 / 0:00", 12, "#B8FF42");
        var toggle = Button("Pause");
        var stop = Button("Stop");
        var backward = Button("-10 sec");
        var forward = Button("+10 sec");
        var transport = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { toggle, backward, forward, stop }) { button.Margin = new(0, 0, 8, 4); transport.Children.Add(button); }
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(timeLabel); panel.Children.Add(seek); panel.Children.Add(transport);
        var container = new Border { IsVisible = false, Padding = new(12), CornerRadius = new(8), Background = Brush("#0D0F12"), Child = panel };
        var widget = new LocalPlaybackWidget { Container = container, Seek = seek, Time = timeLabel, Toggle = toggle, RowPlay = rowPlay };
        toggle.Click += (_, _) => { if (_activePlayback == widget) ToggleLocalPlayback(); };
        stop.Click += (_, _) => { if (_activePlayback == widget) StopLocalPlayback(); };
        backward.Click += (_, _) => { if (_activePlayback == widget) SeekLocalPlayback(_localPlayer.Position - 10); };
        forward.Click += (_, _) => { if (_activePlayback == widget) SeekLocalPlayback(_localPlayer.Position + 10); };
        // The press is caught on the tunnel route and the release with handled events included,
        // because the slider handles pointer input itself and would otherwise hide both events.
        seek.AddHandler(InputElement.PointerPressedEvent, (_, _) => widget.Dragging = true, RoutingStrategies.Tunnel, true);
        // Releasing after a drag seeks once to the final slider value.
        seek.AddHandler(InputElement.PointerReleasedEvent, (_, _) => { if (!widget.Dragging) return; widget.Dragging = false; if (_activePlayback == widget) SeekLocalPlayback(seek.Value); }, RoutingStrategies.Bubble, true);
        // Keyboard and click changes seek immediately; during a drag only the time label follows
        // the thumb. Writes made by UpdateLocalPlayback are skipped through Updating.
        seek.PropertyChanged += (_, args) => { if (args.Property != RangeBase.ValueProperty || widget.Updating || _activePlayback != widget) return; widget.Time.Text = PlaybackTime(seek.Value) + " / " + PlaybackTime(_localPlayer.Duration); if (!widget.Dragging) SeekLocalPlayback(seek.Value); };
        return widget;
    }

    /// <summary>
    /// Negative input is clamped to zero. Under an hour it gives m:ss, so 75.4 s gives "1:15"; from
    /// an hour on it gives h:mm:ss, so 3725 s gives "1:02:05".
    /// </summary>
    private static string PlaybackTime(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : $"{(int)value.TotalMinutes}:{value.Seconds:00}";
    }

    /// <summary>
    /// Flips between pause and resume; any player error stops playback and reports it.
    /// </summary>
    private void ToggleLocalPlayback()
    {
        try { if (_localPlayer.IsPlaying) _localPlayer.Pause(); else _localPlayer.Resume(); UpdateLocalPlayback(); }
        catch (Exception exception) { StopLocalPlayback(); _localStatus.Text = "Playback: " + exception.Message; }
    }

    /// <summary>
    /// The requested seconds go to the player unchanged, so ±10 near the ends relies on the player;
    /// an error stops playback.
    /// </summary>
    private void SeekLocalPlayback(double seconds)
    {
        try { _localPlayer.Seek(seconds); UpdateLocalPlayback(); }
        catch (Exception exception) { StopLocalPlayback(); _localStatus.Text = "Playback: " + exception.Message; }
    }

    /// <summary>
    /// Syncs the active widget from the player. While not dragging it writes the slider under
    /// Updating, with the maximum at least 0.001 so a zero duration still gives a valid range. Both
    /// Play/Pause labels follow IsPlaying.
    /// </summary>
    private void UpdateLocalPlayback()
    {
        if (_activePlayback is null) return;
        try
        {
            var duration = _localPlayer.Duration; var position = _localPlayer.Position;
            if (!_activePlayback.Dragging) { _activePlayback.Updating = true; try { _activePlayback.Seek.Maximum = Math.Max(duration, .001); _activePlayback.Seek.Value = position; } finally { _activePlayback.Updating = false; } _activePlayback.Time.Text = PlaybackTime(position) + " / " + PlaybackTime(duration); }
            var title = _localPlayer.IsPlaying ? "Pause" : "Play"; _activePlayback.Toggle.Content = title; _activePlayback.RowPlay.Content = title;
        }
        catch (Exception exception) { StopLocalPlayback(); _localStatus.Text = "Playback: " + exception.Message; }
    }

    /// <summary>
    /// Stops the timer first so no tick touches the widget afterward, then resets the widget's
    /// label, visibility and drag state.
    /// </summary>
    private void StopLocalPlayback()
    {
        _playbackTimer.Stop(); _localPlayer.Stop();
        if (_activePlayback is not null) { _activePlayback.RowPlay.Content = "Play"; _activePlayback.Container.IsVisible = false; _activePlayback.Dragging = false; }
        _activePlayback = null;
    }

    private readonly HubApiCatalog _catalog = new(null, null);
    private readonly HubAuthenticationService _authentication = new();
    private readonly DeviceLicenseService _deviceLicenses = new();
    private readonly StackPanel _productList = new() { Spacing = 12 };
    private readonly TextBlock _status = Text("Connect your DRAROVIO account to load verified purchases", 11, "#8D939D");
    private readonly TextBlock _heading = Text("Overview", 20, "#FFFFFF", FontWeight.SemiBold);
    private readonly TextBlock _accountName = Text("DRAROVIO customer", 13, "#FFFFFF", FontWeight.SemiBold);
    private readonly TextBlock _accountEmail = Text("Not connected", 11, "#8D939D");
    private readonly TextBlock _ownedMetric = Text("0", 34, "#B8FF42");
    private readonly TextBlock _installedMetric = Text("0", 34, "#B8FF42");
    private readonly TextBlock _activationMetric = Text("0", 34, "#B8FF42");
    private readonly TextBox _search = new() { PlaceholderText = "Search products", Width = 290 };
    private readonly Button _refresh = Button("Refresh library");
    private readonly Button _connect = Button("Create or sign in", true);
    /// <summary>
    /// The signed-in account, replaced by each successful Connect; async work compares it by
    /// reference to detect a change.
    /// </summary>
    private HubAccount? _account;
    /// <summary>
    /// The running library refresh; Connect and window close cancel it.
    /// </summary>
    private CancellationTokenSource? _libraryRequest;
    /// <summary>
    /// Products of the last refresh; RenderProducts filters it for each section.
    /// </summary>
    private List<HubProduct> _products = [];
    /// <summary>
    /// Nav key of the shown section: home, available, installed, audio, assets, account or artists.
    /// </summary>
    private string _section = "home";
    private StackPanel? _libraryContent, _assetContent;

    /// <summary>
    /// Builds the layout, wires the library and Studio handlers, and renders the empty product
    /// view. With the --assets argument, the window opens straight into the local library once it
    /// is shown.
    /// </summary>
    public MainWindow()
    {
        Title = "DRAROVIO Hub"; Width = 1260; Height = 800; MinWidth = 980; MinHeight = 640;
        Background = Brush("#0D0F12");
        // The asset stream is disposed when the constructor ends.
        using var icon = AssetLoader.Open(BrandAsset("drarovio-app-icon-v1.png"));
        Icon = new WindowIcon(icon);
        Content = BuildShell(); _refresh.IsEnabled = false;
        _refresh.Click += RefreshLibrary; _connect.Click += Connect;
        _search.TextChanged += (_, _) => RenderProducts();
        // Closing the window cancels any library refresh.
        RenderProducts(); InitializeEmployeeAudio(); Closed += (_, _) => _libraryRequest?.Cancel();
        if (Environment.GetCommandLineArgs().Contains("--assets"))
            Opened += async (_, _) => {
                _section = "assets"; _heading.Text = "Local audio library";
                // Sets the same visibility Nav sets for "assets"; the management container already
                // starts hidden.
                _libraryContent!.IsVisible = false; _assetContent!.IsVisible = true; _search.IsVisible = false;
                await LocalOperation(LoadLocalFiles);
            };
    }

    /// <summary>
    /// Lays out a 250-pixel sidebar and a content column with a 72-pixel header, a scrolling
    /// workspace and a 38-pixel footer. The library, asset and management panels share one grid
    /// cell, and visibility picks the one that shows.
    /// </summary>
    private Control BuildShell()
    {
        var grid = new Grid { ColumnDefinitions = new("250,*") };
        grid.Children.Add(BuildSidebar());

        var content = new Grid { RowDefinitions = new("72,*,38") };
        Grid.SetColumn(content, 1);
        var header = new Grid { ColumnDefinitions = new("Auto,*,Auto,Auto"), Margin = new(34, 0), VerticalAlignment = VerticalAlignment.Center };
        var headerMark = BrandImage("drarovio-app-icon-v1.png", Stretch.Uniform); headerMark.Width = 34; headerMark.Height = 34; headerMark.Margin = new(0, 0, 13, 0);
        header.Children.Add(headerMark);
        Grid.SetColumn(_heading, 1);
        Grid.SetColumn(_search, 2);
        Grid.SetColumn(_refresh, 3);
        _refresh.Margin = new(12, 0, 0, 0);
        header.Children.Add(_heading); header.Children.Add(_search); header.Children.Add(_refresh);

        var panel = new StackPanel { Margin = new(34, 26), Spacing = 26 };
        panel.Children.Add(BuildWelcome());
        panel.Children.Add(BuildMetrics());
        panel.Children.Add(_productList);
        _libraryContent = panel;

        _assetContent = new StackPanel { Margin = new(34, 26), Spacing = 22, IsVisible = false };
        _assetContent.Children.Add(BuildLocalAssets());
        _assetContent.Children.Add(BuildEmployeeAudio());

        var workspace = new Grid();
        workspace.Children.Add(panel);
        workspace.Children.Add(_assetContent);
        // The management container starts hidden, so the library panel shows first.
        workspace.Children.Add(BuildAccountManagement());
        var scroll = new ScrollViewer { Content = workspace };
        Grid.SetRow(scroll, 1);
        var footer = new Border { BorderBrush = Brush("#292D33"), BorderThickness = new(0, 1, 0, 0), Padding = new(34, 10), Child = _status };
        Grid.SetRow(footer, 2);

        content.Children.Add(header); content.Children.Add(scroll); content.Children.Add(footer);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// The sidebar's Nav buttons carry the section keys that Nav and RenderProducts switch on.
    /// </summary>
    private Control BuildSidebar()
    {
        var panel = new StackPanel { Margin = new(24), Spacing = 10 };
        var mark = BrandImage("drarovio-corporate-lockup-v1.png", Stretch.Uniform);
        mark.Height = 72;
        mark.HorizontalAlignment = HorizontalAlignment.Left;
        mark.Margin = new(-6, 0, 0, 2);
        panel.Children.Add(mark);
        panel.Children.Add(Text("DRAROVIO HUB  /  PRODUCT CONTROL CENTER", 9, "#8D939D", FontWeight.SemiBold));
        panel.Children.Add(new Border { Height = 22 });
        panel.Children.Add(Text("LIBRARY", 10, "#77808C", FontWeight.SemiBold));
        panel.Children.Add(Nav("Overview", "home"));
        panel.Children.Add(Nav("Available downloads", "available"));
        panel.Children.Add(Nav("Installed products", "installed"));
        panel.Children.Add(Nav("Audio & stems", "audio"));
        panel.Children.Add(new Border { Height = 12 });
        panel.Children.Add(Text("ASSET MANAGEMENT", 10, "#77808C", FontWeight.SemiBold));
        panel.Children.Add(Nav("Local audio library", "assets"));
        panel.Children.Add(new Border { Height = 20 });
        panel.Children.Add(Text("ACCOUNT", 10, "#77808C", FontWeight.SemiBold));
        panel.Children.Add(Nav("Account settings", "account"));
        panel.Children.Add(Nav("My artists", "artists"));
        panel.Children.Add(_connect);
        panel.Children.Add(new Border { Height = 20 });
        panel.Children.Add(_accountName);
        panel.Children.Add(_accountEmail);
        return new Border { Background = Brush("#121519"), BorderBrush = Brush("#292D33"), BorderThickness = new(0, 0, 1, 0), Child = new ScrollViewer { Content = panel } };
    }

    /// <summary>
    /// Hero banner: the image fills and is clipped to a 230-pixel rounded border, with text on the
    /// left.
    /// </summary>
    private Control BuildWelcome()
    {
        var visual = new Grid();
        visual.ClipToBounds = true;
        visual.Children.Add(BrandImage("drarovio-hub-hero-v1.png", Stretch.UniformToFill));
        var copy = new StackPanel { Width = 520, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new(30, 0, 0, 0) };
        copy.Children.Add(Text("DRAROVIO PRODUCT CONTROL", 10, "#54E9FF", FontWeight.Bold));
        copy.Children.Add(Text("Your sound, ready\nwhen you are.", 31, "#FFFFFF", FontWeight.SemiBold));
        copy.Children.Add(Text("Manage products, activations, updates, and creative assets from one place.", 13, "#B4BAC4"));
        visual.Children.Add(copy);
        return new Border { Height = 230, CornerRadius = new(12), BorderBrush = Brush("#313944"), BorderThickness = new(1), ClipToBounds = true, Background = Brush("#090B10"), Child = visual };
    }

    /// <summary>
    /// Three equal columns for the owned, installed and active-device totals that RenderProducts
    /// updates.
    /// </summary>
    private Control BuildMetrics()
    {
        var grid = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = 12 };
        grid.Children.Add(Metric("OWNED PRODUCTS", _ownedMetric));
        var installed = Metric("INSTALLED", _installedMetric); Grid.SetColumn(installed, 1); grid.Children.Add(installed);
        var active = Metric("ACTIVE DEVICES", _activationMetric); Grid.SetColumn(active, 2); grid.Children.Add(active);
        return grid;
    }

    private static Border Metric(string label, TextBlock value)
    {
        var stack = new StackPanel { Spacing = 7 };
        stack.Children.Add(Text(label, 10, "#9CA3AD", FontWeight.Bold)); stack.Children.Add(value);
        return Card(stack, new(20));
    }

    /// <summary>
    /// Creates a sidebar button for one section. It refuses account pages while a management
    /// request runs and asks before leaving unsaved artist edits. Then it sets each panel's
    /// visibility and loads the section: local files for assets, the server for account pages, and
    /// filtered products otherwise.
    /// </summary>
    private Button Nav(string label, string section)
    {
        var button = Button(label);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Click += async (_, _) => {
            if (_managementBusy && section is "account" or "artists") {
                _status.Text = "An account request is in progress. Please wait for it to finish.";
                return;
            }
            // Leaving the artists page, including clicking it again, asks before unsaved artist
            // edits are lost.
            if (_section == "artists" && !await DiscardArtist()) return;
            _section = section; _heading.Text = label;
            var accountSection = section is "account" or "artists";
            if (_libraryContent is not null) _libraryContent.IsVisible = section != "assets" && !accountSection;
            if (_managementContent is not null) _managementContent.IsVisible = accountSection;
            if (_profilePage is not null) _profilePage.IsVisible = section == "account";
            if (_profileCard is not null) _profileCard.IsVisible = section == "account";
            if (_artistCard is not null) _artistCard.IsVisible = section == "artists";
            if (_artistsPage is not null) _artistsPage.IsVisible = section == "artists";
            if (_assetContent is not null) _assetContent.IsVisible = section == "assets";
            _search.IsVisible = section != "assets" && !accountSection;
            // Playback keeps running only on the assets page; every other section stops it.
            if (section == "assets") await LocalOperation(LoadLocalFiles);
            else if (accountSection) { StopLocalPlayback(); await LoadAccountManagement(section); }
            else { StopLocalPlayback(); RenderProducts(); }
        };
        return button;
    }

    /// <summary>
    /// Opens the given path on the website in the default browser.
    /// </summary>
    private void Browse(string path) => Process.Start(new ProcessStartInfo("https://www.studio-portal.example" + path) { UseShellExecute = true });

    /// <summary>
    /// Signs in and switches the window to the new account. The discard check comes first because
    /// the reset wipes artist edits. The library refresh is canceled and products and management
    /// state are cleared, and an open account page is reloaded for the new sign-in.
    /// </summary>
    private async void Connect(object? sender, RoutedEventArgs e)
    {
        if (!await DiscardArtist()) return;
        _connect.IsEnabled = false; _status.Text = "Waiting for secure DRAROVIO account sign-in…";
        try
        {
            _account = await _authentication.SignInAsync();
            // The old refresh's account check keeps its results and errors off the screen.
            _libraryRequest?.Cancel();
            _products.Clear();
            ResetAccountManagement();
            RenderProducts();
            _accountName.Text = _account.DisplayName;
            _accountEmail.Text = _account.Email;
            _connect.Content = "Connected";
            _refresh.IsEnabled = true;
            _status.Text = $"Connected as {_account.Email}. Select Refresh library to query purchases.";
            if (_section is "account" or "artists") await LoadAccountManagement(_section);
        }
        catch (Exception exception) { _status.Text = "Account sign-in failed: " + exception.Message; }
        finally { _connect.IsEnabled = true; }
    }

    /// <summary>
    /// Refreshes the library in two phases. The callback receives the product list first, and this
    /// renders it with activation status unknown; then activations are counted per product and the
    /// list is rendered again. A reference check keeps a failure from an earlier account from being
    /// reported.
    /// </summary>
    private async void RefreshLibrary(object? sender, RoutedEventArgs e)
    {
        if (_account is not { } account) return;
        using var requestLifetime = new CancellationTokenSource();
        _libraryRequest = requestLifetime;
        _refresh.IsEnabled = false;
        _status.Text = "Refreshing verified purchases…";
        try
        {
            var deviceId = _deviceLicenses.GetOrCreateDeviceId();
            var refresh = await _catalog.RefreshLibraryAsync(account.AccessToken, products => {
                // A canceled refresh throws here so a late product list does not overwrite the
                // cleared library.
                requestLifetime.Token.ThrowIfCancellationRequested();
                _products = products.ToList();
                foreach (var product in _products){product.ActivationStatusKnown = false;}
                // Installed state is detected locally after each phase.
                InstalledProductDetector.Apply(_products);
                RenderProducts();
                _status.Text = $"Loaded {_products.Count} owned products. Checking device activation status...";}, requestLifetime.Token);
            var activations = refresh.Activations;
            // Each product counts its activations and checks for this device: activations on
            // devices A and B for a product, with this device as B, give ActiveDevices 2 and
            // IsActivated true. Without activation data, status stays unknown.
            if (activations is not null){foreach (var product in _products){var forProduct=activations.Where(x=>x.ProductId==product.Id).ToList();product.ActiveDevices=forProduct.Count;product.IsActivated=forProduct.Any(x=>x.DeviceId==deviceId);product.ActivationStatusKnown=true;}}
            InstalledProductDetector.Apply(_products);
            // A server warning replaces the summary; the summary drops the plural for exactly one
            // product.
            _status.Text = refresh.ActivationWarning ?? $"Library refreshed · {_products.Count} owned product{(_products.Count == 1 ? "" : "s")}";
            RenderProducts();
        }
        catch (OperationCanceledException) when (requestLifetime.IsCancellationRequested) { }
        catch (Exception exception) { if (ReferenceEquals(_account, account)) _status.Text = "Library refresh failed: " + exception.Message; }
        finally { if (ReferenceEquals(_libraryRequest, requestLifetime)) _libraryRequest = null; _refresh.IsEnabled = _account is not null; }
    }

    /// <summary>
    /// Rebuilds the product cards for the current section. Any section not matched below, including
    /// home, shows products that are owned or have an update. The search filters names ignoring
    /// case. The metrics are always computed over all products, and an empty result shows a
    /// placeholder card.
    /// </summary>
    private void RenderProducts()
    {
        _productList.Children.Clear();

        IEnumerable<HubProduct> visible = _section switch
        {
            "available" => _products.Where(x => x.IsOwned && !x.IsInstalled),
            "installed" => _products.Where(x => x.IsInstalled),
            "audio" => _products.Where(x => x.IsOwned && x.Kind is HubProductKind.Library or HubProductKind.Voicebank or HubProductKind.Preset),
            _ => _products.Where(x => x.IsOwned || x.HasUpdate)
        };

        var search = _search.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            visible = visible.Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        var list = visible.ToList();
        _ownedMetric.Text = _products.Count(x => x.IsOwned).ToString();
        _installedMetric.Text = _products.Count(x => x.IsInstalled).ToString();
        // Active devices are summed across all products.
        _activationMetric.Text = _products.Sum(x => x.ActiveDevices).ToString();

        if (list.Count == 0)
        {
            _productList.Children.Add(Card(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Text(_account is null ? "Connect your account" : "Everything is in place.", 20, "#FFFFFF", FontWeight.SemiBold),
                    Text(_account is null
                        ? "Sign in, then use Refresh library."
                        : "There are no products in this view.", 12, "#9CA3AD")
                }
            }, new(28)));
            return;
        }

        foreach (var product in list)
        {
            _productList.Children.Add(ProductCard(product));
        }
    }

    /// <summary>
    /// Builds one product card with details, an optional license notice, and the install or
    /// download button, plus an activate button where it applies.
    /// </summary>
    private Control ProductCard(HubProduct product)
    {
        var grid = new Grid { ColumnDefinitions = new("*,Auto") };
        var details = new StackPanel { Spacing = 5 };
        details.Children.Add(Text(product.Name, 17, "#FFFFFF", FontWeight.SemiBold));
        details.Children.Add(Text(product.TypeLabel + " · " + product.Sku, 10, "#B8FF42", FontWeight.Bold));
        var description = Text(product.Description, 12, "#A5ABB4"); description.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(description);
        details.Children.Add(Text(product.StatusLabel, 11, "#8D939D"));
        if (product.RequiresActivation && product.IsOwned)
        {
            // The notice is amber when no expiry is stored or the expiry falls within 7 days: 3
            // days away is amber, 10 days away is grey.
            var expiry=_deviceLicenses.ReadExpiry(product.Sku);
            var warning=DeviceLicenseService.ExpiryNotice(expiry,DateTimeOffset.UtcNow);
            var ending=!expiry.HasValue||expiry.Value<=DateTimeOffset.UtcNow.AddDays(7);
            var licenseNotice=Text(warning,11,ending?"#FFCB6B":"#8D939D");licenseNotice.TextWrapping=TextWrapping.Wrap;details.Children.Add(licenseNotice);
        }
        grid.Children.Add(details);

        // On macOS, plug-ins offer Install or Reinstall; everything else uses the product's own
        // label.
        var platformInstaller=OperatingSystem.IsMacOS()&&product.Kind==HubProductKind.Plugin;
        var action = Button(platformInstaller ? product.IsInstalled ? "Reinstall" : "Install" : product.ActionLabel, true);
        action.IsEnabled = _account is not null;
        action.Click += async (_, _) => await Download(product, action);
        var buttons = new StackPanel { Spacing = 8, Children = { action } };
        // The activate button appears for owned products that need activation and are installed or
        // already have a stored license.
        if (product.RequiresActivation && product.IsOwned && (product.IsInstalled || _deviceLicenses.ReadExpiry(product.Sku).HasValue))
        {
            // "Activate this computer" is shown only when the product is not activated and no
            // license is stored; otherwise it offers a refresh.
            var activate = Button(!product.IsActivated&&_deviceLicenses.ReadExpiry(product.Sku)is null?"Activate this computer":"Refresh license");
            activate.IsEnabled=_account is not null;
            activate.Click += async (_, _) => await ActivateInstalled(product, activate);
            buttons.Children.Add(activate);
        }
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return Card(grid, new(20));
    }

    /// <summary>
    /// Activates this device for an owned product that is installed or already licensed. The
    /// response SKU must match the product's SKU, ignoring case, before the license token is saved;
    /// then the counts update and the list is re-rendered.
    /// </summary>
    private async Task ActivateInstalled(HubProduct product, Button action)
    {
        if(_account is null||!product.IsOwned||!product.IsInstalled&&_deviceLicenses.ReadExpiry(product.Sku)is null)return;
        action.IsEnabled=false;_status.Text="Activating "+product.Name+" on this computer…";
        try
        {
            var result=await _catalog.ActivateAsync(product.Id,_deviceLicenses.GetOrCreateDeviceId(),_deviceLicenses.DeviceName,_deviceLicenses.DeviceFingerprint,_account.AccessToken,CancellationToken.None);
            if(!string.Equals(result.Sku,product.Sku,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The activation response does not match this product.");
            _deviceLicenses.SaveActivation(result.Sku,result.LicenseToken);product.IsActivated=true;product.ActiveDevices=result.ActiveDevices;
            _status.Text=$"{product.Name} license saved ({result.ActiveDevices}/{result.MaximumActivations} devices). Click Refresh License inside the plug-in.";RenderProducts();
        }
        catch(Exception exception){_status.Text="Activation failed: "+exception.Message;}
        finally{action.IsEnabled=true;}
    }

    /// <summary>
    /// Downloads a product. macOS plug-ins go to a local folder, with confirmation, and are
    /// validated as a package or else as native bundles; everything else goes to a user-chosen ZIP
    /// path. Products that need activation are activated and their license saved before any install
    /// step. Mac installs end by re-detecting whether the product is installed.
    /// </summary>
    private async Task Download(HubProduct product, Button action)
    {
        if (_account is null) return;
        var macInstall = OperatingSystem.IsMacOS() && product.Kind == HubProductKind.Plugin;
        string destination;
        if (macInstall)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO", "Downloads");
            Directory.CreateDirectory(directory);
            // The file name is the sanitized product name plus 32 hex digits of a new Guid, so
            // repeated downloads do not collide.
            destination = Path.Combine(directory, $"{Sanitize(product.Name)}-{Guid.NewGuid():N}.vrsmac");
            // The prompt comes before any download; declining returns with nothing downloaded.
            if (!await Confirm("Install Mac plug-ins", "Quit Logic and other audio applications before installing. Hub will install the precompiled AU, VST3 and standalone app for this user, preserve existing bundles as backups, and request your account's device license. Continue?")) return;
        }
        else
        {
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = "Download " + product.Name,
                SuggestedFileName = Sanitize(product.Name) + "-" + product.Version + ".zip",
                FileTypeChoices = new[] { new FilePickerFileType("ZIP package") { Patterns = new[] { "*.zip" } } }
            });
            if (file is null) return;
            destination = file.Path.LocalPath;
        }

        action.IsEnabled = false;
        _status.Text = "Downloading " + product.Name + "…";
        try
        {
            var downloadedPath = await _catalog.DownloadAsync(product.Id, _account.AccessToken, destination);
            var nativeBundles = false;
            if (macInstall) {
                // Failing package validation with InvalidDataException falls back to bundle
                // validation; if that also fails, the error reaches the outer catch.
                try { MacPackageInstaller.ValidatePackage(downloadedPath); }
                catch(InvalidDataException) {MacBundleInstaller.Validate(downloadedPath,product.Sku);nativeBundles=true;}
            }
            if(product.RequiresActivation){
                var device=_deviceLicenses.GetOrCreateDeviceId();
                var result=await _catalog.ActivateAsync(product.Id,device,_deviceLicenses.DeviceName,_deviceLicenses.DeviceFingerprint,_account.AccessToken);
                if(!string.Equals(result.Sku,product.Sku,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Activation product mismatch.");
                _deviceLicenses.SaveActivation(result.Sku,result.LicenseToken);product.IsActivated=true;product.ActiveDevices=result.ActiveDevices;
            }
            if (macInstall) {
                if(nativeBundles){
                    _status.Text="Verifying and installing precompiled Mac bundles…";
                    await MacBundleInstaller.InstallAsync(downloadedPath,product.Sku);
                } else {
                    // The download is renamed to .pkg before the installer is run.
                    var installerPath = Path.ChangeExtension(downloadedPath, ".pkg");
                    File.Move(downloadedPath, installerPath);
                    _status.Text = "Complete the macOS Installer prompts, then close Installer to return to Hub.";
                    await MacPackageInstaller.InstallAsync(installerPath);
                }
                // Only this product is re-detected, which sets its IsInstalled for the message
                // below.
                InstalledProductDetector.Apply([product]);
                _status.Text = product.IsInstalled
                    ? product.Name + " plug-ins detected. Rescan your DAW, then choose Refresh License in GhostDrip."
                    : "Installation was not completed. Select Install to try again.";
            }
            else _status.Text=product.RequiresActivation
                ? $"{product.Name} activated ({product.ActiveDevices}/{product.MaximumActivations}) and downloaded to {downloadedPath}."
                : product.Name + " downloaded to " + downloadedPath + ". Extract the ZIP to use your audio files.";
            // Re-rendering shows the new install and activation state on the cards.
            RenderProducts();
        }
        catch (Exception exception) { _status.Text = "Download failed: " + exception.Message; }
        finally { action.IsEnabled = true; }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '-'; "A/B" becomes "A-B".
    /// </summary>
    private static string Sanitize(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '-');
        return value;
    }

    /// <summary>
    /// Standard button style; accent buttons use the accent color with black text.
    /// </summary>
    private static Button Button(string text, bool accent = false) => new()
    {
        Content = text,
        Padding = new(16, 9),
        Background = accent ? new SolidColorBrush(Accent) : Brush("#20242A"),
        Foreground = accent ? Brushes.Black : Brushes.White,
        BorderBrush = Brush(accent ? "#B8FF42" : "#353A42"),
        CornerRadius = new(6)
    };

    /// <summary>
    /// Creates a text block with the given size, hex color and weight.
    /// </summary>
    private static TextBlock Text(string text, double size, string color, FontWeight weight = FontWeight.Normal) => new()
    { Text = text, FontSize = size, Foreground = Brush(color), FontWeight = weight };

    /// <summary>
    /// Standard card border around a child with the given padding.
    /// </summary>
    private static Border Card(Control child, Thickness padding) => new()
    {
        Background = Brush("#1A1E23"), BorderBrush = Brush("#30353D"), BorderThickness = new(1),
        CornerRadius = new(9), Padding = padding, Child = child
    };

    /// <summary>
    /// Creates a new brush from a hex color string on each call.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));

    /// <summary>
    /// Builds an avares URI for a brand image embedded in the application.
    /// </summary>
    private static Uri BrandAsset(string fileName) => new($"avares://DRAROVIO Hub/Assets/Brand/{fileName}");

    /// <summary>
    /// Loads an embedded brand image into a bitmap with the given stretch.
    /// </summary>
    private static Image BrandImage(string fileName, Stretch stretch) => new()
    {
        Source = new Bitmap(AssetLoader.Open(BrandAsset(fileName))), Stretch = stretch
    };

    /// <summary>
    /// Wrapped grey body text used for explanations.
    /// </summary>
    private static TextBlock Copy(string value) => new() { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#A5ABB4"), FontSize = 12 };
    private static TextBox Input(int max) => new() { MaxLength = max };
    /// <summary>
    /// Adds a white label followed by its input control to the panel.
    /// </summary>
    private static void Field(Panel panel, string label, Control input)
    {
        panel.Children.Add(Text(label, 12, "#FFFFFF"));
        panel.Children.Add(input);
    }
    /// <summary>
    /// Mutable link row that the editor's text boxes write into; it becomes an ArtistLink on save.
    /// </summary>
    private sealed class LinkEdit
    {
        public string Label = "";
        public string Url = "";
    }

    /// <summary>
    /// Mutable featured-song row that the editor writes into; it becomes a FeaturedSong on save.
    /// </summary>
    private sealed class SongEdit
    {
        public string Title = "";
        public string Url = "";
        public string Description = "";
    }
}
