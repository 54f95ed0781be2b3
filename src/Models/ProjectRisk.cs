/*
 * Describes a project risk rated by probability and impact. Score is their product, so ratings of
 * 3 and 4 give 12, and both ratings default to 1. Status reads only IsClosed, while ClosedDate is
 * set separately. Date fields default to the day the object is created.
 */
using System;
using System.Collections.Generic;
using ProjectManager.Services;

namespace ProjectManager.Models;

public sealed class ProjectRisk : EntityBase
{
	public Project Project { get; set; }

	public string RiskReference { get; set; } = string.Empty;

	public DateTime DateRegistered { get; set; } = DateTime.Today;

	public string Description { get; set; } = string.Empty;

	public RiskCategory Category { get; set; }

	public int Score => Probability * Impact;

	public int Probability { get; set; } = 1;

	public int Impact { get; set; } = 1;

	public RiskActionType Action { get; set; } = RiskActionType.Reduce;

	public string ProbabilityDisplay => RiskCatalog.GetRatingLabel(Probability);

	public string ImpactDisplay => RiskCatalog.GetRatingLabel(Impact);

	public DateTime ReviewDate { get; set; } = DateTime.Today;

	public string Status => IsClosed ? "Closed" : "Open";

	public List<ProjectRiskAction> RiskActions { get; } = [];

	public bool IsClosed { get; set; }

	public DateTime? ClosedDate { get; set; }
}
