/*
 * Code-behind for a project tree view. It guards tree selection with save prompts and builds a
 * context menu for each kind of node. Its dialog-driven handlers add, edit, copy, amend and delete
 * projects, budget categories, budget items, tasks, purchase orders and organisation invoices.
 * Most edit handlers then run the same steps: change the owning collection, mark the affected
 * projects dirty, select the project without a save prompt, refresh the view-model lists and tree,
 * and call PersistData. Project files are written only through SaveProject, and
 * PromptToSaveProjectChanges decides whether the user may leave a dirty project. The only state of
 * its own is the view model read from DataContext and a flag that silences the selection handler
 * while a selection is being undone.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager.Views;

public partial class ProjectView : UserControl
{
    /// <summary>
    /// Every handler goes through this cast, so each assumes DataContext is a MainViewModel. A
    /// different object throws InvalidCastException, and a null context fails on first member
    /// access. Only UpdateProjectSortHeaderIndicators and ProjectColumnFilter_OnTextChanged use a
    /// pattern check instead and tolerate a missing context.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;
    /// <summary>
    /// Only RestoreTreeSelection sets this, and only while it flips IsSelected back. Those
    /// programmatic changes then return early from ProjectTreeView_OnSelectedItemChanged instead of
    /// prompting again.
    /// </summary>
    private bool _suppressProjectTreeSelectionChange;

    public ProjectView()
    {
        InitializeComponent();
        // The sort indicators are drawn once on load and again after each sort header click. The
        // update quietly does nothing if DataContext is not yet a MainViewModel.
        Loaded += (_, _) => UpdateProjectSortHeaderIndicators();
    }

    /// <summary>
    /// Returns false as soon as one prompt is cancelled or one save fails, and true once every
    /// dirty project has been saved or discarded. Descending on the boolean puts the selected
    /// project first, then the rest by name ignoring case. For example, dirty "beta", "Alpha" and
    /// selected "Zeta" are asked in the order Zeta, Alpha, beta.
    /// </summary>
    public bool ConfirmPendingProjectChangesBeforeExit()
    {
        var dirtyProjects = ViewModel.GetDirtyProjects()
            .OrderByDescending(project => ReferenceEquals(project, ViewModel.SelectedProject))
            .ThenBy(project => project.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        foreach (var project in dirtyProjects)
        {
            // Stopping early means later projects are never asked about. Projects already saved or
            // discarded before the cancel keep that outcome.
            if (!PromptToSaveProjectChanges(project, "before exiting"))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lets a selection move inside one project freely, but asks to save before the tree moves to a
    /// node of another project. If the user cancels or the save fails, the tree is put back and the
    /// view model never sees the new node.
    /// </summary>
    private void ProjectTreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A null or non-node NewValue, such as when the selection is cleared, is ignored. So are
        // the changes made by RestoreTreeSelection.
        if (_suppressProjectTreeSelectionChange ||
            e.NewValue is not ProjectTreeNode newNode)
        {
            return;
        }

        // When OldValue is not a node, the view model's current node stands in, so the prompt
        // still targets the project that was being worked on.
        var previousNode = e.OldValue as ProjectTreeNode ?? ViewModel.SelectedProjectNode;
        var previousProject = previousNode?.Project;
        // A null previous project passes, because PromptToSaveProjectChanges returns true for
        // null. Two nodes under the same project never prompt, since the comparison is by
        // reference.
        if (!ReferenceEquals(previousProject, newNode.Project) &&
            !PromptToSaveProjectChanges(previousProject, "before changing projects"))
        {
            // Only the tree is flipped back. ViewModel.SelectedProjectNode was never changed, so
            // it already names the previous node.
            RestoreTreeSelection(previousNode, newNode);
            return;
        }

        // This runs only after the prompt has let the change through, so the view model's selected
        // node always follows a permitted move.
        ViewModel.SelectedProjectNode = newNode;
    }

    /// <summary>
    /// The menu is chosen again on every opening from the kind of the view model's selected node.
    /// The previewing right-click handler has already selected the clicked item. FindResource
    /// throws if a keyed menu is missing from the resources.
    /// </summary>
    private void ProjectTreeView_OnContextMenuOpening(object? sender, ContextMenuEventArgs e)
    {
        ProjectTreeView.ContextMenu = ViewModel.SelectedProjectNode?.Kind switch
        {
            ProjectTreeNodeKind.Project => (ContextMenu)FindResource("ProjectNodeContextMenu"),
            ProjectTreeNodeKind.Category => (ContextMenu)FindResource("CategoryNodeContextMenu"),
            ProjectTreeNodeKind.BudgetItem => (ContextMenu)FindResource("BudgetItemNodeContextMenu"),
            ProjectTreeNodeKind.PurchaseOrder => (ContextMenu)FindResource("PurchaseOrderNodeContextMenu"),
            ProjectTreeNodeKind.Invoice => (ContextMenu)FindResource("InvoiceNodeContextMenu"),
            _ => null,
        };

        // No menu exists for a null selection or an unlisted kind. Marking the event handled stops
        // WPF from opening anything.
        if (ProjectTreeView.ContextMenu is null)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Preview events tunnel from the outer TreeViewItem inward. The header check makes each outer
    /// item return without acting, so only the innermost item containing the click selects itself.
    /// Handling the event there means the context menu sees the node that was right-clicked.
    /// </summary>
    private void ProjectTreeItem_OnPreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem item || !IsWithinTreeViewItemHeader(item, e.OriginalSource as DependencyObject))
        {
            return;
        }

        item.Focus();
        item.IsSelected = true;
        e.Handled = true;
    }

    /// <summary>
    /// The header check keeps ancestor TreeViewItems from reacting to a double click on a nested
    /// item. The action is then chosen from the view model's selected node, not from the sender,
    /// and reuses the same handlers as the context menus.
    /// </summary>
    private void ProjectTreeItem_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem item || !IsWithinTreeViewItemHeader(item, e.OriginalSource as DependencyObject))
        {
            return;
        }

        // This relies on the first click of the double click having already selected the node
        // through the normal selection path.
        if (ViewModel.SelectedProjectNode is not { } node)
        {
            return;
        }

        // Each branch passes the mouse arguments on as RoutedEventArgs. The edit handlers read
        // only the view model selection, not their arguments.
        switch (node.Kind)
        {
            case ProjectTreeNodeKind.Project:
                EditProject();
                break;
            case ProjectTreeNodeKind.Category:
                EditCategory_OnClick(sender, e);
                break;
            case ProjectTreeNodeKind.BudgetItem:
                EditBudgetItem_OnClick(sender, e);
                break;
            case ProjectTreeNodeKind.PurchaseOrder:
                EditPurchaseOrder_OnClick(sender, e);
                break;
            case ProjectTreeNodeKind.Invoice:
                EditOrganisationInvoice_OnClick(sender, e);
                break;
            // Unlisted kinds leave the event unhandled, so default double-click behaviour still
            // applies.
            default:
                return;
        }

        // Reached only after one of the edit branches ran.
        e.Handled = true;
    }

    /// <summary>
    /// Passing null as the category puts the dialog into create mode, seeded from whatever the user
    /// has selected. Nothing changes unless the dialog returns true and the new category has a
    /// project to own it.
    /// </summary>
    private void AddCategory_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new BudgetCategoryDialog(ViewModel.Projects, null, BuildCategoryDefaults())
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.Category.Project is null)
        {
            return;
        }

        dialog.Category.Project.BudgetCategories.Add(dialog.Category);
        ViewModel.MarkProjectDirty(dialog.Category.Project);
        // The prompt is skipped because the project being selected is the one just changed. Asking
        // here would query the user about the edit they just made.
        SelectProject(dialog.Category.Project, false);
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Creating a task needs at least one project to attach it to. The dialog also receives the
    /// current user, the priority definitions and the global parameters.
    /// </summary>
    private void AddTask_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.Projects.Any())
        {
            return;
        }

        var dialog = new ProjectTaskDialog(ViewModel.Projects, ViewModel.CurrentUserContact, ViewModel.GetTaskPriorityDefinitions(), null, BuildTaskDefaults(), ViewModel.Parameters)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.Task.Project is null)
        {
            return;
        }

        dialog.Task.Project.Tasks.Add(dialog.Task);
        // The Created audit entry is written after the task joins the project's list and before
        // the project is marked dirty, so the entry is part of the unsaved changes.
        ProjectAuditLog.RecordTaskEvent(dialog.Task.Project, dialog.Task, ProjectTaskAuditAction.Created);
        ViewModel.MarkProjectDirty(dialog.Task.Project);
        SelectProject(dialog.Task.Project, false);
        ViewModel.RefreshProjectTree();
        ViewModel.RefreshTaskTree();
        // The lookup runs after RefreshTaskTree, so it searches the refreshed nodes that can
        // include the new task. If no node is found, the task tree selection is left as it was.
        var taskNode = ViewModel.FindTaskNodeByTask(dialog.Task);
        if (taskNode is not null)
        {
            taskNode.IsSelected = true;
            ViewModel.SelectedTaskNode = taskNode;
        }
        PersistData();
    }

    /// <summary>
    /// The dialog edits the selected category in place, so the category's project after the dialog
    /// may differ from before. The original is captured first so a move can be detected and both
    /// projects marked dirty.
    /// </summary>
    private void EditCategory_OnClick(object sender, RoutedEventArgs e)
    {
        var category = ViewModel.SelectedCategory;
        if (category is null)
        {
            return;
        }
        var originalProject = category.Project;

        var dialog = new BudgetCategoryDialog(ViewModel.Projects, category)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || category.Project is null)
        {
            return;
        }

        // A move must take the category out of the old project's list and add it to the new one.
        // Otherwise it would stay listed under the old project while pointing at the new one.
        if (!ReferenceEquals(originalProject, category.Project))
        {
            originalProject?.BudgetCategories.Remove(category);
            category.Project.BudgetCategories.Add(category);
        }

        // When nothing moved, the same project is passed twice.
        ViewModel.MarkProjectDirty(originalProject);
        ViewModel.MarkProjectDirty(category.Project);
        SelectProject(category.Project, false);
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Deletion is refused without any message while anything still refers to the category. That
    /// means budget items in it, tasks pointing at it directly or through their budget item, or
    /// purchase orders filed under it. Only an unused category reaches the confirmation box.
    /// </summary>
    private void DeleteCategory_OnClick(object sender, RoutedEventArgs e)
    {
        var category = ViewModel.SelectedCategory;
        if (category?.Project is null)
        {
            return;
        }

        var project = category.Project;
        var hasChildren = project.BudgetItems.Any(item => ReferenceEquals(item.Category, category)) ||
                          project.Tasks.Any(task => ReferenceEquals(task.BudgetCategory, category) ||
                                                    ReferenceEquals(task.BudgetItem?.Category, category)) ||
                          category.PurchaseOrders.Count > 0;

        if (hasChildren || !ConfirmDelete($"Delete category '{category.Name}'?"))
        {
            return;
        }

        project.BudgetCategories.Remove(category);
        ViewModel.MarkProjectDirty(project);
        // The purchase order and invoice lists are rebuilt as well as the tree, to match the
        // changed project.
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Same flow as AddCategory, seeded by BuildBudgetItemDefaults, and it needs at least one
    /// project. Purchase order and invoice lists are also refreshed after the add.
    /// </summary>
    private void AddBudgetItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.Projects.Any())
        {
            return;
        }

        var dialog = new BudgetItemDialog(ViewModel.Projects, null, BuildBudgetItemDefaults())
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.BudgetItem.Project is null)
        {
            return;
        }

        dialog.BudgetItem.Project.BudgetItems.Add(dialog.BudgetItem);
        ViewModel.MarkProjectDirty(dialog.BudgetItem.Project);
        SelectProject(dialog.BudgetItem.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Same in-place edit and move handling as EditCategory_OnClick, applied to the project's
    /// BudgetItems list.
    /// </summary>
    private void EditBudgetItem_OnClick(object sender, RoutedEventArgs e)
    {
        var budgetItem = ViewModel.SelectedBudgetItem;
        if (budgetItem is null)
        {
            return;
        }
        var originalProject = budgetItem.Project;

        var dialog = new BudgetItemDialog(ViewModel.Projects, budgetItem)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || budgetItem.Project is null)
        {
            return;
        }

        if (!ReferenceEquals(originalProject, budgetItem.Project))
        {
            originalProject?.BudgetItems.Remove(budgetItem);
            budgetItem.Project.BudgetItems.Add(budgetItem);
        }

        ViewModel.MarkProjectDirty(originalProject);
        ViewModel.MarkProjectDirty(budgetItem.Project);
        SelectProject(budgetItem.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// A budget item counts as in use when a task points at it, a purchase order in
    /// project.PurchaseOrders points at it, or any invoice under those orders does. In that case
    /// nothing happens and no message is shown.
    /// </summary>
    private void DeleteBudgetItem_OnClick(object sender, RoutedEventArgs e)
    {
        var budgetItem = ViewModel.SelectedBudgetItem;
        if (budgetItem?.Project is null)
        {
            return;
        }

        var project = budgetItem.Project;
        var hasChildren = project.Tasks.Any(task => ReferenceEquals(task.BudgetItem, budgetItem)) ||
                          project.PurchaseOrders.Any(order => ReferenceEquals(order.BudgetItem, budgetItem) ||
                                                              order.Invoices.Any(invoice => ReferenceEquals(invoice.BudgetItem, budgetItem)));

        if (hasChildren || !ConfirmDelete("Delete selected budget item?"))
        {
            return;
        }

        project.BudgetItems.Remove(budgetItem);
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Falls back through the selection to find a category to copy. The order is the selected
    /// category, then the selected budget item's category, then the selected order's resolved
    /// category, then the selected invoice's order. For example, with only an invoice selected
    /// whose order resolves to category "Travel", the defaults copy Travel's project, name,
    /// description and active flag. With nothing found, only the selected project is preset.
    /// </summary>
    private BudgetCategoryDialogDefaults BuildCategoryDefaults()
    {
        var category = ViewModel.SelectedCategory
            ?? ViewModel.SelectedBudgetItem?.Category
            ?? ViewModel.SelectedPurchaseOrder?.ResolvedBudgetCategory
            ?? ViewModel.SelectedInvoice?.PurchaseOrder?.ResolvedBudgetCategory;

        return category is null
            ? new BudgetCategoryDialogDefaults(ViewModel.SelectedProject)
            : new BudgetCategoryDialogDefaults(category.Project, category.Name!, category.Description!, category.IsActive);
    }

    /// <summary>
    /// Unlike the category chain, an invoice's budget item is tried before a purchase order's. With
    /// nothing found, the defaults hold just the selected project and category.
    /// </summary>
    private BudgetItemDialogDefaults BuildBudgetItemDefaults()
    {
        var budgetItem = ViewModel.SelectedBudgetItem
            ?? ViewModel.SelectedInvoice?.BudgetItem
            ?? ViewModel.SelectedPurchaseOrder?.BudgetItem;

        return budgetItem is null
            ? new BudgetItemDialogDefaults(ViewModel.SelectedProject, ViewModel.SelectedCategory)
            : new BudgetItemDialogDefaults(budgetItem.Project, budgetItem.Category, budgetItem.Description!, budgetItem.Amount, budgetItem.Rate, budgetItem.Quantity, budgetItem.TransactionDate);
    }

    /// <summary>
    /// The budget item chain matches BuildBudgetItemDefaults, and the category chain matches
    /// BuildCategoryDefaults but starts from that budget item. A selected task becomes the parent
    /// and supplies both the project and the default assignee. The start date is today, and the
    /// priority is Should.
    /// </summary>
    private ProjectTaskDialogDefaults BuildTaskDefaults()
    {
        var budgetItem = ViewModel.SelectedBudgetItem
            ?? ViewModel.SelectedInvoice?.BudgetItem
            ?? ViewModel.SelectedPurchaseOrder?.BudgetItem;
        var category = ViewModel.SelectedCategory
            ?? budgetItem?.Category
            ?? ViewModel.SelectedPurchaseOrder?.ResolvedBudgetCategory
            ?? ViewModel.SelectedInvoice?.PurchaseOrder?.ResolvedBudgetCategory;

        return new ProjectTaskDialogDefaults(
            ViewModel.SelectedTask?.Project ?? ViewModel.SelectedProject,
            ParentTask: ViewModel.SelectedTask,
            TaskType: ProjectTaskType.Standard,
            BudgetCategory: category,
            BudgetItem: budgetItem,
            Moscow: MoscowPriority.Should,
            StartDate: DateOnly.FromDateTime(DateTime.Today),
            Duration: ViewModel.GetDefaultTaskLeadTime(),
            DurationUnit: ViewModel.GetDefaultTaskLeadTimeUnit(),
            AssignedTo: ViewModel.GetDefaultTaskAssignee(ViewModel.SelectedTask),
            AssignSubtasksToParentAssignee: ViewModel.Parameters.AssignSubtasksToParentAssignee);
    }

    /// <summary>
    /// A purchase order needs at least one project and one organisation. The default project
    /// follows the category, then the budget item, then the selection. For example, a selected
    /// budget item in category C of project P presets P, C and the item.
    /// </summary>
    private void AddPurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.Projects.Any() || !ViewModel.Organisations.Any())
        {
            return;
        }

        var budgetItem = ViewModel.SelectedBudgetItem;
        var category = ViewModel.SelectedCategory
            ?? budgetItem?.Category
            ?? ViewModel.SelectedPurchaseOrder?.ResolvedBudgetCategory
            ?? ViewModel.SelectedInvoice?.PurchaseOrder?.ResolvedBudgetCategory;
        var defaultProject = category?.Project ?? budgetItem?.Project ?? ViewModel.SelectedProject;
        var defaultOrganisation = ViewModel.SelectedOrganisation;

        var dialog = new PurchaseOrderDialog(ViewModel.Projects,
                                             ViewModel.Organisations,
                                             null,
                                             defaultProject,
                                             category,
                                             budgetItem,
                                             defaultOrganisation,
                                             confirmButtonText: "Save")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.PurchaseOrder.Project is null)
        {
            return;
        }

        // Files the order under its resolved category if it has one, otherwise under the project.
        // See AddPurchaseOrderToOwner.
        AddPurchaseOrderToOwner(dialog.PurchaseOrder);
        ViewModel.MarkProjectDirty(dialog.PurchaseOrder.Project);
        SelectProject(dialog.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// The dialog is offered every order behind the purchase order rows, with the selected one
    /// preset. The invoice is then added to whichever order it ends up pointing at.
    /// </summary>
    private void AddOrganisationInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        var purchaseOrder = ViewModel.SelectedPurchaseOrder;
        if (purchaseOrder is null)
        {
            return;
        }

        var dialog = new OrganisationInvoiceDialog(ViewModel.PurchaseOrders.Select(row => row.Source),
                                                   ViewModel.FinancialPeriods,
                                                   null,
                                                   purchaseOrder,
                                                   confirmButtonText: "Save")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.Invoice.PurchaseOrder is null)
        {
            return;
        }

        dialog.Invoice.PurchaseOrder.Invoices.Add(dialog.Invoice);
        ViewModel.MarkProjectDirty(dialog.Invoice.PurchaseOrder.Project);
        SelectProject(dialog.Invoice.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// The dialog edits the order in place. The project and resolved category are captured
    /// beforehand because the order is filed in one of those two owner lists.
    /// </summary>
    private void EditPurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        var purchaseOrder = ViewModel.SelectedPurchaseOrder;
        if (purchaseOrder is null)
        {
            return;
        }

        var originalProject = purchaseOrder.Project;
        var originalCategory = purchaseOrder.ResolvedBudgetCategory;

        var dialog = new PurchaseOrderDialog(ViewModel.Projects,
                                             ViewModel.Organisations,
                                             purchaseOrder,
                                             purchaseOrder.Project,
                                             purchaseOrder.ResolvedBudgetCategory,
                                             purchaseOrder.BudgetItem,
                                             purchaseOrder.Organisation,
                                             confirmButtonText: "Save")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || purchaseOrder.Project is null)
        {
            return;
        }

        if (!ReferenceEquals(originalProject, purchaseOrder.Project) ||
            !ReferenceEquals(originalCategory, purchaseOrder.ResolvedBudgetCategory))
        {
            // Removal must use the captured values, since the order now reports its new project
            // and category. Adding afterwards files it under the new owner.
            RemovePurchaseOrderFromOwner(originalProject, originalCategory, purchaseOrder);
            AddPurchaseOrderToOwner(purchaseOrder);
        }

        ViewModel.MarkProjectDirty(originalProject);
        ViewModel.MarkProjectDirty(purchaseOrder.Project);
        SelectProject(purchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// The copy is built from the selected order plus every current order number. It is shown for
    /// editing and added only if confirmed, so a cancel leaves the project's collections untouched.
    /// </summary>
    private void CopyPurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        var purchaseOrder = ViewModel.SelectedPurchaseOrder;
        if (purchaseOrder is null)
        {
            return;
        }

        var copy = DocumentCopyService.CopyPurchaseOrder(
            purchaseOrder,
            ViewModel.PurchaseOrders.Select(row => row.Number));

        var dialog = new PurchaseOrderDialog(ViewModel.Projects,
                                             ViewModel.Organisations,
                                             copy,
                                             copy.Project,
                                             copy.ResolvedBudgetCategory,
                                             copy.BudgetItem,
                                             copy.Organisation,
                                             title: "Copy Purchase Order",
                                             confirmButtonText: "Copy")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.PurchaseOrder.Project is null)
        {
            return;
        }

        AddPurchaseOrderToOwner(dialog.PurchaseOrder);
        ViewModel.MarkProjectDirty(dialog.PurchaseOrder.Project);
        SelectProject(dialog.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        // This runs after the tree refresh so the node for the new order exists to be found and
        // selected.
        SelectProjectNode(dialog.PurchaseOrder);
        PersistData();
    }

    /// <summary>
    /// The amendment is edited as a separate object. Only on confirmation does
    /// ApplyPurchaseOrderAmendment copy it onto the selected order, after which that order is
    /// re-filed if its project or category changed.
    /// </summary>
    private void AmendPurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        var purchaseOrder = ViewModel.SelectedPurchaseOrder;
        if (purchaseOrder is null)
        {
            return;
        }

        var originalProject = purchaseOrder.Project;
        var originalCategory = purchaseOrder.ResolvedBudgetCategory;
        var amendment = DocumentCopyService.AmendPurchaseOrder(
            purchaseOrder,
            ViewModel.PurchaseOrders.Select(row => row.Number));

        var dialog = new PurchaseOrderDialog(ViewModel.Projects,
                                             ViewModel.Organisations,
                                             amendment,
                                             amendment.Project,
                                             amendment.ResolvedBudgetCategory,
                                             amendment.BudgetItem,
                                             amendment.Organisation,
                                             title: "Amend Purchase Order",
                                             confirmButtonText: "Amend")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.PurchaseOrder.Project is null)
        {
            return;
        }

        // The original project and category were captured before the amendment was applied. That
        // lets the move check compare against where the order was actually filed.
        DocumentCopyService.ApplyPurchaseOrderAmendment(purchaseOrder, dialog.PurchaseOrder);
        if (!ReferenceEquals(originalProject, purchaseOrder.Project) ||
            !ReferenceEquals(originalCategory, purchaseOrder.ResolvedBudgetCategory))
        {
            RemovePurchaseOrderFromOwner(originalProject, originalCategory, purchaseOrder);
            AddPurchaseOrderToOwner(purchaseOrder);
        }

        ViewModel.MarkProjectDirty(originalProject);
        ViewModel.MarkProjectDirty(purchaseOrder.Project);
        SelectProject(purchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        SelectProjectNode(purchaseOrder);
        PersistData();
    }

    /// <summary>
    /// An order that still has invoices is silently kept. Otherwise it is removed from the owner
    /// list matching its current project and category.
    /// </summary>
    private void DeletePurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        var purchaseOrder = ViewModel.SelectedPurchaseOrder;
        if (purchaseOrder is null || purchaseOrder.Invoices.Count > 0 || !ConfirmDelete($"Delete purchase order '{purchaseOrder.PoNumber}'?"))
        {
            return;
        }

        RemovePurchaseOrderFromOwner(purchaseOrder.Project, purchaseOrder.ResolvedBudgetCategory, purchaseOrder);
        ViewModel.MarkProjectDirty(purchaseOrder.Project);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Same in-place edit pattern as the category handler. Here the owner is the invoice's purchase
    /// order, and the project dirtied is that order's project.
    /// </summary>
    private void EditOrganisationInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        var invoice = ViewModel.SelectedInvoice;
        if (invoice is null)
        {
            return;
        }

        var originalPurchaseOrder = invoice.PurchaseOrder;

        var dialog = new OrganisationInvoiceDialog(ViewModel.PurchaseOrders.Select(row => row.Source),
                                                   ViewModel.FinancialPeriods,
                                                   invoice,
                                                   invoice.PurchaseOrder,
                                                   confirmButtonText: "Save")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || invoice.PurchaseOrder is null)
        {
            return;
        }

        if (!ReferenceEquals(originalPurchaseOrder, invoice.PurchaseOrder))
        {
            originalPurchaseOrder?.Invoices.Remove(invoice);
            invoice.PurchaseOrder.Invoices.Add(invoice);
        }

        // The original order may be null, so the null-conditional passes a null project in that
        // case.
        ViewModel.MarkProjectDirty(originalPurchaseOrder?.Project);
        ViewModel.MarkProjectDirty(invoice.PurchaseOrder.Project);
        SelectProject(invoice.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Same copy flow as for purchase orders, using the existing invoice numbers. The confirmed
    /// copy joins the Invoices list of the order it points at.
    /// </summary>
    private void CopyOrganisationInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        var invoice = ViewModel.SelectedInvoice;
        if (invoice is null)
        {
            return;
        }

        var copy = DocumentCopyService.CopyOrganisationInvoice(
            invoice,
            ViewModel.OrganisationInvoices.Select(row => row.InvoiceNumber));

        var dialog = new OrganisationInvoiceDialog(
            ViewModel.PurchaseOrders.Select(row => row.Source),
            ViewModel.FinancialPeriods,
            copy,
            copy.PurchaseOrder,
            title: "Copy Organisation Invoice",
            confirmButtonText: "Copy")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.Invoice.PurchaseOrder is null)
        {
            return;
        }

        dialog.Invoice.PurchaseOrder.Invoices.Add(dialog.Invoice);
        ViewModel.MarkProjectDirty(dialog.Invoice.PurchaseOrder.Project);
        SelectProject(dialog.Invoice.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        SelectProjectNode(dialog.Invoice);
        PersistData();
    }

    /// <summary>
    /// The amendment dialog works on a separate invoice. On confirmation that invoice is added to
    /// its order's Invoices list as a new entry, and the selected invoice is left where it was.
    /// </summary>
    private void AmendOrganisationInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        var invoice = ViewModel.SelectedInvoice;
        if (invoice is null)
        {
            return;
        }

        var amendment = DocumentCopyService.AmendOrganisationInvoice(
            invoice,
            ViewModel.OrganisationInvoices.Select(row => row.InvoiceNumber));

        var dialog = new OrganisationInvoiceDialog(
            ViewModel.PurchaseOrders.Select(row => row.Source),
            ViewModel.FinancialPeriods,
            amendment,
            amendment.PurchaseOrder,
            title: "Amend Organisation Invoice",
            confirmButtonText: "Amend")
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || dialog.Invoice.PurchaseOrder is null)
        {
            return;
        }

        dialog.Invoice.PurchaseOrder.Invoices.Add(dialog.Invoice);
        ViewModel.MarkProjectDirty(dialog.Invoice.PurchaseOrder.Project);
        SelectProject(dialog.Invoice.PurchaseOrder.Project, false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        SelectProjectNode(dialog.Invoice);
        PersistData();
    }

    /// <summary>
    /// Invoices have no dependants checked here, so the only guards are an owning order and the
    /// user's confirmation.
    /// </summary>
    private void DeleteOrganisationInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        var invoice = ViewModel.SelectedInvoice;
        if (invoice?.PurchaseOrder is null || !ConfirmDelete($"Delete organisation invoice '{invoice.InvoiceNumber}'?"))
        {
            return;
        }

        invoice.PurchaseOrder.Invoices.Remove(invoice);
        ViewModel.MarkProjectDirty(invoice.PurchaseOrder.Project);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Filing rule: an order with a resolved category lives in that category's PurchaseOrders list,
    /// otherwise in the project's ProjectPurchaseOrders. An order with no project is not filed
    /// anywhere.
    /// </summary>
    private static void AddPurchaseOrderToOwner(PurchaseOrder purchaseOrder)
    {
        if (purchaseOrder.Project is null)
        {
            return;
        }

        if (purchaseOrder.ResolvedBudgetCategory is { } category)
        {
            category.PurchaseOrders.Add(purchaseOrder);
            return;
        }

        purchaseOrder.Project.ProjectPurchaseOrders.Add(purchaseOrder);
    }

    /// <summary>
    /// Mirrors AddPurchaseOrderToOwner, but takes the project and category as arguments so callers
    /// can pass the values from before an edit. With a category given, only that category's list is
    /// touched.
    /// </summary>
    private static void RemovePurchaseOrderFromOwner(Project? project, BudgetCategory? category, PurchaseOrder purchaseOrder)
    {
        if (category is not null)
        {
            category.PurchaseOrders.Remove(purchaseOrder);
            return;
        }

        project?.ProjectPurchaseOrders.Remove(purchaseOrder);
    }

    /// <summary>
    /// Finds the tree node built for a model object and selects it both in the tree and in the view
    /// model. If there is no node, nothing happens.
    /// </summary>
    private void SelectProjectNode(object source)
    {
        var node = ViewModel.FindNodeBySource(source);
        if (node is null)
        {
            return;
        }

        node.IsSelected = true;
        ViewModel.SelectedProjectNode = node;
    }

    /// <summary>
    /// Null when the control is not hosted in a window. The folder dialogs check for this before
    /// choosing a ShowDialog overload.
    /// </summary>
    private Window? GetOwnerWindow() => Window.GetWindow(this);

    /// <summary>
    /// A blank or whitespace SavePath falls back to Parameters.GetDefaultSavePath.
    /// </summary>
    private string GetDefaultProjectRoot()
    {
        return string.IsNullOrWhiteSpace(ViewModel.Parameters.SavePath)
            ? Parameters.GetDefaultSavePath()
            : ViewModel.Parameters.SavePath;
    }

    /// <summary>
    /// Only an explicit Yes confirms. No, or closing the box, returns false.
    /// </summary>
    private bool ConfirmDelete(string text)
    {
        return MessageBox.Show(GetOwnerWindow(),
                               text,
                               "Confirm Delete",
                               MessageBoxButton.YesNo,
                               MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns whether the caller may carry on. A null or clean project passes at once. With
    /// prompting turned off, the project is saved silently and the save result is returned.
    /// Otherwise Cancel returns false, No clears the dirty flag without saving so the project is
    /// not asked about again, and Yes returns the save result.
    /// </summary>
    private bool PromptToSaveProjectChanges(Project? project, string action)
    {
        if (project is null || !ViewModel.IsProjectDirty(project))
        {
            return true;
        }

        if (!ViewModel.Parameters.PromptBeforeSavingProjects)
        {
            return SaveProject(project, false, false);
        }

        var result = MessageBox.Show(GetOwnerWindow(),
                                     $"Save changes to project '{project.Name}' {action}?",
                                     "Unsaved Project Changes",
                                     MessageBoxButton.YesNoCancel,
                                     MessageBoxImage.Warning);

        if (result == MessageBoxResult.Cancel)
        {
            return false;
        }

        if (result == MessageBoxResult.No)
        {
            ViewModel.ClearProjectDirty(project);
            return true;
        }

        return SaveProject(project, false, false);
    }

    /// <summary>
    /// The save runs through SavingProjectDialog.Run, with save-as targeting the given folder. The
    /// success box appears only when the caller asks for it and prompting is enabled, so silent
    /// saves stay silent. Any exception is logged and shown, and false is returned so callers abort
    /// what they were doing.
    /// </summary>
    private bool SaveProject(Project project, bool showSuccessMessage, bool saveAs, string? saveAsFolder = null)
    {
        try
        {
            SavingProjectDialog.Run(GetOwnerWindow(), () =>
            {
                if (saveAs)
                {
                    ViewModel.SaveProjectAs(saveAsFolder, project);
                    return;
                }

                ViewModel.SaveProject(project);
            });

            if (showSuccessMessage && ViewModel.Parameters.PromptBeforeSavingProjects)
            {
                MessageBox.Show(GetOwnerWindow(),
                                $"Project '{project.Name}' saved successfully.",
                                saveAs ? "Save Project As" : "Save Project",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }

            return true;
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, saveAs ? "Failed to save project as" : "Failed to save project");
            MessageBox.Show(GetOwnerWindow(),
                            exception.Message,
                            saveAs ? "Failed to save project as" : "Failed to save project",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Null is ignored. With promptToSaveCurrent, a refused or failed save of the currently
    /// selected project leaves the selection unchanged. Otherwise the project becomes selected and
    /// the tree is rebuilt.
    /// </summary>
    private void SelectProject(Project? project, bool promptToSaveCurrent = true)
    {
        if (project is null)
        {
            return;
        }

        if (promptToSaveCurrent && !PromptToSaveProjectChanges(ViewModel.SelectedProject, "before changing projects"))
        {
            return;
        }

        ApplyProjectSelection(project);
        ViewModel.RefreshProjectTree();
    }

    private void ApplyProjectSelection(Project? project)
    {
        ViewModel.SelectedProject = project;
    }

    /// <summary>
    /// Restores <see cref="ProjectTreeView"/> selection without prompting, re-entering the selection-changed handler, or refreshing the tree.
    /// </summary>
    private void RestoreTreeSelection(ProjectTreeNode? previousNode, ProjectTreeNode newNode)
    {
        // Each IsSelected change below can raise SelectedItemChanged. With the flag set, that
        // handler returns straight away, and the finally block clears the flag even if a change
        // throws.
        _suppressProjectTreeSelectionChange = true;
        try
        {
            // The new node is deselected first. If there was no previous node, the tree ends with
            // nothing selected.
            newNode.IsSelected = false;
            previousNode?.IsSelected = true;
        }
        finally
        {
            _suppressProjectTreeSelectionChange = false;
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="source"/> is this <see cref="TreeViewItem"/> or a visual descendant before reaching a nested <see cref="TreeViewItem"/>.
    /// </summary>
    private static bool IsWithinTreeViewItemHeader(TreeViewItem item, DependencyObject? source)
    {
        // Walks up the visual parents from the element that was clicked. For example, a click on
        // text inside a grandchild's header meets the grandchild's TreeViewItem before the outer
        // item, so the outer item gets false.
        for (var visual = source; visual is not null; visual = System.Windows.Media.VisualTreeHelper.GetParent(visual))
        {
            if (ReferenceEquals(visual, item))
            {
                return true;
            }

            // Reaching another TreeViewItem first means the click belongs to a nested item's
            // header, not this one.
            if (visual is TreeViewItem)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Saves the data held outside project files, and reports any failure by logging it and showing
    /// a box instead of throwing. Callers therefore carry on after a failure, with the in-memory
    /// change kept.
    /// </summary>
    private void PersistData()
    {
        try
        {
            ViewModel.SaveNonProjectData();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save data");
            MessageBox.Show(GetOwnerWindow(),
                            exception.Message,
                            "Failed to save data",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }

    private void AddProject_OnClick(object sender, RoutedEventArgs e)
    {
        AddProject();
    }

    /// <summary>
    /// The project folder is initialised before the project joins the list. If that throws, the
    /// error is shown and the project is dropped. A new project is left marked dirty rather than
    /// saved, so a later prompt or explicit save writes its files.
    /// </summary>
    public void AddProject()
    {
        var defaultOrg = ViewModel.DefaultProjectTeamOrganisation;
        var dialog = new ProjectDialog(programmes: ViewModel.Programmes,
                                       organisations: ViewModel.Organisations,
                                       roleTitles: ViewModel.GetProjectTeamRoleTitleNames(),
                                       defaultOrganisation: defaultOrg,
                                       defaultFolder: GetDefaultProjectRoot())
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ViewModel.InitializeProjectFolder(dialog.Project, dialog.ProjectFolder);
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to initialize project folder");
            MessageBox.Show(GetOwnerWindow(),
                            exception.Message,
                            "Failed to initialize project folder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
            return;
        }

        ViewModel.Projects.Add(dialog.Project);
        ViewModel.MarkProjectDirty(dialog.Project);
        SelectProject(dialog.Project, false);
        PersistData();
    }

    /// <summary>
    /// The current project is offered a save before the folder picker opens. Cancelling the prompt,
    /// or failing to save, stops the open.
    /// </summary>
    private void OpenProjectFolder_OnClick(object sender, RoutedEventArgs e)
    {
        if (!PromptToSaveProjectChanges(ViewModel.SelectedProject, "before opening another project"))
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Select project folder",
            InitialDirectory = GetDefaultProjectRoot()
        };

        var owner = GetOwnerWindow();
        // The owner overload is used only when a hosting window exists.
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result != true)
        {
            return;
        }

        try
        {
            // Exceptions from opening the folder or selecting the project land in the catch below.
            // PersistData handles its own failures.
            var project = ViewModel.OpenProjectFolder(dialog.FolderName);
            PersistData();
            SelectProject(project, false);
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to open project folder");
            MessageBox.Show(GetOwnerWindow(),
                            exception.Message,
                            "Failed to open project folder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }

    private void SaveProject_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project is null)
        {
            return;
        }

        // An explicit save shows the success message, if messages are enabled.
        SaveProject(project, true, false);
    }

    private void SaveProjectAs_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project is null)
        {
            return;
        }

        // The picker starts at the default project root. Cancelling leaves the project unsaved and
        // untouched.
        var dialog = new OpenFolderDialog
        {
            Title = $"Select save-as folder for '{project.Name}'",
            InitialDirectory = GetDefaultProjectRoot()
        };

        var owner = GetOwnerWindow();
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result != true)
        {
            return;
        }

        SaveProject(project, true, true, dialog.FolderName);
    }

    private void EditProject_OnClick(object sender, RoutedEventArgs e)
    {
        EditProject();
    }

    /// <summary>
    /// Snapshots taken before and after the dialog are compared by record value equality, so the
    /// audit entry is written only when a tracked parameter actually changed. After a confirmed
    /// edit the project is saved at once, and PersistData is skipped if that save fails.
    /// </summary>
    public void EditProject()
    {
        var project = ViewModel.SelectedProject;
        if (project is null)
        {
            return;
        }

        var beforeSnapshot = ProjectParametersSnapshot.Create(project);
        var dialog = new ProjectDialog(project, ViewModel.Programmes, ViewModel.Organisations, ViewModel.GetProjectTeamRoleTitleNames(), ViewModel.DefaultProjectTeamOrganisation)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() == true)
        {
            if (ProjectParametersSnapshot.Create(project) != beforeSnapshot)
            {
                ProjectAuditLog.RecordProjectParametersChanged(project);
            }

            ViewModel.MarkProjectDirty(project);
            ViewModel.RefreshPurchaseOrders();
            ViewModel.RefreshInvoices();
            // Passes the project along and asks for the project selection options to be rebuilt
            // too.
            ViewModel.RefreshProjectTree(refreshProjectSelectionOptions: true, project);
            if (!SaveProject(project, false, false))
            {
                return;
            }

            PersistData();
        }
    }

    private void DeleteProject_OnClick(object sender, RoutedEventArgs e)
    {
        DeleteProject();
    }

    /// <summary>
    /// Only a project with no categories, budget items, project-level purchase orders or tasks can
    /// be deleted. Otherwise nothing happens and no message is shown. The dirty flag is cleared
    /// before removal so the deleted project is not offered for saving later.
    /// </summary>
    public void DeleteProject()
    {
        var project = ViewModel.SelectedProject;
        if (project is null || project.BudgetCategories.Count > 0 || project.BudgetItems.Count > 0 || project.ProjectPurchaseOrders.Count > 0 || project.Tasks.Count > 0)
        {
            return;
        }

        if (!ConfirmDelete($"Delete project '{project.Name}'?"))
        {
            return;
        }

        ViewModel.ClearProjectDirty(project);
        ViewModel.Projects.Remove(project);
        // The first remaining project is selected without a prompt. When the list is empty,
        // SelectProject receives null and returns without changing the selection.
        SelectProject(ViewModel.Projects.FirstOrDefault(), false);
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Holds only the fields whose change counts as a parameter change. Team membership is reduced
    /// to one string so that the record's generated equality compares it by value.
    /// </summary>
    private sealed record ProjectParametersSnapshot(
        string Name,
        string? Description,
        bool Active,
        Guid? ProgrammeId,
        DateOnly? StartDate,
        decimal Duration,
        DurationUnit DurationUnit,
        string TeamSignature)
    {
        public static ProjectParametersSnapshot Create(Project project)
        {
            return new ProjectParametersSnapshot(
                project.Name,
                project.Description,
                project.Active,
                project.Programme?.Id,
                project.StartDate,
                project.Duration,
                project.DurationUnit,
                string.Join("|", project.TeamMembers.OrderBy(member => member.Id).Select(member => $"{member.Id}:{member.RoleTitle}:{member.Contact?.Id}")));
        }
    }

    private void ExpandAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpandAllProjectNodes();
    }

    /// <summary>
    /// Opens the audit log of the selected project. Nothing happens when no project is selected.
    /// </summary>
    private void ViewTaskAuditLog_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project is null)
        {
            return;
        }

        var dialog = new ProjectAuditLogDialog(project)
        {
            Owner = GetOwnerWindow()
        };

        dialog.ShowDialog();
    }

    private void CollapseAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CollapseAllProjectNodes();
    }

    /// <summary>
    /// Each header's Tag must name a ProjectTreeSortColumn. Missing or unparsable tags are ignored.
    /// </summary>
    private void ProjectSortHeader_OnClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string tag ||
            !Enum.TryParse(tag, out ProjectTreeSortColumn column))
        {
            return;
        }

        ViewModel.SortProjectTreeBy(column);
        UpdateProjectSortHeaderIndicators();
    }

    /// <summary>
    /// Reads the column and direction back from the view model after sorting, so the indicators
    /// show the state the view model actually applied.
    /// </summary>
    private void UpdateProjectSortHeaderIndicators()
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        SortHeaderIndicator.Update(
            this,
            viewModel.ProjectTreeSortColumn,
            viewModel.IsProjectTreeSortAscending,
            ProjectTreeSortColumn.Name);
    }

    /// <summary>
    /// Each filter box's Tag names the column it filters. The full text is sent to the view model
    /// on every change, including when it becomes empty.
    /// </summary>
    private void ProjectColumnFilter_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm ||
            sender is not TextBox selected ||
            selected.Tag is not string tag ||
            !Enum.TryParse(tag, out ProjectTreeSortColumn column))
        {
            return;
        }

        vm.SetProjectTreeColumnFilter(column, selected.Text);
    }
}
