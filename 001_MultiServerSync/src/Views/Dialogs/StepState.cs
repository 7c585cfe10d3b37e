/*
 * Progress states for a single step shown in a dialog.
 */
namespace MultiServerSync.Views.Dialogs;

public enum StepState { Waiting, Running, Done, Failed }
