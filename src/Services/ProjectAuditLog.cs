/*
 * Appends audit entries to the project's own AuditEntries list, stamped with local time. The
 * project id and name are copied as they stand at the time of recording.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class ProjectAuditLog
{
    /// <summary>
    /// Project-wide changes carry no TaskId; TaskName is set to the fixed text "Project
    /// parameters".
    /// </summary>
    public static void RecordProjectParametersChanged(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        project.AuditEntries.Add(new ProjectAuditEntry
        {
            Timestamp = DateTime.Now,
            Action = ProjectTaskAuditAction.ProjectParametersChanged,
            ProjectId = project.Id,
            ProjectName = project.Name,
            TaskName = "Project parameters"
        });
    }

    public static void RecordTaskEvent(Project project, ProjectTask task, ProjectTaskAuditAction action)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(task);

        project.AuditEntries.Add(new ProjectAuditEntry
        {
            Timestamp = DateTime.Now,
            Action = action,
            ProjectId = project.Id,
            ProjectName = project.Name,
            TaskId = task.Id,
            TaskName = task.Name
        });
    }
}
