/*
 * Defines a named category that can be deactivated and that tasks reference.
 */
namespace ProjectManager.Models;

public class ProjectCategory : EntityBase
{
	public string Name { get; set; } = string.Empty;

	public string Description { get; set; }

	public bool IsActive { get; set; } = true;
}
