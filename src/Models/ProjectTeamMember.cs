/*
 * Links a contact to a project under a role title. Task allocation emails are enabled by default.
 */
namespace ProjectManager.Models;

public sealed class ProjectTeamMember : EntityBase
{
	public Project Project { get; set; }

	public Contact Contact { get; set; }

	public string RoleTitle { get; set; } = string.Empty;

	public bool SendTaskAllocationEmails { get; set; } = true;
}
