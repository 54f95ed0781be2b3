/*
 * Code-behind for a WPF user control that edits organisations, their contacts and addresses, and
 * adds purchase orders. Each button handler checks the needed selection, opens a modal dialog
 * owned by the hosting window, and returns with nothing changed if the dialog is not confirmed. On
 * confirmation it updates the collections on the MainViewModel taken from DataContext, reapplies
 * the grid filters and calls PersistData. Filtering runs through ApplyGridFilter on each grid's
 * default collection view, with a predicate per item type feeding one shared case-insensitive
 * substring match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager.Views
{
    public partial class OrganisationView : UserControl
    {
        public OrganisationView()
        {
            InitializeComponent();
			// Each grid is registered with its starting sort column, given as a property name, and
			// an ascending direction.
			SortHeaderIndicator.Attach(OrganisationGrid, "Name", ListSortDirection.Ascending);
			SortHeaderIndicator.Attach(ContactGrid, "DisplayName", ListSortDirection.Ascending);
			SortHeaderIndicator.Attach(AddressGrid, "Name", ListSortDirection.Ascending);
		}

		/// <summary>
		/// The cast throws if DataContext holds anything other than a MainViewModel, and a null
		/// DataContext fails at the first member access, so every handler relies on the binding
		/// being set.
		/// </summary>
		private MainViewModel ViewModel => (MainViewModel)DataContext;
	private void AddOrganisation_OnClick(object sender, RoutedEventArgs e)
	{
		// Passing null instead of an existing organisation, as the edit handler does, gives the
		// dialog nothing to edit; the result is read from dialog.Organisation only after
		// confirmation.
		var dialog = new OrganisationDialog(null) { Owner = GetOwnerWindow() };
		// ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
		if (dialog.ShowDialog() != true) return;
		ViewModel.Organisations.Add(dialog.Organisation);
		ViewModel.SelectedOrganisation = dialog.Organisation;
		PersistData();
	}    private void OrganisationFilter_OnTextChanged(object sender, TextChangedEventArgs e) => RefreshOrganisationGrids();

    /// <summary>
    /// A change of selected organisation refilters only the contact and address grids, not the
    /// organisation list itself.
    /// </summary>
    private void OrganisationGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshOrganisationDetailGrids();

    private void EditOrganisation_OnClick(object sender, RoutedEventArgs e)
    {
        var organisation = ViewModel.SelectedOrganisation;

        if (organisation is null) return;

        // The dialog gets the existing object and nothing is added or replaced afterwards, so the
        // refreshes below are what show the edited values in the filters, purchase orders and
        // invoices.
        var dialog = new OrganisationDialog(organisation) { Owner = GetOwnerWindow() };
        if (dialog.ShowDialog() != true) return;

        RefreshOrganisationGrids();
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        PersistData();
    }

    private void DeleteOrganisation_OnClick(object sender, RoutedEventArgs e)
    {
        var organisation = ViewModel.SelectedOrganisation;

        if (organisation is null || !ConfirmDelete($"Delete organisation '{organisation.Name}'?"))
        {
            return;
        }

        // The affected projects are collected before any removal; if this ran after the loops
        // below, no order would still match and no project would be marked dirty. Matching is by
        // reference, not by equal values.
        var affectedProjects = ViewModel.Projects
            .Where(project => project.PurchaseOrders.Any(po => ReferenceEquals(po.Organisation, organisation)))
            .ToList();

        // Purchase orders are stored in two places, under budget categories and at project level,
        // so both must be cleared of this organisation.
        foreach (var category in ViewModel.Projects.SelectMany(project => project.BudgetCategories))
        {
            category.PurchaseOrders.RemoveAll(po => ReferenceEquals(po.Organisation, organisation));
        }

        foreach (var project in ViewModel.Projects)
        {
            project.ProjectPurchaseOrders.RemoveAll(po => ReferenceEquals(po.Organisation, organisation));
        }

        foreach (var project in affectedProjects)
        {
            ViewModel.MarkProjectDirty(project);
        }

        ViewModel.Organisations.Remove(organisation);
        // Selection falls back to the first remaining organisation, or null when the list is now
        // empty.
        ViewModel.SelectedOrganisation = ViewModel.Organisations.FirstOrDefault();
        ViewModel.RefreshAllDerivedCollections();
        RefreshOrganisationGrids();
        PersistData();
    }

    private void AddContact_OnClick(object sender, RoutedEventArgs e)
    {
        // With no organisation selected, the first one is preselected; when there are no
        // organisations at all the handler does nothing.
        var organisation = ViewModel.SelectedOrganisation ?? ViewModel.Organisations.FirstOrDefault();

        if (organisation is null) return;

        var dialog = new ContactDialog(ViewModel.Organisations, organisation, null) { Owner = GetOwnerWindow() };
        if (dialog.ShowDialog() != true) return;

        // The dialog receives the full organisation list, so the contact is added to whichever
        // organisation was chosen there, which may differ from the preselected one. The first
        // contact added to an organisation with no primary contact becomes its primary.
        dialog.Organisation.Contacts.Add(dialog.Contact);
        if (dialog.Organisation.PrimaryContact is null)
        {
            dialog.Organisation.PrimaryContact = dialog.Contact;
        }

        ViewModel.SelectedOrganisation = dialog.Organisation;
        // Both the view model and the grid selection are set, so the grid follows the organisation
        // that now holds the contact.
        OrganisationGrid.SelectedItem = dialog.Organisation;
        RefreshOrganisationGrids();
        PersistData();
    }

    private void EditContact_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedOrganisation is not { } organisation ||
            ContactGrid.SelectedItem is not Contact contact)
        {
            return;
        }

        var dialog = new ContactDialog(ViewModel.Organisations, organisation, contact) { Owner = GetOwnerWindow() };
        if (dialog.ShowDialog() != true) return;

        // When the dialog moved the contact, it is taken out of the old organisation and added to
        // the new one. If it was the old primary, the primary passes to the first remaining
        // contact, or null. For example, with contacts [A, B] and primary A, moving A leaves B as
        // primary.
        if (!ReferenceEquals(organisation, dialog.Organisation))
        {
            organisation.Contacts.Remove(contact);
            dialog.Organisation.Contacts.Add(contact);

            if (ReferenceEquals(organisation.PrimaryContact, contact))
            {
                organisation.PrimaryContact = organisation.Contacts.FirstOrDefault();
            }

            ViewModel.SelectedOrganisation = dialog.Organisation;
            OrganisationGrid.SelectedItem = dialog.Organisation;
        }

        // This runs whether or not the contact moved, so an organisation without a primary contact
        // adopts the edited one.
        if (dialog.Organisation.PrimaryContact is null)
        {
            dialog.Organisation.PrimaryContact = contact;
        }

        RefreshOrganisationGrids();
        PersistData();
    }

    private void DeleteContact_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedOrganisation is not { } organisation ||
            ContactGrid.SelectedItem is not Contact contact ||
            !ConfirmDelete($"Delete contact '{contact.DisplayName}'?"))
        {
            return;
        }

        // When the deleted contact was primary, the first remaining contact takes its place, or
        // null if none remain.
        organisation.Contacts.Remove(contact);

        if (ReferenceEquals(organisation.PrimaryContact, contact))
        {
            organisation.PrimaryContact = organisation.Contacts.FirstOrDefault();
        }

        RefreshOrganisationGrids();
        PersistData();
    }

    private void AddAddress_OnClick(object sender, RoutedEventArgs e)
    {
        var organisation = ViewModel.SelectedOrganisation ?? ViewModel.Organisations.FirstOrDefault();

        if (organisation is null) return;

        // As with contacts, the address goes to the organisation picked in the dialog and becomes
        // primary only when that organisation has none.
        var dialog = new AddressDialog(ViewModel.Organisations, organisation, null) { Owner = GetOwnerWindow() };
        if (dialog.ShowDialog() != true) return;

        dialog.Organisation.Addresses.Add(dialog.Address);
        if (dialog.Organisation.PrimaryAddress is null)
        {
            dialog.Organisation.PrimaryAddress = dialog.Address;
        }

        ViewModel.SelectedOrganisation = dialog.Organisation;
        OrganisationGrid.SelectedItem = dialog.Organisation;
        RefreshOrganisationGrids();
        PersistData();
    }

    private void EditAddress_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedOrganisation is not { } organisation ||
            AddressGrid.SelectedItem is not Address address)
        {
            return;
        }

        var dialog = new AddressDialog(ViewModel.Organisations, organisation, address) { Owner = GetOwnerWindow() };
        if (dialog.ShowDialog() != true) return;

        // Moving an address follows the same steps as moving a contact. References to it from
        // contacts of the old organisation are left unchanged.
        if (!ReferenceEquals(organisation, dialog.Organisation))
        {
            organisation.Addresses.Remove(address);
            dialog.Organisation.Addresses.Add(address);

            if (ReferenceEquals(organisation.PrimaryAddress, address))
            {
                organisation.PrimaryAddress = organisation.Addresses.FirstOrDefault();
            }

            ViewModel.SelectedOrganisation = dialog.Organisation;
            OrganisationGrid.SelectedItem = dialog.Organisation;
        }

        if (dialog.Organisation.PrimaryAddress is null)
        {
            dialog.Organisation.PrimaryAddress = address;
        }

        RefreshOrganisationGrids();
        PersistData();
    }

    private void DeleteAddress_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedOrganisation is not { } organisation ||
            AddressGrid.SelectedItem is not Address address ||
            !ConfirmDelete($"Delete address '{address.Name}'?"))
        {
            return;
        }

        // Contacts of this organisation that point at the deleted address are cleared first, so
        // none keeps a link to it. Setting a property on each item is allowed here because the
        // Contacts collection itself is not modified during the loop.
        foreach (var contact in organisation.Contacts.Where(contact => ReferenceEquals(contact.Address, address)))
        {
            contact.Address = null;
        }

        organisation.Addresses.Remove(address);

        if (ReferenceEquals(organisation.PrimaryAddress, address))
        {
            organisation.PrimaryAddress = organisation.Addresses.FirstOrDefault();
        }

        RefreshOrganisationGrids();
        PersistData();
    }

    private void AddPurchaseOrder_OnClick(object sender, RoutedEventArgs e)
    {
        // A purchase order needs at least one project and one organisation to choose from, so the
        // dialog is not shown otherwise.
        if (!ViewModel.Projects.Any() || !ViewModel.Organisations.Any())
        {
            return;
        }

        // The dialog is preselected from the current selections. The category comes from the
        // selected category, or else from the selected budget item's category.
        var dialog = new PurchaseOrderDialog(
            ViewModel.Projects,
            ViewModel.Organisations,
            purchaseOrder: null,
            project: ViewModel.SelectedProject,
            category: ViewModel.SelectedCategory ?? ViewModel.SelectedBudgetItem?.Category,
            budgetItem: ViewModel.SelectedBudgetItem,
            organisation: ViewModel.SelectedOrganisation,
            confirmButtonText: "Save")
        {
            Owner = GetOwnerWindow()
        };

        // A confirmed order without a project has nowhere to be stored, so it is dropped.
        if (dialog.ShowDialog() != true || dialog.PurchaseOrder.Project is null)
        {
            return;
        }

        // An order with a resolved budget category is stored under that category, otherwise at
        // project level. These are the same two lists the organisation delete clears.
        var category = dialog.PurchaseOrder.ResolvedBudgetCategory;

        if (category is not null)
        {
            category.PurchaseOrders.Add(dialog.PurchaseOrder);
        }
        else
        {
            dialog.PurchaseOrder.Project.ProjectPurchaseOrders.Add(dialog.PurchaseOrder);
        }

        ViewModel.MarkProjectDirty(dialog.PurchaseOrder.Project);
        ViewModel.SelectedProject = dialog.PurchaseOrder.Project;
        ViewModel.RefreshPurchaseOrders();
        ViewModel.RefreshInvoices();
        ViewModel.RefreshProjectTree();
        PersistData();
    }

    /// <summary>
    /// Window.GetWindow returns null when the control is not hosted in a window; the ! only
    /// silences the nullable warning.
    /// </summary>
    private Window GetOwnerWindow() => Window.GetWindow(this)!;

    private bool ConfirmDelete(string text)
    {
        var result = MessageBox.Show(
            GetOwnerWindow(),
            text,
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any result other than Yes counts as a refusal.
        return result == MessageBoxResult.Yes;
    }

    private void RefreshOrganisationGrids()
    {
        // The organisation list is filtered first, then the contact and address grids.
        ApplyGridFilter<Organisation>(OrganisationGrid, OrganisationFilterTextBox.Text, OrganisationMatchesFilter);
        RefreshOrganisationDetailGrids();
    }

    private void RefreshOrganisationDetailGrids()
    {
        ApplyGridFilter<Contact>(ContactGrid, ContactFilterTextBox.Text, ContactMatchesFilter);
        ApplyGridFilter<Address>(AddressGrid, AddressFilterTextBox.Text, AddressMatchesFilter);
    }

    private static void ApplyGridFilter<T>(DataGrid grid, string filterText, Func<T, string, bool> predicate)
    {
        // Before ItemsSource is bound there is no view to filter.
        if (grid.ItemsSource is null) return;

        // The default view is shared by every control bound to the same collection, so this filter
        // applies to all of them.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource);
        if (string.IsNullOrWhiteSpace(filterText))
        {
            // A blank or whitespace-only filter removes filtering and shows every item.
            view.Filter = null;
        }
        else
        {
            // The lambda captures the filter text at this moment, so a later change of text needs
            // another call here. Items that are not of type T are hidden.
            view.Filter = item => item is T typed && predicate(typed, filterText);
        }

        // Refresh runs even when the filter is unchanged, because edits change the item values the
        // filter tests.
        view.Refresh();
    }

    private static bool OrganisationMatchesFilter(Organisation organisation, string filterText)
    {
        return TextMatchesFilter(filterText,
            organisation.Name,
            organisation.PrimaryContact?.DisplayName,
            organisation.Email,
            organisation.Phone,
            organisation.PrimaryAddress?.Formatted,
            organisation.Active ? "Active" : "Inactive");
    }

    private static bool ContactMatchesFilter(Contact contact, string filterText)
    {
        return TextMatchesFilter(filterText,
            contact.DisplayName,
            contact.FullName,
            contact.FirstName,
            contact.LastName,
            contact.Name,
            contact.Email,
            contact.Phone,
            contact.Address?.Formatted,
            contact.Active ? "Active" : "Inactive");
    }

    private static bool AddressMatchesFilter(Address address, string filterText)
    {
        return TextMatchesFilter(filterText,
            address.Name,
            address.Line1,
            address.Line2,
            address.Line3,
            address.PostcodeOrZip,
            address.Formatted,
            address.Active ? "Active" : "Inactive");
    }

    private static bool TextMatchesFilter(string filterText, params string?[] values)
    {
        // The filter is trimmed, and null or whitespace values are skipped. For example, " acme "
        // becomes "acme" and matches "ACME Ltd" under the current culture, ignoring case.
        var normalizedFilter = filterText.Trim();
        return values.Any(value => !string.IsNullOrWhiteSpace(value) &&
            value.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase));
    }

    private void PersistData()
    {
        try
        {
            // Only non-project data is saved here. An exception is logged and shown but not
            // rethrown, so the in-memory changes remain even when saving fails.
            ViewModel.SaveNonProjectData();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save data");
            MessageBox.Show(
                GetOwnerWindow(),
                exception.Message,
                "Failed to save data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
}
