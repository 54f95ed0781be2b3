/*
 * Wraps a single team role title name in a settable object.
 */
namespace ProjectManager.Models;

public sealed class ProjectTeamRoleTitle
{
	public string Name { get; set; } = string.Empty;
}
