/*
 * Edits a purchase order through a private view model whose three linked lists cascade: the
 * selected project decides which budget categories are offered, and the selected category decides
 * which budget items. Values live in the view model's fields until Save runs TryAccept, which
 * writes them all to PurchaseOrder only when every check passes. Changing project rebuilds the
 * categories, keeping the current one if the new project has it, and each category rebuild also
 * rebuilds the items, reselecting the budget item passed in whenever it is listed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

/// <summary>
/// Dialog that adds a purchase order or edits the one passed in, which is changed in place only
/// when saved. The result is read from PurchaseOrder.
/// </summary>
public sealed class PurchaseOrderDialog : Window
{
    private readonly PurchaseOrderDialogViewModel _viewModel;

    public PurchaseOrderDialog(
        IEnumerable<Project> projects,
        IEnumerable<Organisation> organisations,
        PurchaseOrder? purchaseOrder,
        Project? project,
        BudgetCategory? category,
        BudgetItem? budgetItem,
        Organisation? organisation,
        string? title = null,
        string confirmButtonText = "Save")
    {
        // With no explicit title, a null order means adding.
        Title = title ?? (purchaseOrder is null ? "Add Purchase Order" : "Edit Purchase Order");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 720, height: 460);

        // The project, category, item and organisation arguments only preselect; none is read from
        // purchaseOrder, so the caller chooses what an edit starts with.
        _viewModel = new PurchaseOrderDialogViewModel(projects, organisations, purchaseOrder, project, category, budgetItem, organisation);
        DataContext = _viewModel;

        var grid = DialogLayout.CreateGrid();
        // Projects and organisations are bound directly and shown by Name; categories and items go
        // through option records so a "no selection" entry can be listed.
        DialogLayout.AddRow(grid, "Project", DialogLayout.BoundComboBox(nameof(PurchaseOrderDialogViewModel.Projects), nameof(PurchaseOrderDialogViewModel.SelectedProject), nameof(Project.Name)));
        DialogLayout.AddRow(grid, "Budget Category", DialogLayout.BoundComboBox(nameof(PurchaseOrderDialogViewModel.CategoryOptions), nameof(PurchaseOrderDialogViewModel.SelectedCategoryOption), nameof(BudgetCategoryOption.Name)));
        DialogLayout.AddRow(grid, "Budget Item", DialogLayout.BoundComboBox(nameof(PurchaseOrderDialogViewModel.ItemOptions), nameof(PurchaseOrderDialogViewModel.SelectedItemOption), nameof(BudgetItemOption.Name)));
        DialogLayout.AddRow(grid, "Organisation", DialogLayout.BoundComboBox(nameof(PurchaseOrderDialogViewModel.Organisations), nameof(PurchaseOrderDialogViewModel.SelectedOrganisation), nameof(Organisation.Name)));
        DialogLayout.AddRow(grid, "PO Number", DialogLayout.BoundTextBox(nameof(PurchaseOrderDialogViewModel.PoNumber)));
        DialogLayout.AddRow(grid, "Amount", DialogLayout.BoundTextBox(nameof(PurchaseOrderDialogViewModel.AmountText)));
        DialogLayout.AddRow(grid, "Date", DialogLayout.BoundDatePicker(nameof(PurchaseOrderDialogViewModel.Date)));

        var save = DialogLayout.SaveButton(this, _viewModel, confirmButtonText);
        // IsCancel closes the dialog without calling Accept, leaving the order unchanged.
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    public PurchaseOrder PurchaseOrder => _viewModel.PurchaseOrder;

    /// <summary>
    /// A null BudgetCategory marks the "(No budget category)" entry.
    /// </summary>
    private sealed record BudgetCategoryOption(string Name, BudgetCategory? BudgetCategory);

    private sealed record BudgetItemOption(string Name, BudgetItem? BudgetItem);

    private sealed class PurchaseOrderDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Kept for the dialog's life and read on every item rebuild, so an item dropped by
        /// changing category returns when its category is chosen again.
        /// </summary>
        private readonly BudgetItem? _initialItem;
        private Project? _selectedProject;
        private BudgetCategoryOption? _selectedCategoryOption;
        private BudgetItemOption? _selectedItemOption;
        private Organisation? _selectedOrganisation;
        private string _poNumber;
        private string _amountText;
        private DateTime? _date;

        public PurchaseOrderDialogViewModel(
            IEnumerable<Project> projects,
            IEnumerable<Organisation> organisations,
            PurchaseOrder? purchaseOrder,
            Project? project,
            BudgetCategory? category,
            BudgetItem? budgetItem,
            Organisation? organisation)
        {
            PurchaseOrder = purchaseOrder ?? new PurchaseOrder();
            _initialItem = budgetItem;
            Projects = new ObservableCollection<Project>(projects);
            Organisations = new ObservableCollection<Organisation>(organisations);
            // Selections are set through the fields, so no setter refresh runs; they must be set
            // before RefreshCategories, which reads SelectedProject.
            _selectedProject = project;
            _selectedOrganisation = organisation;
            _poNumber = purchaseOrder?.PoNumber ?? string.Empty;
            // At most two decimals, no group separators, in the current culture, e.g. 980 as "980"
            // and 12.3456 as "12.35"; Save parses this text back.
            _amountText = purchaseOrder?.Amount.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
            // A new order is dated today.
            _date = purchaseOrder?.Date ?? DateTime.Today;
            // The category passed in is kept only if the preselected project lists it; otherwise
            // "(No budget category)" is chosen.
            RefreshCategories(category);
        }

        public PurchaseOrder PurchaseOrder { get; }

        public ObservableCollection<Project> Projects { get; }

        public ObservableCollection<Organisation> Organisations { get; }

        public ObservableCollection<BudgetCategoryOption> CategoryOptions { get; } = [];

        public ObservableCollection<BudgetItemOption> ItemOptions { get; } = [];

        public Project? SelectedProject
        {
            get => _selectedProject;
            set
            {
                if (SetProperty(ref _selectedProject, value))
                {
                    // The current category is passed so it survives a project change only when the
                    // new project holds the same category object; else it falls back to the
                    // sentinel, which clears the items too.
                    RefreshCategories(SelectedCategoryOption?.BudgetCategory);
                }
            }
        }

        public BudgetCategoryOption? SelectedCategoryOption
        {
            get => _selectedCategoryOption;
            set
            {
                if (SetProperty(ref _selectedCategoryOption, value))
                {
                    // Only a changed category rebuilds the items.
                    RefreshItems();
                }
            }
        }

        public BudgetItemOption? SelectedItemOption
        {
            get => _selectedItemOption;
            set => SetProperty(ref _selectedItemOption, value);
        }

        public Organisation? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set => SetProperty(ref _selectedOrganisation, value);
        }

        public string PoNumber
        {
            get => _poNumber;
            set => SetProperty(ref _poNumber, value);
        }

        public string AmountText
        {
            get => _amountText;
            set => SetProperty(ref _amountText, value);
        }

        public DateTime? Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }

        /// <summary>
        /// Project and organisation are required; category and item are optional. The first failing
        /// check is reported and nothing is written until all pass.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (SelectedProject is null)
            {
                validationMessage = "Select a project.";
                return false;
            }

            if (SelectedOrganisation is null)
            {
                validationMessage = "Select an organisation.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(PoNumber))
            {
                validationMessage = "PO number is required.";
                return false;
            }

            // NumberStyles.Number accepts a sign, the culture's separators and surrounding spaces,
            // but no currency symbol, so "1,250.50" parses in an English culture and "£10" fails.
            if (!decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount))
            {
                validationMessage = "Enter a valid amount.";
                return false;
            }

            if (Date is null)
            {
                validationMessage = "Select a date.";
                return false;
            }

            PurchaseOrder.Project = SelectedProject;
            // A sentinel entry gives null, clearing any category or item the order had.
            PurchaseOrder.BudgetCategory = SelectedCategoryOption?.BudgetCategory;
            PurchaseOrder.BudgetItem = SelectedItemOption?.BudgetItem;
            PurchaseOrder.Organisation = SelectedOrganisation;
            PurchaseOrder.PoNumber = PoNumber.Trim();
            PurchaseOrder.Amount = amount;
            PurchaseOrder.Date = Date.Value;
            validationMessage = null;
            return true;
        }

        /// <summary>
        /// The project's categories after "(No budget category)". The given category stays
        /// selected only if it belongs to the selected project.
        /// </summary>
        private void RefreshCategories(BudgetCategory? selected)
        {
            // The sentinel goes in first, so CategoryOptions[0] always exists for the fallback
            // below.
            CategoryOptions.Clear();
            CategoryOptions.Add(new BudgetCategoryOption("(No budget category)", null));
            // No selected project offers only the sentinel.
            foreach (var category in (SelectedProject?.BudgetCategories ?? [])
                         .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                CategoryOptions.Add(new BudgetCategoryOption(category.Name, category));
            }

            // Set through the field and refreshed here, because an equal option would raise nothing
            // through the setter.
            _selectedCategoryOption = CategoryOptions.FirstOrDefault(option => ReferenceEquals(option.BudgetCategory, selected)) ?? CategoryOptions[0];
            OnPropertyChanged(nameof(SelectedCategoryOption));
            // Called here because the field assignment skipped the setter's own item refresh.
            RefreshItems();
        }

        /// <summary>
        /// Only items of the selected category are offered. The item passed in stays selected while
        /// it is in the list.
        /// </summary>
        private void RefreshItems()
        {
            ItemOptions.Clear();
            ItemOptions.Add(new BudgetItemOption("(No budget item)", null));
            // Items are only offered under a chosen category: with "(No budget category)" selected
            // the list holds only the sentinel, even when the project has items.
            var category = SelectedCategoryOption?.BudgetCategory;
            if (category is not null)
            {
                // Items are matched to the category by reference, so only the project's own
                // category instance counts.
                foreach (var item in (SelectedProject?.BudgetItems ?? [])
                             .Where(item => ReferenceEquals(item.Category, category))
                             .OrderBy(item => item.Description, StringComparer.CurrentCultureIgnoreCase))
                {
                    ItemOptions.Add(new BudgetItemOption(item.Description ?? "(No description)", item));
                }
            }

            // E.g. an order passed in with item X of category C: choosing "(No budget category)"
            // selects "(No budget item)", and choosing C again reselects X. With no item passed,
            // the null initial item matches the sentinel directly.
            SelectedItemOption = ItemOptions.FirstOrDefault(option => ReferenceEquals(option.BudgetItem, _initialItem)) ?? ItemOptions[0];
        }
    }
}
