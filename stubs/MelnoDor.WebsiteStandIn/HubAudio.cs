// Stand-in for the Studio website's side of the audio workspace (api/hub-audio/*), for tests and tries: it pairs a Hub
// as a device, hands out the commands queued for it and records what the device sends, all in memory. The website
// pages that would approve codes and queue commands from other machines are replaced by test-only routes under
// test/hub-audio/.
using System.Security.Cryptography;
using MelnoDor.Contracts.Audio;
using Microsoft.AspNetCore.Mvc;

namespace MelnoDor.WebsiteStandIn;

/// <summary>What a device sent, read back by GET test/hub-audio/{device}; Previews maps each preview command id to the uploaded MP3.</summary>
public sealed record HubAudioReport(IReadOnlyList<AudioRoot> Roots, IReadOnlyList<AudioIndexBatch> Batches, IReadOnlyList<AudioScanProgress> Progress, IReadOnlyList<Guid> FailedScans,
    IReadOnlyDictionary<Guid, byte[]> Previews, IReadOnlyList<Guid> FailedPreviews, IReadOnlyList<AudioDeviceActionUpdate> Actions);

public static class HubAudioRoutes
{
    /// <summary>A pairing ticket, the account label once its code is approved, the device's queues and what it sent.</summary>
    private sealed class Device(AudioPairingTicket ticket, string name)
    {
        public readonly AudioPairingTicket Ticket = ticket;
        public readonly string Name = name;
        public string? AccountLabel;
        public bool Revoked;
        public DateTimeOffset? LastSeenUtc;
        public IReadOnlyList<AudioRoot> Roots = [];
        public readonly Queue<object> Scans = new(), Previews = new(), Actions = new();
        public readonly List<AudioIndexBatch> Batches = [];
        public readonly List<AudioScanProgress> Progress = [];
        public readonly List<Guid> FailedScans = [], FailedPreviews = [];
        public readonly Dictionary<Guid, byte[]> PreviewFiles = [];
        public readonly List<AudioDeviceActionUpdate> Updates = [];
    }

    private sealed record PairRequest(string DeviceName);
    private sealed record Heartbeat(IReadOnlyList<AudioRoot> Folders);
    private sealed record FailedScan(Guid ScanId);

