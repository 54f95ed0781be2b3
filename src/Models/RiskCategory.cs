/*
 * Defines a named category under which risks are grouped through ProjectRisk.Category.
 */
namespace ProjectManager.Models;

public sealed class RiskCategory : EntityBase
{
	public string Name { get; set; } = string.Empty;
}
