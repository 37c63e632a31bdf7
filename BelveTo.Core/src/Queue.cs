/*
 * Enumerations for the state an app shows and the state of a job.
 */
namespace BelveTo.Core;

public enum AppState { NotInstalled, Installed, UpdateAvailable, Busy, Locked, External, ComingSoon, Outside, Local }

public enum JobState { Waiting, Downloading, Installing, Paused, Failed, Done }
