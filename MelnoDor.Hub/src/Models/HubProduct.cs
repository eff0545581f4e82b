/*
 * Holds one catalog product's fixed account data together with mutable install, update, busy and
 * activation state, and raises change notifications so bound views refresh. Each state setter
 * stores its value and then notifies itself and every computed label that reads it. That keeps
 * ActionLabel, StatusLabel and CanAct in step without backing fields of their own.
 * InstalledProductDetector sets IsInstalled and InstalledVersion from disk checks.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelnoDor.Hub.Models;

public sealed class HubProduct : INotifyPropertyChanged
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required HubProductKind Kind { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// Optional, and empty unless set; InstalledProductDetector compares it against one specific
    /// SKU.
    /// </summary>
    public string Sku { get; init; } = string.Empty;
    public required string Size { get; init; }
    public required string Accent { get; init; }
    public required string[] Tags { get; init; }
    public bool IsOwned { get; init; }
    /// <summary>
    /// Denominator of the device count in ActivationLabel, as in "1/3 devices active".
    /// </summary>
    public int MaximumActivations { get; init; }
    public DateTimeOffset? PurchasedUtc { get; init; }

    private bool _isInstalled;
    public bool IsInstalled
    {
        get => _isInstalled;
        set { _isInstalled = value; OnChanged(); OnChanged(nameof(ActionLabel)); OnChanged(nameof(StatusLabel)); }
    }

    private bool _hasUpdate;
    public bool HasUpdate
    {
        get => _hasUpdate;
        set { _hasUpdate = value; OnChanged(); OnChanged(nameof(ActionLabel)); OnChanged(nameof(StatusLabel)); }
    }

    private string _installedVersion = string.Empty;
    public string InstalledVersion
    {
        get => _installedVersion;
        set { _installedVersion = value; OnChanged(); OnChanged(nameof(StatusLabel)); }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; OnChanged(); OnChanged(nameof(ActionLabel)); OnChanged(nameof(CanAct)); }
    }

    private bool _isActivated;
    public bool IsActivated
    {
        get => _isActivated;
        set { _isActivated = value; OnChanged(); OnChanged(nameof(StatusLabel)); }
    }

    private int _activeDevices;
    public int ActiveDevices
    {
        get => _activeDevices;
        set { _activeDevices = value; OnChanged(); OnChanged(nameof(StatusLabel)); }
    }

    /// <summary>
    /// Starts true, so a new plugin shows its device count or "Not activated" until a caller
    /// reports that the status could not be read.
    /// </summary>
    private bool _activationStatusKnown = true;
    public bool ActivationStatusKnown
    {
        get => _activationStatusKnown;
        set { _activationStatusKnown = value; OnChanged(); OnChanged(nameof(StatusLabel)); }
    }

    public bool CanAct => !IsBusy;
    /// <summary>
    /// Only plugins take part in activation; every other kind shows "Account library download" in
    /// its status.
    /// </summary>
    public bool RequiresActivation => Kind == HubProductKind.Plugin;
    public string TypeLabel => Kind switch
    {
        HubProductKind.Plugin => "PLUGIN",
        HubProductKind.Stems => "STEM PACK",
        HubProductKind.Loops => "LOOP PACK",
        _ => "SAMPLE LIBRARY"
    };
    /// <summary>
    /// Busy wins over every other state. An installed product with HasUpdate set reads "Update",
    /// and without it reads "Download again".
    /// </summary>
    public string ActionLabel => IsBusy ? "Working…" : !IsInstalled ? "Download" : HasUpdate ? "Update" : "Download again";
    /// <summary>
    /// For example, an uninstalled plugin with Version "1.2", Size "40 MB", activated on 1 of 3
    /// devices gives "v1.2 · 40 MB · 1/3 devices active". The update branch leaves out the
    /// activation text.
    /// </summary>
    public string StatusLabel => !IsInstalled
        ? $"v{Version} · {Size} · {ActivationLabel}"
        : HasUpdate
            ? $"v{InstalledVersion} · Update available"
            : $"v{InstalledVersion} · Installed · {ActivationLabel}";
    private string ActivationLabel => RequiresActivation
        ? ActivationStatusKnown
            ? IsActivated ? $"{ActiveDevices}/{MaximumActivations} devices active" : "Not activated"
            : "Activation status unavailable"
        : "Account library download";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When no name is passed, CallerMemberName supplies the calling property's name, so a bare
    /// OnChanged() in a setter announces that property.
    /// </summary>
    private void OnChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
