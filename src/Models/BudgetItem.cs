using System;
using System.Linq;

namespace ProjectManager.Models;

public sealed class BudgetItem : EntityBase
{
	public Project Project { get; set; }

	public BudgetCategory Category { get; set; }

	public string Description { get; set; }

	public decimal Amount { get; set; }

	public decimal? Rate { get; set; }

	public decimal? Quantity { get; set; }

	public DateTime? TransactionDate { get; set; }

	/// <summary>
	/// Sums the project's invoices that name this item, e.g. invoices of 100 and 40 give 140. Zero
	/// without a project.
	/// </summary>
	public decimal TotalInvoiced => Project?.PurchaseOrders
		.SelectMany(purchaseOrder => purchaseOrder.Invoices)
		.Where(invoice => invoice.BudgetItem == this)
		.Sum(invoice => invoice.Amount) ?? 0m;

	/// <summary>
	/// Amount less TotalInvoiced, e.g. 500 with 140 invoiced gives 360; negative when overspent.
	/// </summary>
	public decimal RemainingBalance => Amount - TotalInvoiced;
}
