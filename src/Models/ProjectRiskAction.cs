/*
 * Records one dated step taken against a risk, with optional comments.
 */
using System;

namespace ProjectManager.Models;

public sealed class ProjectRiskAction : EntityBase
{
	public DateTime Date { get; set; } = DateTime.Today;

	public string Description { get; set; } = string.Empty;

	public string Comments { get; set; }
}
