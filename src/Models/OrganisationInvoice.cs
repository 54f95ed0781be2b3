using System;

namespace ProjectManager.Models;

public sealed class OrganisationInvoice : EntityBase
{
	public PurchaseOrder PurchaseOrder { get; set; }

	public BudgetItem BudgetItem { get; set; }

	public string InvoiceNumber { get; set; } = string.Empty;

	public decimal Amount { get; set; }

	public bool IsApproved { get; set; }

	public DateTime DueDate { get; set; }

	public DateTime DeliveryDate { get; set; }

	public FinancialPeriod PeriodReceived { get; set; }

	public FinancialPeriod PeriodPayment { get; set; }
}
