/*
 * Carries a list of hub products with the time they were synced.
 */
using System;
using System.Collections.Generic;

namespace MelnoDor.Contracts.Hub;

public sealed record HubCatalogResponse(
    IReadOnlyList<HubProductResponse> Products,
    DateTimeOffset SyncedUtc);
