/*
 * Defines enumerations used by the project tree view models: the kinds of node in the project and
 * budget hierarchy, and the columns the project, task and risk trees can be sorted by. In each
 * sort enumeration None is the first member, so it is the default value.
 */
using System;
using System.ComponentModel;
using ProjectManager.Models;

namespace ProjectManager.ViewModels;

public enum ProjectTreeNodeKind
{
    Project,
    Category,
    BudgetItem,
    PurchaseOrder,
    Invoice
}

public enum ProjectTreeSortColumn
{
    None,
    Type,
    Name,
    Reference,
    BudgetAmount,
    BudgetOrdered,
    BudgetRemaining,
    PeriodReceived,
    PeriodDue,
    Amount,
    Balance,
    InvoiceAmount,
    Details
}

public enum TaskTreeSortColumn
{
    None,
    Task,
    Status,
    CompletedDate,
    StartDate,
    FinishDate,
    AnticipatedStartDate,
    AnticipatedEndDate,
    Duration,
    DurationType,
    Priority,
    Moscow,
    AssignedTo,
    BudgetCategory,
    BudgetItem,
    Description,
    Predecessors
}

public enum RiskTreeSortColumn
{
    None,
    Title,
    Status,
    Probability,
    Impact,
    Action,
    ReviewOrActionDate,
    ClosedDate,
    Description
}
