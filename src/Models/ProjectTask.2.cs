/*
 * Defines the enumerations used by the task model: task kinds, duration units, MoSCoW priority
 * levels and the actions recorded in a task's audit trail.
 */
namespace ProjectManager.Models;

public enum ProjectTaskType
{
    Standard,
    Note
}

public enum DurationUnit
{
    Hours,
    Days
}

public enum MoscowPriority
{
    Must,
    Should,
    Could,
    Wont
}

public enum ProjectTaskAuditAction
{
    Created,
    Edited,
    Deleted,
    Completed,
    Reopened,
    AllocationEmailSent,
    CompletionEmailSent,
    ReopenedEmailSent,
    ReassignedEmailSent,
    DeletionEmailSent,
    ProjectParametersChanged,
    Closed
}
