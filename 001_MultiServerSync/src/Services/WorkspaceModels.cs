/*
 * Shared enums for statuses, sections, log levels, upload steps and update stages, plus
 * ServerWork, a cancellable async job that reports one server's progress into its OperationResult.
 */
using MultiServerSync.Models;

namespace MultiServerSync.Services;

public enum WorkspaceStatus { None, Running, Success, Partial, Failed }
public enum AppSection { Servers, Command, Files, Settings }
public enum LogLevel { Info, Success, Warning, Error }
public enum UploadStep { Connecting = 1, CheckingHashes = 2, CheckingDates = 3, Copying = 4 }
public enum UpdateStage { Idle, Checking, Downloading, Unpacking, Staging, Ready, UpToDate, Failed }

public delegate Task ServerWork(ServerEntry server, OperationResult result, CancellationToken ct);
