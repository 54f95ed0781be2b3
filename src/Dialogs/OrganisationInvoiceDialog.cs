/*
 * Edits an organisation invoice through a private view model that the dialog's bound rows read and
 * write. The view model copies the invoice's values into its own fields, so typing changes nothing
 * until Save runs TryAccept, which writes every field back at once after all checks pass. Choosing
 * a purchase order rebuilds the budget item list from that order's project, and the item the
 * dialog started with is reselected whenever the new list contains it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

/// <summary>
/// Dialog that adds an organisation invoice or edits the one passed in, which is changed in place
/// only when saved and may move to another purchase order. The result is read from Invoice.
/// </summary>
public sealed class OrganisationInvoiceDialog : Window
{
    private readonly OrganisationInvoiceDialogViewModel _viewModel;

    public OrganisationInvoiceDialog(
        IEnumerable<PurchaseOrder> purchaseOrders,
        IEnumerable<FinancialPeriod> periods,
        OrganisationInvoice? invoice,
        PurchaseOrder? purchaseOrder,
        string? title = null,
        string confirmButtonText = "Save")
    {
        // With no explicit title, passing an invoice means editing and null means adding.
        Title = title ?? (invoice is null ? "Add Organisation Invoice" : "Edit Organisation Invoice");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 760, height: 560);

        // DataContext is set before the rows are built; each binding path below is a property name
        // of this view model, kept in step by nameof.
        _viewModel = new OrganisationInvoiceDialogViewModel(purchaseOrders, periods, invoice, purchaseOrder);
        DataContext = _viewModel;

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Purchase Order", DialogLayout.BoundComboBox(nameof(OrganisationInvoiceDialogViewModel.PurchaseOrderOptions), nameof(OrganisationInvoiceDialogViewModel.SelectedPurchaseOrderOption), nameof(PurchaseOrderOption.Label)));
        DialogLayout.AddRow(grid, "Budget Item", DialogLayout.BoundComboBox(nameof(OrganisationInvoiceDialogViewModel.ItemOptions), nameof(OrganisationInvoiceDialogViewModel.SelectedItemOption), nameof(BudgetItemOption.Name)));
        DialogLayout.AddRow(grid, "Invoice Number", DialogLayout.BoundTextBox(nameof(OrganisationInvoiceDialogViewModel.InvoiceNumber)));
        DialogLayout.AddRow(grid, "Amount", DialogLayout.BoundTextBox(nameof(OrganisationInvoiceDialogViewModel.AmountText)));
        DialogLayout.AddRow(grid, "Approved", DialogLayout.BoundCheckBox(nameof(OrganisationInvoiceDialogViewModel.IsApproved)));
        DialogLayout.AddRow(grid, "Due Date", DialogLayout.BoundDatePicker(nameof(OrganisationInvoiceDialogViewModel.DueDate)));
        DialogLayout.AddRow(grid, "Delivery Date", DialogLayout.BoundDatePicker(nameof(OrganisationInvoiceDialogViewModel.DeliveryDate)));
        // Both period rows share the one Periods collection but bind separate selections, so the
        // same period may be chosen for both.
        DialogLayout.AddRow(grid, "Period Received", DialogLayout.BoundComboBox(nameof(OrganisationInvoiceDialogViewModel.Periods), nameof(OrganisationInvoiceDialogViewModel.PeriodReceived), nameof(FinancialPeriod.Period)));
        DialogLayout.AddRow(grid, "Period Payment", DialogLayout.BoundComboBox(nameof(OrganisationInvoiceDialogViewModel.Periods), nameof(OrganisationInvoiceDialogViewModel.PeriodPayment), nameof(FinancialPeriod.Period)));

        var save = DialogLayout.SaveButton(this, _viewModel, confirmButtonText);
        // IsCancel closes the dialog without calling Accept, so Cancel never changes the invoice.
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        // Buttons appear in the order given, Cancel to the left of Save.
        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    /// <summary>
    /// When editing, this is the instance passed in; when adding, a new invoice that is filled only
    /// if Save succeeds.
    /// </summary>
    public OrganisationInvoice Invoice => _viewModel.Invoice;

    private sealed record PurchaseOrderOption(string Label, PurchaseOrder PurchaseOrder);

    /// <summary>
    /// A null BudgetItem marks the "(No budget item)" entry.
    /// </summary>
    private sealed record BudgetItemOption(string Name, BudgetItem? BudgetItem);

    private sealed class OrganisationInvoiceDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Read on every rebuild of the item list, so switching to another order and back reselects
        /// it.
        /// </summary>
        private readonly BudgetItem? _initialItem;
        private PurchaseOrderOption? _selectedPurchaseOrderOption;
        private BudgetItemOption? _selectedItemOption;
        private string _invoiceNumber;
        private string _amountText;
        private bool _isApproved;
        private DateTime? _dueDate;
        private DateTime? _deliveryDate;
        private FinancialPeriod? _periodReceived;
        private FinancialPeriod? _periodPayment;

        public OrganisationInvoiceDialogViewModel(
            IEnumerable<PurchaseOrder> purchaseOrders,
            IEnumerable<FinancialPeriod> periods,
            OrganisationInvoice? invoice,
            PurchaseOrder? purchaseOrder)
        {
            Invoice = invoice ?? new OrganisationInvoice();
            // A new invoice offers the order's own budget item first.
            _initialItem = invoice?.BudgetItem ?? purchaseOrder?.BudgetItem;
            PurchaseOrderOptions = new ObservableCollection<PurchaseOrderOption>(purchaseOrders
                .Select(order => new PurchaseOrderOption(PurchaseOrderDisplayService.FormatSelectionLabel(order), order)));
            Periods = new ObservableCollection<FinancialPeriod>(periods);
            _invoiceNumber = invoice?.InvoiceNumber ?? string.Empty;
            // Shown with at most two decimals and no group separators in the current culture, e.g.
            // 1250.5 as "1250.5" and 12.3456 as "12.35"; that text is what Save parses.
            _amountText = invoice?.Amount.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
            _isApproved = invoice?.IsApproved ?? false;
            // A new invoice is delivered and due today until changed.
            _dueDate = invoice?.DueDate ?? DateTime.Today;
            _deliveryDate = invoice?.DeliveryDate ?? DateTime.Today;
            _periodReceived = invoice?.PeriodReceived;
            _periodPayment = invoice?.PeriodPayment;
            // Matched by reference; with no order passed, or one not in the list, nothing is
            // selected and Save asks for a purchase order.
            _selectedPurchaseOrderOption = PurchaseOrderOptions.FirstOrDefault(option => ReferenceEquals(option.PurchaseOrder, purchaseOrder));
            // The field was set directly, bypassing the setter's refresh, so the item list is
            // built here; it must come after the order is set because it reads that selection.
            RefreshItems();
        }

        public OrganisationInvoice Invoice { get; }

        public ObservableCollection<PurchaseOrderOption> PurchaseOrderOptions { get; }

        /// <summary>
        /// One collection, cleared and refilled, so the bound combo box keeps the same ItemsSource.
        /// </summary>
        public ObservableCollection<BudgetItemOption> ItemOptions { get; } = [];

        public ObservableCollection<FinancialPeriod> Periods { get; }

        public PurchaseOrderOption? SelectedPurchaseOrderOption
        {
            get => _selectedPurchaseOrderOption;
            set
            {
                // Only a changed order rebuilds the budget items.
                if (SetProperty(ref _selectedPurchaseOrderOption, value))
                {
                    RefreshItems();
                }
            }
        }

        public BudgetItemOption? SelectedItemOption
        {
            get => _selectedItemOption;
            set => SetProperty(ref _selectedItemOption, value);
        }

        public string InvoiceNumber
        {
            get => _invoiceNumber;
            set => SetProperty(ref _invoiceNumber, value);
        }

        public string AmountText
        {
            get => _amountText;
            set => SetProperty(ref _amountText, value);
        }

        public bool IsApproved
        {
            get => _isApproved;
            set => SetProperty(ref _isApproved, value);
        }

        public DateTime? DueDate
        {
            get => _dueDate;
            set => SetProperty(ref _dueDate, value);
        }

        public DateTime? DeliveryDate
        {
            get => _deliveryDate;
            set => SetProperty(ref _deliveryDate, value);
        }

        public FinancialPeriod? PeriodReceived
        {
            get => _periodReceived;
            set => SetProperty(ref _periodReceived, value);
        }

        public FinancialPeriod? PeriodPayment
        {
            get => _periodPayment;
            set => SetProperty(ref _periodPayment, value);
        }

        /// <summary>
        /// Checks run in order and the first failure is reported alone; nothing is written to
        /// Invoice until all pass, so a refused save leaves it unchanged.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (SelectedPurchaseOrderOption is null)
            {
                validationMessage = "Select a purchase order.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(InvoiceNumber))
            {
                validationMessage = "Invoice number is required.";
                return false;
            }

            // NumberStyles.Number allows a sign, the culture's group and decimal separators and
            // surrounding spaces, but no currency symbol; in an English culture "1,250.50" gives
            // 1250.50 and "£10" fails.
            if (!decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount))
            {
                validationMessage = "Enter a valid amount.";
                return false;
            }

            if (DueDate is null || DeliveryDate is null)
            {
                validationMessage = "Select both the due date and delivery date.";
                return false;
            }

            // The null check above guarantees an order here; this may move the invoice to a
            // different order than it had.
            Invoice.PurchaseOrder = SelectedPurchaseOrderOption.PurchaseOrder;
            // The "(No budget item)" entry, or no selection, clears the item.
            Invoice.BudgetItem = SelectedItemOption?.BudgetItem;
            Invoice.InvoiceNumber = InvoiceNumber.Trim();
            Invoice.Amount = amount;
            Invoice.IsApproved = IsApproved;
            Invoice.DueDate = DueDate.Value;
            Invoice.DeliveryDate = DeliveryDate.Value;
            // The periods are optional and may be stored as null.
            Invoice.PeriodReceived = PeriodReceived;
            Invoice.PeriodPayment = PeriodPayment;
            validationMessage = null;
            return true;
        }

        /// <summary>
        /// Offers the budget items of the selected order's project. The initial item stays
        /// selected while it is in the list.
        /// </summary>
        private void RefreshItems()
        {
            // The sentinel is re-added first, so ItemOptions[0] always exists for the fallback
            // below.
            ItemOptions.Clear();
            ItemOptions.Add(new BudgetItemOption("(No budget item)", null));
            // With no order selected, or an order without a project, only the sentinel is offered.
            foreach (var item in (SelectedPurchaseOrderOption?.PurchaseOrder.Project?.BudgetItems ?? [])
                         .OrderBy(item => item.Description, StringComparer.CurrentCultureIgnoreCase))
            {
                ItemOptions.Add(new BudgetItemOption(item.Description ?? "(No description)", item));
            }

            // A null initial item matches the sentinel itself; otherwise, e.g. an initial item
            // from project A is dropped when an order of project B is chosen, falls back to "(No
            // budget item)", and is reselected on returning to an order of project A.
            SelectedItemOption = ItemOptions.FirstOrDefault(option => ReferenceEquals(option.BudgetItem, _initialItem)) ?? ItemOptions[0];
        }
    }
}
