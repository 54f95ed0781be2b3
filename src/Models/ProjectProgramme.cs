/*
 * Groups projects under a name; the Project.Programme setter maintains this list.
 */
using System.Collections.Generic;

namespace ProjectManager.Models;

public sealed class ProjectProgramme : EntityBase
{
	public string Name { get; set; } = string.Empty;

	public List<Project> Projects { get; } = [];
}
