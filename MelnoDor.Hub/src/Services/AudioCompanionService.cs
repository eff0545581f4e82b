/*
 * Lets Hub code ask the audio worker to discover, list, tag and preview local files. Each method
 * builds an anonymous request whose action field selects the operation and returns the worker's
 * JSON reply task directly.
 */
using System.Text.Json;
using MelnoDor.AudioAgent;

namespace MelnoDor.Hub.Services;

public sealed class AudioCompanionService
{
    private readonly AudioWorkerExecutor worker;

    public AudioCompanionService(string workerWorkspace, string localDataDirectory, string pythonExecutable = "python")
    {
        worker = new(workerWorkspace, pythonExecutable, localDataDirectory);
    }

    /// <summary>
    /// The folder must be an absolute path to an existing directory; a relative path throws here
    /// even if it exists, and the worker is never started.
    /// </summary>
    public Task<JsonElement> ScanApprovedFolderAsync(string folder, CancellationToken token = default)
    {
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            throw new ArgumentException("Choose an existing local folder in Hub first.");
        return worker.ExecuteAsync(new { action = "discover", roots = new[] { folder } }, token);
    }

    public Task<JsonElement> ReadCatalogAsync(CancellationToken token = default) =>
        worker.ExecuteAsync(new { action = "list" }, token);

    /// <summary>
    /// The Guid is sent as its default hyphenated string, and metadata is passed through unchanged
    /// inside the request.
    /// </summary>
    public Task<JsonElement> WriteTagsAsync(Guid localFileId, object metadata, CancellationToken token = default) =>
        worker.ExecuteAsync(new { action = "writeTags", localFileId = localFileId.ToString(), metadata }, token);

    public Task<JsonElement> PreparePreviewAsync(Guid localFileId, CancellationToken token = default) =>
        worker.ExecuteAsync(new { action = "preview", localFileId = localFileId.ToString() }, token);
}
