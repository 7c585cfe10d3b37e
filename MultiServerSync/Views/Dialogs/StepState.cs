/*
 * Progress state of a single step: waiting, running, done, failed.
 */
namespace MultiServerSync.Views.Dialogs;

public enum StepState
{
    Waiting,
    Running,
    Done,
    Failed,
}
