/*
 * Backs the dialog for creating or editing one budget item. The constructor seeds the editable
 * text and selections from an existing item or from defaults. The setters keep the category list
 * and the amount in step with the user's choices. TryAccept validates the text and copies it onto
 * the item. Choosing a project rebuilds the category list, and editing rate or quantity recomputes
 * the amount text when both parse. Nothing reaches the item until every check in TryAccept passes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ProjectManager.Dialogs;
using ProjectManager.Models;

namespace ProjectManager.ViewModels.Dialogs;

internal sealed class BudgetItemDialogViewModel : DialogViewModelBase
{
    /// <summary>
    /// The item being edited, or a fresh one when none was passed in; TryAccept writes the accepted
    /// values onto this same instance.
    /// </summary>
    private readonly BudgetItem _budgetItem;
    /// <summary>
    /// Category to reselect whenever the chosen project contains it, so switching away from the
    /// original project and back restores it.
    /// </summary>
    private readonly BudgetCategory? _initialCategory;
    private bool _isUpdatingAmount;
    private Project? _selectedProject;
    private BudgetCategory? _selectedCategory;
    private string _description;
    private string _amountText;
    private string _rateText;
    private string _quantityText;
    private DateTime? _transactionDate;

    public BudgetItemDialogViewModel(
        System.Collections.Generic.IEnumerable<Project> projects,
        BudgetItem? item,
        BudgetItemDialogDefaults? defaults)
    {
        _budgetItem = item ?? new BudgetItem();
        _initialCategory = item?.Category ?? defaults?.Category;
        Projects = new ObservableCollection<Project>(projects);
        Categories = [];
        _selectedProject = item?.Project ?? defaults?.Project;
        _description = item?.Description ?? defaults?.Description ?? string.Empty;
        // Item values win over defaults. Numbers show at most two decimals in the current culture,
        // so 2.5 shows as "2.5" and 3 as "3", and a missing value shows as blank text.
        _amountText = (item?.Amount ?? defaults?.Amount)?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
        _rateText = (item?.Rate ?? defaults?.Rate)?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
        _quantityText = (item?.Quantity ?? defaults?.Quantity)?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
        _transactionDate = item?.TransactionDate ?? defaults?.TransactionDate;
        // The fields above are assigned directly, so no setter runs and the loaded amount is not
        // recomputed from rate and quantity; this call fills Categories and picks the starting
        // category through the SelectedCategory setter.
        RefreshCategories();
    }

    public ObservableCollection<Project> Projects { get; }

    public ObservableCollection<BudgetCategory> Categories { get; }

    public BudgetItem BudgetItem => _budgetItem;

    public Project? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // A different project invalidates the category list, so it is rebuilt and the
            // selection picked again; setting the same project does nothing.
            if (SetProperty(ref _selectedProject, value))
            {
                RefreshCategories();
            }
        }
    }

    public BudgetCategory? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string AmountText
    {
        get => _amountText;
        set => SetProperty(ref _amountText, value);
    }

    public string RateText
    {
        get => _rateText;
        set
        {
            // Editing rate or quantity overwrites AmountText once both hold numbers, while typing
            // into AmountText directly leaves rate and quantity alone.
            if (SetProperty(ref _rateText, value))
            {
                UpdateAmountFromRateAndQuantity();
            }
        }
    }

    public string QuantityText
    {
        get => _quantityText;
        set
        {
            if (SetProperty(ref _quantityText, value))
            {
                UpdateAmountFromRateAndQuantity();
            }
        }
    }

    public DateTime? TransactionDate
    {
        get => _transactionDate;
        set => SetProperty(ref _transactionDate, value);
    }

    /// <summary>
    /// Checks run in order (project, category, amount, rate, quantity), and the first failure
    /// supplies the message. Amount must parse, while a blank rate or quantity is accepted as null.
    /// NumberStyles.Number allows signs and group separators, so "1,250.50" parses under an English
    /// culture but text with a currency symbol fails.
    /// </summary>
    protected override bool TryAccept(out string? validationMessage)
    {
        if (SelectedProject is null)
        {
            validationMessage = "Select a project.";
            return false;
        }

        if (SelectedCategory is null)
        {
            validationMessage = "Select a budget category.";
            return false;
        }

        if (!decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount))
        {
            validationMessage = "Enter a valid amount.";
            return false;
        }

        if (!TryGetOptionalDecimal(RateText, out var rate))
        {
            validationMessage = "Enter a valid rate.";
            return false;
        }

        if (!TryGetOptionalDecimal(QuantityText, out var quantity))
        {
            validationMessage = "Enter a valid qty.";
            return false;
        }

        // Only reached after every check passes, so a rejected dialog leaves the item unchanged.
        BudgetItem.Project = SelectedProject;
        BudgetItem.Category = SelectedCategory;
        BudgetItem.Description = Clean(Description);
        BudgetItem.Amount = amount;
        BudgetItem.Rate = rate;
        BudgetItem.Quantity = quantity;
        BudgetItem.TransactionDate = TransactionDate;
        validationMessage = null;
        return true;
    }

    /// <summary>
    /// With no project the list is empty and SelectedCategory becomes null. Otherwise the initial
    /// category is kept if this project has it, else the first category, or null when the project
    /// has none.
    /// </summary>
    private void RefreshCategories()
    {
        Categories.Clear();
        foreach (var category in SelectedProject?.BudgetCategories ?? new System.Collections.Generic.List<BudgetCategory>())
        {
            Categories.Add(category);
        }

        SelectedCategory = _initialCategory is not null && (SelectedProject?.BudgetCategories.Contains(_initialCategory) == true)
            ? _initialCategory
            : Categories.FirstOrDefault();
    }

    /// <summary>
    /// Example: rate "12.5" and quantity "4" give AmountText "50". If either is blank or unparsable
    /// the method returns early and the amount text stays as it was.
    /// </summary>
    private void UpdateAmountFromRateAndQuantity()
    {
        if (_isUpdatingAmount
            || !TryGetOptionalDecimal(RateText, out var rate)
            || !TryGetOptionalDecimal(QuantityText, out var quantity)
            || !rate.HasValue
            || !quantity.HasValue)
        {
            return;
        }

        // The flag blocks a nested recomputation while AmountText raises its change, and the
        // finally block clears it even if that throws.
        _isUpdatingAmount = true;
        try
        {
            AmountText = (rate.Value * quantity.Value).ToString("0.##", CultureInfo.CurrentCulture);
        }
        finally
        {
            _isUpdatingAmount = false;
        }
    }

    /// <summary>
    /// Blank or whitespace counts as success with null, so optional fields may be left empty; only
    /// non-blank text that fails to parse returns false.
    /// </summary>
    private static bool TryGetOptionalDecimal(string text, out decimal? value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            return true;
        }

        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = null;
        return false;
    }
}
