/*
 * Holds a project's schedule fields and its budget, team, task, risk and purchase order lists. The
 * Programme setter keeps the link in step with ProjectProgramme.Projects on both sides. The totals
 * are recomputed from the lists on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectManager.Models;

public sealed class Project : EntityBase
{
	private ProjectProgramme _programme;

	public string Name { get; set; } = string.Empty;

	public string Description { get; set; }

	public bool Active { get; set; } = true;

	public ProjectProgramme Programme
	{
		get => _programme;
		// The old programme's list loses this project before the new one gains it. The Contains
		// check stops a duplicate entry, and setting null only detaches.
		set
		{
			if (_programme == value)
			{
				return;
			}

			_programme?.Projects.Remove(this);
			_programme = value;

			if (_programme != null && !_programme.Projects.Contains(this))
			{
				_programme.Projects.Add(this);
			}
		}
	}

	public DateOnly? StartDate { get; set; }

	public decimal Duration { get; set; }

	public DurationUnit DurationUnit { get; set; } = DurationUnit.Days;

	public DateOnly? CalculatedEndDate { get; set; }

	public string StorageFolderPath { get; set; }

	public List<BudgetCategory> BudgetCategories { get; } = [];

	public List<BudgetItem> BudgetItems { get; } = [];

	public List<ProjectTeamMember> TeamMembers { get; } = [];

	public List<ProjectTask> Tasks { get; } = [];

	public List<ProjectAuditEntry> AuditEntries { get; } = [];

	public List<RiskCategory> RiskCategories { get; } = [];

	public List<ProjectRisk> Risks { get; } = [];

	public List<PurchaseOrder> ProjectPurchaseOrders { get; } = [];

	/// <summary>
	/// Yields project-level orders followed by the orders filed under each budget category, so the
	/// totals below count both.
	/// </summary>
	public IEnumerable<PurchaseOrder> PurchaseOrders => ProjectPurchaseOrders
		.Concat(BudgetCategories.SelectMany(category => category.PurchaseOrders));

	public decimal TotalBudget => BudgetItems.Sum(item => item.Amount);

	public decimal TotalCommitted => PurchaseOrders.Sum(purchaseOrder => purchaseOrder.Amount);

	public decimal TotalInvoiced => PurchaseOrders.SelectMany(purchaseOrder => purchaseOrder.Invoices)
		.Sum(invoice => invoice.Amount);
}
