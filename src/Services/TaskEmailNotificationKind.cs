/*
 * Names the task events that an email notification can be sent for.
 */
namespace ProjectManager.Services;

public enum TaskEmailNotificationKind
{
    Allocated,
    Reassigned,
    Completed,
    Reopened,
    Deleted
}
