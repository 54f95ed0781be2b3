/*
 * Builds a one-line label "number - project / budget", using the budget item's description, then
 * the resolved category name, then "Project level".
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class PurchaseOrderDisplayService
{
    public static string FormatSelectionLabel(PurchaseOrder purchaseOrder)
    {
        var projectLabel = purchaseOrder.Project?.Name ?? "No project";
        var budgetLabel = purchaseOrder.BudgetItem?.Description ?? purchaseOrder.ResolvedBudgetCategory?.Name ?? "Project level";
        return $"{purchaseOrder.PoNumber} - {projectLabel} / {budgetLabel}";
    }
}
