/*
 * Records one task action that cannot be changed after creation, with project and task names
 * stored beside their ids. Timestamp defaults to local time at creation.
 */
using System;

namespace ProjectManager.Models;

public sealed class ProjectAuditEntry
{
	public DateTime Timestamp { get; init; } = DateTime.Now;

	public ProjectTaskAuditAction Action { get; init; }

	public Guid ProjectId { get; init; }

	public string ProjectName { get; init; } = string.Empty;

	public Guid TaskId { get; init; }

	public string TaskName { get; init; } = string.Empty;
}
