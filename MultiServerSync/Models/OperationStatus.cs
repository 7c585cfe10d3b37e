/*
 * Lifecycle of one server's operation; results start at Pending.
 */
namespace MultiServerSync.Models;

public enum OperationStatus
{
    Pending,
    Running,
    Success,
    Failed,
    Cancelled,
}
