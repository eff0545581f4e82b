/*
 * Runs one audio request through the Python worker tools/audio_lab.py. The request is serialized
 * to JSON and checked against a fixed action allow-list. It is then written to the worker's
 * standard input, and the JSON the worker prints is returned. Cancellation kills the worker's
 * whole process tree, except for writeTags and restore. Non-JSON output, an "error" property or a
 * nonzero exit becomes an InvalidOperationException.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MelnoDor.AudioAgent;

public sealed class AudioWorkerExecutor
{
    /// <summary>
    /// Only these action names reach the worker. Anything else, including a null action, is
    /// rejected before any process starts.
    /// </summary>
    private static readonly HashSet<string> AllowedActions =
    [
        "health", "list", "scanSnapshot", "discover", "analyze", "organize", "writeTags", "restore",
        "preview", "locate", "setExcluded", "setFavorite"
    ];
    private readonly string _workspace;
    private readonly string _python;
    private readonly string? _dataDirectory;

    public AudioWorkerExecutor(string workspace, string pythonExecutable = "python", string? dataDirectory = null)
    {
        _workspace = workspace;
        _python = pythonExecutable;
        _dataDirectory = dataDirectory;
    }

    public async Task<JsonElement> ExecuteAsync(object request, CancellationToken token = default)
    {
        var json = JsonSerializer.SerializeToElement(request);
        // The action is named by "action", else "type", else "operation"; a request with none of them is treated as "list".
        var action = json.TryGetProperty("action", out var actionElement) || json.TryGetProperty("type", out actionElement) || json.TryGetProperty("operation", out actionElement) ? actionElement.GetString() : "list";
        if (action is null || !AllowedActions.Contains(action))
            throw new InvalidOperationException("Unsupported local audio operation. Source-file deletion is never supported.");
        token.ThrowIfCancellationRequested();
        // Cancellation is checked once above. After that point tag writing and restore run to
        // completion, because the kill callback would otherwise stop them midway.
        if (action is "writeTags" or "restore") token = CancellationToken.None;
        var start = new ProcessStartInfo(_python)
        {
            WorkingDirectory = Path.GetFullPath(_workspace),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // -I runs Python in isolated mode, and -B stops it from writing bytecode files.
        start.ArgumentList.Add("-I");
        start.ArgumentList.Add("-B");
        start.ArgumentList.Add(Path.Combine(start.WorkingDirectory, "tools", "audio_lab.py"));
        // Each numeric library is limited to a single thread.
        start.Environment["OPENBLAS_NUM_THREADS"] = "1";
        start.Environment["OMP_NUM_THREADS"] = "1";
        start.Environment["NUMBA_NUM_THREADS"] = "1";
        if (_dataDirectory is not null)
        {
            start.Environment["DRAROVIO_AUDIO_LAB_DATA"] = Path.GetFullPath(_dataDirectory);
            start.Environment["NUMBA_CACHE_DIR"] = Path.Combine(Path.GetFullPath(_dataDirectory), "Cache", "Numba");
        }
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start the local audio worker.");
        using var registration = token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });
        // Both output streams are read before stdin is written and the exit is awaited, so a full
        // pipe cannot stall the worker.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        await process.StandardInput.WriteAsync(json.GetRawText());
        process.StandardInput.Close();
        await process.WaitForExitAsync(token);
        var raw = await output;
        var stderr = await error;
        JsonElement document;
        try { document = JsonSerializer.Deserialize<JsonElement>(raw); }
        catch (JsonException) { throw new InvalidOperationException("Worker did not return JSON. " + stderr[..Math.Min(stderr.Length, 1000)]); }
        // A reported error is raised before the exit code is checked, so the worker's own message
        // takes precedence.
        if (document.TryGetProperty("error", out var worker)) throw new InvalidOperationException(worker.GetString());
        if (process.ExitCode != 0) throw new InvalidOperationException("Worker failed: " + stderr[..Math.Min(stderr.Length, 1000)]);
        return document;
    }
}
