/*
 * Flattens a purchase order into read-only grid columns. It reads each value from Source on every
 * access and shows empty text where a linked object is missing.
 */
using System;
using ProjectManager.Models;

namespace ProjectManager.ViewModels;

public sealed record PurchaseOrderRow(PurchaseOrder Source)
{
    public string Number => Source.PoNumber;

    public string Organisation => Source.Organisation?.Name ?? string.Empty;

    public string Project => Source.Project?.Name ?? string.Empty;

    public string Category => Source.ResolvedBudgetCategory?.Name ?? string.Empty;

    public string BudgetItem => Source.BudgetItem?.Description ?? string.Empty;

    public DateTime Date => Source.Date;

    public decimal Amount => Source.Amount;

    public decimal Invoiced => Source.TotalInvoiced;

    /// <summary>
    /// An order of 1,000 with 400 invoiced shows 600 remaining.
    /// </summary>
    public decimal Remaining => Source.Amount - Source.TotalInvoiced;
}
