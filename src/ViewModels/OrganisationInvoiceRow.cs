/*
 * Exposes an OrganisationInvoice as flat display values for a grid row. Each property reads live
 * from the wrapped invoice. Any null link in the purchase order, budget item or period chains
 * yields an empty string, so a cell never shows null.
 */
using ProjectManager.Models;

namespace ProjectManager.ViewModels;

public sealed record OrganisationInvoiceRow(OrganisationInvoice Source)
{
    public string InvoiceNumber => Source.InvoiceNumber;

    public string PurchaseOrder => Source.PurchaseOrder?.PoNumber ?? string.Empty;

    public string Project => Source.PurchaseOrder?.Project?.Name ?? string.Empty;

    public string Organisation => Source.PurchaseOrder?.Organisation?.Name ?? string.Empty;

    public string Category => Source.PurchaseOrder?.ResolvedBudgetCategory?.Name ?? string.Empty;

    public string BudgetItem => Source.BudgetItem?.Description ?? string.Empty;

    public decimal Amount => Source.Amount;

    public bool IsApproved => Source.IsApproved;

    /// <summary>
    /// Unapproved invoices show a blank cell rather than a negative label.
    /// </summary>
    public string Approved => Source.IsApproved ? "Approved" : string.Empty;

    public DateTime DueDate => Source.DueDate;

    public DateTime DeliveryDate => Source.DeliveryDate;

    public string ReceivedPeriod => Source.PeriodReceived?.Period ?? string.Empty;

    public string PaymentPeriod => Source.PeriodPayment?.Period ?? string.Empty;
}
