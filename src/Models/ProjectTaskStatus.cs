/*
 * Defines a named task status that can be deactivated and that ProjectTask.Status references.
 */
namespace ProjectManager.Models;

public class ProjectTaskStatus : EntityBase
{
	public string Name { get; set; } = string.Empty;

	public string Description { get; set; }

	public bool IsActive { get; set; } = true;
}