    /// <summary>
    /// The routes a paired Hub calls, each 401 unless its bearer is the secret issued for that device
    /// and not revoked; beside them the test-only routes under test/hub-audio/. Tickets and queued
    /// commands expire after 10 minutes.
    /// </summary>
    public static void MapHubAudio(this WebApplication app)
    {
        var gate = new Lock();
        var devices = new Dictionary<Guid, Device>();
        static DateTimeOffset Expiry() => DateTimeOffset.UtcNow.AddMinutes(10);
        IResult Answer(HttpRequest request, Guid id, Func<Device, IResult> handler)
        {
            lock (gate)
                return devices.GetValueOrDefault(id) is { Revoked: false } device && request.Headers.Authorization.ToString() == "Bearer " + device.Ticket.Secret
                    ? handler(device) : Results.Problem("This device is not paired or was revoked.", statusCode: 401);
        }
        IResult Site(Guid id, Func<Device, IResult> handler) { lock (gate) return devices.GetValueOrDefault(id) is { } device ? handler(device) : Results.Problem("No such device.", statusCode: 404); }
        static IResult Next(Queue<object> queue) => Results.Ok(new { command = queue.TryDequeue(out var command) ? command : null });
        static IResult Record<T>(List<T> list, T item) { list.Add(item); return Results.NoContent(); }
        static IResult Queue(Queue<object> queue, object command) { queue.Enqueue(command); return Results.Ok(command); }

        app.MapPost("api/hub-audio/pair", (PairRequest pair) =>
        {
            var ticket = new AudioPairingTicket(Guid.NewGuid(), RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Expiry());
            lock (gate) devices[ticket.DeviceId] = new(ticket, pair.DeviceName);
            return Results.Ok(ticket);
        });
        app.MapGet("api/hub-audio/{device:guid}/pair", (HttpRequest request, Guid device) => Answer(request, device, d => d.AccountLabel is null ? Results.StatusCode(202)
            : Results.Ok(new PairedAudioDevice(device, d.Name, d.AccountLabel, DateTimeOffset.UtcNow.AddDays(30), d.LastSeenUtc, d.Roots))));
        app.MapPost("api/hub-audio/{device:guid}/heartbeat", (HttpRequest request, Guid device, Heartbeat beat) => Answer(request, device, d => { d.Roots = beat.Folders; d.LastSeenUtc = DateTimeOffset.UtcNow; return Results.NoContent(); }));
        app.MapGet("api/hub-audio/{device:guid}/commands", (HttpRequest request, Guid device) => Answer(request, device, d => Next(d.Scans)));
        app.MapGet("api/hub-audio/{device:guid}/previews", (HttpRequest request, Guid device) => Answer(request, device, d => Next(d.Previews)));
        app.MapGet("api/hub-audio/{device:guid}/actions", (HttpRequest request, Guid device) => Answer(request, device, d => Next(d.Actions)));
        app.MapPost("api/hub-audio/{device:guid}/index", (HttpRequest request, Guid device, AudioIndexBatch batch) => Answer(request, device, d => Record(d.Batches, batch)));
        app.MapPost("api/hub-audio/{device:guid}/progress", (HttpRequest request, Guid device, AudioScanProgress progress) => Answer(request, device, d => Record(d.Progress, progress)));
        app.MapPost("api/hub-audio/{device:guid}/failed", (HttpRequest request, Guid device, FailedScan failed) => Answer(request, device, d => Record(d.FailedScans, failed.ScanId)));
        app.MapPost("api/hub-audio/{device:guid}/previews/{id:guid}", async (HttpRequest request, Guid device, Guid id) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return Answer(request, device, d => { d.PreviewFiles[id] = body.ToArray(); return Results.NoContent(); });
        });
        app.MapPost("api/hub-audio/{device:guid}/previews/{id:guid}/failed", (HttpRequest request, Guid device, Guid id) => Answer(request, device, d => Record(d.FailedPreviews, id)));
        app.MapPost("api/hub-audio/{device:guid}/actions", (HttpRequest request, Guid device, AudioDeviceActionUpdate update) => Answer(request, device, d => Record(d.Updates, update)));

        app.MapPost("test/hub-audio/approve", (string code, string accountLabel) =>
        {
            lock (gate)
            {
                if (devices.Values.FirstOrDefault(d => d.Ticket.Code == code && d.Ticket.ExpiresUtc > DateTimeOffset.UtcNow) is not { } found) return Results.Problem($"No pending pairing code {code}.", statusCode: 404);
                found.AccountLabel = accountLabel;
                return Results.NoContent();
            }
        });
        app.MapGet("test/hub-audio/{device:guid}", (Guid device) => Site(device, d => Results.Ok(new HubAudioReport(d.Roots, [.. d.Batches], [.. d.Progress], [.. d.FailedScans], d.PreviewFiles.ToDictionary(), [.. d.FailedPreviews], [.. d.Updates]))));
        app.MapPost("test/hub-audio/{device:guid}/scans", (Guid device, Guid rootId) => Site(device, d => d.Roots.Any(r => r.Id == rootId)
            ? Queue(d.Scans, new AudioScanCommand(Guid.NewGuid(), device, rootId, Expiry())) : Results.Problem("The device has not reported this root.", statusCode: 404)));
        app.MapPost("test/hub-audio/{device:guid}/previews", (Guid device, Guid localFileId) => Site(device, d => Queue(d.Previews, new AudioPreviewCommand(Guid.NewGuid(), device, localFileId, Expiry()))));
        app.MapPost("test/hub-audio/{device:guid}/actions", (Guid device, string kind, [FromQuery] Guid[] fileId, bool? reanalyze) =>
            Site(device, d => Queue(d.Actions, new AudioDeviceAction(Guid.NewGuid(), device, kind, fileId, reanalyze ?? false, Expiry()))));
        app.MapPost("test/hub-audio/{device:guid}/revoke", (Guid device) => Site(device, d => { d.Revoked = true; return Results.NoContent(); }));
    }
}
