/*
 * Two immutable records hold optional starting values for the budget category and budget item
 * dialogs; every member defaults to null, so a caller can name only the values it wants to supply.
 */
using ProjectManager.Models;
using System;
using System.Windows;

namespace ProjectManager.Dialogs
{
    public sealed record BudgetCategoryDialogDefaults(
        Project Project = null,
        string Name = null,
        string Description = null,
        bool? IsActive = null);

    public sealed record BudgetItemDialogDefaults(
        Project Project = null,
        BudgetCategory Category = null,
        string Description = null,
        decimal? Amount = null,
        decimal? Rate = null,
        decimal? Quantity = null,
        DateTime? TransactionDate = null);
}
