/*
 * Async work run against one server, reporting into its result.
 */
using MultiServerSync.Models;

namespace MultiServerSync.Services;

public delegate Task ServerWork(ServerEntry server, OperationResult result, CancellationToken ct);
