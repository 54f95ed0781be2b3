/*
 * Builds a modal window for adding or editing a budget item within a project and category. Its
 * view model is a separate type from the ViewModels.Dialogs namespace rather than a nested class.
 * This window only lays out controls bound to that view model's properties by name and exposes the
 * BudgetItem it ends up holding.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels.Dialogs;

namespace ProjectManager.Dialogs;

public sealed class BudgetItemDialog : Window
{
    private readonly BudgetItemDialogViewModel _viewModel;

    public BudgetItemDialog(IEnumerable<Project> projects, BudgetItem? item = null, BudgetItemDialogDefaults? defaults = null)
    {
        Title = item is null ? "Add Budget Item" : "Edit Budget Item";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 720, height: 460);

        _viewModel = new BudgetItemDialogViewModel(projects, item, defaults);
        DataContext = _viewModel;

        var projectsBox = DialogLayout.BoundComboBox("Projects", nameof(BudgetItemDialogViewModel.SelectedProject), nameof(Project.Name));
        var categoriesBox = DialogLayout.BoundComboBox("Categories", nameof(BudgetItemDialogViewModel.SelectedCategory), nameof(BudgetCategory.Name));
        var descriptionBox = DialogLayout.BoundTextBox(nameof(BudgetItemDialogViewModel.Description));
        // Rate, quantity and amount are bound to text properties rather than numeric ones, so
        // whatever the user types reaches the view model as a string.
        var rateBox = DialogLayout.BoundTextBox(nameof(BudgetItemDialogViewModel.RateText));
        var quantityBox = DialogLayout.BoundTextBox(nameof(BudgetItemDialogViewModel.QuantityText));
        var amountBox = DialogLayout.BoundTextBox(nameof(BudgetItemDialogViewModel.AmountText));
        var transactionDateBox = DialogLayout.BoundDatePicker(nameof(BudgetItemDialogViewModel.TransactionDate));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Project", projectsBox);
        DialogLayout.AddRow(grid, "Category", categoriesBox);
        DialogLayout.AddRow(grid, "Description", descriptionBox);
        DialogLayout.AddRow(grid, "Rate", rateBox);
        DialogLayout.AddRow(grid, "Qty", quantityBox);
        DialogLayout.AddRow(grid, "Amount", amountBox);
        DialogLayout.AddRow(grid, "Transaction Date", transactionDateBox);

        var save = DialogLayout.SaveButton(this, _viewModel, "Save");
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    /// <summary>
    /// Read after the dialog closes to get the item that the view model edited or created.
    /// </summary>
    public BudgetItem BudgetItem => _viewModel.BudgetItem;
}
