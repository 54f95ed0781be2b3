/*
 * Represents a purchase order from an organisation, tied to a project and optionally to a budget
 * category or item, together with its invoices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectManager.Models;

public sealed class PurchaseOrder : EntityBase
{
	public Organisation Organisation { get; set; }

	public string PoNumber { get; set; } = string.Empty;

	public Project Project { get; set; }

	public BudgetCategory BudgetCategory { get; set; }

	public BudgetItem BudgetItem { get; set; }

	public decimal Amount { get; set; }

	public DateTime Date { get; set; }

	public List<OrganisationInvoice> Invoices { get; } = [];

	/// <summary>
	/// An explicit category is used first; otherwise the item's category is used, and the result is
	/// null when neither is set.
	/// </summary>
	public BudgetCategory ResolvedBudgetCategory => BudgetCategory ?? BudgetItem?.Category;

	public decimal TotalInvoiced => Invoices.Sum(invoice => invoice.Amount);
}
