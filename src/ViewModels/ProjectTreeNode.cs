/*
 * Represents one row of a project hierarchy tree. Its kind decides which linked model object it
 * describes and which display columns are filled. The constructor copies the children and points
 * each one back at this node, which yields Depth and the indent. Budget, ordered, remaining,
 * period and balance columns are recomputed from the model on every read and return empty text for
 * kinds they do not apply to. Only IsExpanded and IsSelected are settable, through SetProperty.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using ProjectManager.Infrastructure;
using ProjectManager.Models;

namespace ProjectManager.ViewModels;

public sealed class ProjectTreeNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;

    /// <summary>
    /// Several model references can be given at once. A category node needs Project as well as
    /// Category for its budget total, and a budget item node needs Project for its ordered total.
    /// </summary>
    public ProjectTreeNode(
        ProjectTreeNodeKind kind,
        string title,
        string? subtitle,
        object? source,
        Project? project,
        BudgetCategory? budgetCategory,
        BudgetItem? budgetItem,
        PurchaseOrder? purchaseOrder,
        IEnumerable<ProjectTreeNode> children)
    {
        Kind = kind;
        Title = title;
        Subtitle = subtitle;
        Source = source;
        Project = project;
        Category = budgetCategory;
        BudgetItem = budgetItem;
        PurchaseOrder = purchaseOrder;
        Children = new ObservableCollection<ProjectTreeNode>(children);
        // Parent is assigned only in this loop, so nodes added to Children afterwards do not get
        // this node as Parent.
        foreach (var child in Children)
        {
            child.Parent = this;
        }
    }

    public ProjectTreeNodeKind Kind { get; }

    public string Title { get; }

    public string? Subtitle { get; }

    public object? Source { get; }

    public Project? Project { get; }

    public BudgetCategory? Category { get; }

    public BudgetItem? BudgetItem { get; }

    public PurchaseOrder? PurchaseOrder { get; }

    /// <summary>
    /// Invoice nodes have no dedicated field; the invoice is read from Source and is null when
    /// Source holds anything else.
    /// </summary>
    public OrganisationInvoice? Invoice => Source as OrganisationInvoice;

    public ObservableCollection<ProjectTreeNode> Children { get; }

    public ProjectTreeNode? Parent { get; private set; }

    /// <summary>
    /// Walks up the parent chain on each read. A root is 0 and its grandchild 2, which
    /// NodeIndentMargin turns into a 32-unit left margin at 16 per level.
    /// </summary>
    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    public Thickness NodeIndentMargin => new(Depth * 16, 0, 0, 0);

    /// <summary>
    /// Kinds not listed fall back to the enum member name.
    /// </summary>
    public string TypeLabel => Kind switch
    {
        ProjectTreeNodeKind.Project => "Project",
        ProjectTreeNodeKind.Category => "Category",
        ProjectTreeNodeKind.BudgetItem => "Budget Item",
        ProjectTreeNodeKind.PurchaseOrder => "Order",
        ProjectTreeNodeKind.Invoice => "Invoice",
        _ => Kind.ToString()
    };

    /// <summary>
    /// A category's budget is summed from the project's budget items in that category rather than
    /// stored. Kinds without a budget, or with the matching reference null, give empty text.
    /// </summary>
    public string BudgetAmount => Kind switch
    {
        ProjectTreeNodeKind.Project when Project is not null => FormatCurrency(Project.TotalBudget),
        ProjectTreeNodeKind.Category when Category is not null => FormatCurrency(GetCategoryBudgetAmount()),
        ProjectTreeNodeKind.BudgetItem when BudgetItem is not null => FormatCurrency(BudgetItem.Amount),
        _ => string.Empty
    };

    /// <summary>
    /// Ordered means purchase order amounts: the project's committed total, every order on the
    /// category, or the project's orders that point at this budget item.
    /// </summary>
    public string BudgetOrdered => Kind switch
    {
        ProjectTreeNodeKind.Project when Project is not null => FormatCurrency(Project.TotalCommitted),
        ProjectTreeNodeKind.Category when Category is not null => FormatCurrency(GetCategoryBudgetOrdered()),
        ProjectTreeNodeKind.BudgetItem when BudgetItem is not null => FormatCurrency(GetBudgetItemBudgetOrdered()),
        _ => string.Empty
    };

    /// <summary>
    /// True for the three budget kinds even when their model reference is null; in that case
    /// BudgetRemainingValue is 0 and a formatted zero is shown.
    /// </summary>
    public bool HasBudgetRemaining => Kind is ProjectTreeNodeKind.Project or ProjectTreeNodeKind.Category or ProjectTreeNodeKind.BudgetItem;

    public string BudgetRemaining => HasBudgetRemaining ? FormatCurrency(BudgetRemainingValue) : string.Empty;

    /// <summary>
    /// A budget of 1,000 with 1,200 ordered gives -200, which makes IsBudgetRemainingNegative true.
    /// </summary>
    public decimal BudgetRemainingValue => Kind switch
    {
        ProjectTreeNodeKind.Project when Project is not null => Project.TotalBudget - Project.TotalCommitted,
        ProjectTreeNodeKind.Category when Category is not null => GetCategoryBudgetAmount() - GetCategoryBudgetOrdered(),
        ProjectTreeNodeKind.BudgetItem when BudgetItem is not null => BudgetItem.Amount - GetBudgetItemBudgetOrdered(),
        _ => 0m
    };

    public bool IsBudgetRemainingNegative => HasBudgetRemaining && BudgetRemainingValue < 0;

    /// <summary>
    /// An order lists the distinct non-blank periods of its invoices, so invoices received in
    /// "Jan", "Jan" and "Feb" show "Jan, Feb". An invoice shows its own period, or blank.
    /// </summary>
    public string PeriodReceived => Kind switch
    {
        ProjectTreeNodeKind.PurchaseOrder when PurchaseOrder is not null =>
            JoinPeriods(PurchaseOrder.Invoices.Select(invoice => invoice.PeriodReceived)),
        ProjectTreeNodeKind.Invoice when Invoice is not null => Invoice.PeriodReceived?.Period ?? string.Empty,
        _ => string.Empty
    };

    public string PeriodDue => Kind switch
    {
        ProjectTreeNodeKind.PurchaseOrder when PurchaseOrder is not null =>
            JoinPeriods(PurchaseOrder.Invoices.Select(invoice => invoice.PeriodPayment)),
        ProjectTreeNodeKind.Invoice when Invoice is not null => Invoice.PeriodPayment?.Period ?? string.Empty,
        _ => string.Empty
    };

    public string Amount => Kind == ProjectTreeNodeKind.PurchaseOrder && PurchaseOrder is not null
        ? FormatCurrency(PurchaseOrder.Amount)
        : string.Empty;

    public string InvoiceAmount => Kind == ProjectTreeNodeKind.Invoice && Invoice is not null
        ? FormatCurrency(Invoice.Amount)
        : string.Empty;

    public bool HasBalance => Kind == ProjectTreeNodeKind.PurchaseOrder;

    public string Balance => HasBalance ? FormatCurrency(BalanceValue) : string.Empty;

    /// <summary>
    /// Order amount minus invoiced total: an order of 500 invoiced at 650 gives -150 and sets
    /// IsBalanceNegative.
    /// </summary>
    public decimal BalanceValue => Kind == ProjectTreeNodeKind.PurchaseOrder && PurchaseOrder is not null
        ? PurchaseOrder.Amount - PurchaseOrder.TotalInvoiced
        : 0m;

    public bool IsBalanceNegative => HasBalance && BalanceValue < 0;

    public string DetailPrimary => Kind switch
    {
        ProjectTreeNodeKind.Project => string.Empty,
        ProjectTreeNodeKind.Category => string.Empty,
        ProjectTreeNodeKind.BudgetItem => string.Empty,
        ProjectTreeNodeKind.PurchaseOrder => PurchaseOrder?.Organisation?.Name ?? string.Empty,
        ProjectTreeNodeKind.Invoice => string.Empty,
        _ => string.Empty
    };

    /// <summary>
    /// Invoices show the due date in the culture's short date pattern, with " - Approved" appended
    /// once approved. Kinds outside the listed ones fall back to Subtitle.
    /// </summary>
    public string DetailSecondary => Kind switch
    {
        ProjectTreeNodeKind.Project => Project?.Description ?? string.Empty,
        ProjectTreeNodeKind.Category => Category?.Description ?? string.Empty,
        ProjectTreeNodeKind.BudgetItem => string.Empty,
        ProjectTreeNodeKind.PurchaseOrder => string.Empty,
        ProjectTreeNodeKind.Invoice => Invoice is null
            ? string.Empty
            : Invoice.IsApproved
                ? $"Due {Invoice.DueDate:d} - Approved"
                : $"Due {Invoice.DueDate:d}",
        _ => Subtitle ?? string.Empty
    };

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private decimal GetCategoryBudgetAmount()
    {
        if (Project is null || Category is null)
        {
            return 0;
        }

        // Only this project's budget items are counted, matched on their category.
        return Project.BudgetItems
            .Where(item => item.Category == Category)
            .Sum(item => item.Amount);
    }

    private decimal GetCategoryBudgetOrdered()
    {
        if (Category is null)
        {
            return 0;
        }

        return Category.PurchaseOrders.Sum(po => po.Amount);
    }

    private decimal GetBudgetItemBudgetOrdered()
    {
        if (Project is null || BudgetItem is null)
        {
            return 0;
        }

        return Project.PurchaseOrders
            .Where(purchaseOrder => purchaseOrder.BudgetItem == BudgetItem)
            .Sum(purchaseOrder => purchaseOrder.Amount);
    }

    /// <summary>
    /// Period names are compared ordinally and case-sensitively and keep their first-seen order; if
    /// every period is blank or null the result is an empty string.
    /// </summary>
    private static string JoinPeriods(IEnumerable<FinancialPeriod?> periods)
    {
        return string.Join(
            ", ",
            periods
                .Where(period => !string.IsNullOrWhiteSpace(period?.Period))
                .Select(period => period!.Period)
                .Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Uses the current culture's currency symbol, decimals and negative pattern.
    /// </summary>
    private static string FormatCurrency(decimal amount)
    {
        return amount.ToString("C", CultureInfo.CurrentCulture);
    }
}
