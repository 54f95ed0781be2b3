/*
 * A WPF window, built in code rather than XAML, adds or edits a contact. The constructor creates a
 * private view model, makes it the DataContext and lays out bound controls through DialogLayout
 * helpers. The view model copies the contact's fields into its own properties, so edits reach the
 * contact only when TryAccept succeeds. TryAccept checks that an organisation is selected and a
 * role is entered before writing the values back. Changing the organisation reloads the address
 * list. Callers read Organisation and Contact after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

public sealed class ContactDialog : Window
{
    private readonly ContactDialogViewModel _viewModel;

    public ContactDialog(IEnumerable<Organisation> organisations, Organisation? currentOrganisation, Contact? contact = null)
    {
        // A null contact means a new one is being added.
        Title = contact == null ? "Add Contact" : "Edit Contact";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 640, 560);
        _viewModel = new ContactDialogViewModel(organisations, currentOrganisation, contact);
        DataContext = _viewModel;

        // The collection paths are plain strings rather than nameof, so they must match the
        // view-model property names by hand.
        var organisation = DialogLayout.BoundComboBox("Organisations", nameof(ContactDialogViewModel.SelectedOrganisation), "Name");
        var role = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.Role));
        var firstName = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.FirstName));
        var lastName = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.LastName));
        var fullName = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.FullName));
        var email = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.Email));
        var phone = DialogLayout.BoundTextBox(nameof(ContactDialogViewModel.Phone));
        var address = DialogLayout.BoundComboBox("Addresses", nameof(ContactDialogViewModel.SelectedAddress), "Name");
        var active = DialogLayout.BoundCheckBox(nameof(ContactDialogViewModel.Active));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Organisation", organisation);
        DialogLayout.AddRow(grid, "Role", role);
        DialogLayout.AddRow(grid, "First Name", firstName);
        DialogLayout.AddRow(grid, "Last Name", lastName);
        DialogLayout.AddRow(grid, "Full Name", fullName);
        DialogLayout.AddRow(grid, "Email", email);
        DialogLayout.AddRow(grid, "Phone", phone);
        DialogLayout.AddRow(grid, "Address", address);
        DialogLayout.AddRow(grid, "Active", active);
        var save = DialogLayout.SaveButton(this, _viewModel);
        // IsCancel lets Escape or a click close a modal dialog without running TryAccept, so the
        // contact keeps its old values.
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    /// <summary>
    /// The null-forgiving operator leans on TryAccept rejecting a missing organisation, so the
    /// value is only dependable after a successful save.
    /// </summary>
    public Organisation Organisation => _viewModel.SelectedOrganisation!;
    /// <summary>
    /// For an add, this is the new Contact the view model created.
    /// </summary>
    public Contact? Contact => _viewModel.Contact;

    private sealed class ContactDialogViewModel : DialogViewModelBase
    {
        private readonly Contact _contact;
        private readonly Address? _initialAddress;
        private Organisation? _selectedOrganisation;
        private Address? _selectedAddress;
        private string _role;
        private string _firstName;
        private string _lastName;
        private string _fullName;
        private string _email;
        private string _phone;
        private bool _active;

        public ContactDialogViewModel(IEnumerable<Organisation> organisations, Organisation? currentOrganisation, Contact? contact)
        {
            // A new blank Contact stays empty until TryAccept fills it.
            _contact = contact ?? new Contact();
            // This address is kept so RefreshAddresses can restore it when the user switches back
            // to an organisation that holds it.
            _initialAddress = contact?.Address;
            Organisations = new(organisations);
            Addresses = [];
            // This sets the field rather than the property to avoid an early refresh;
            // RefreshAddresses runs once at the end, after every field is set.
            _selectedOrganisation = currentOrganisation;
            // The contact's Name is edited as Role and written back to Name on accept.
            _role = contact?.Name ?? string.Empty;
            _firstName = contact?.FirstName ?? string.Empty;
            _lastName = contact?.LastName ?? string.Empty;
            _fullName = contact?.FullName ?? string.Empty;
            _email = contact?.Email ?? string.Empty;
            _phone = contact?.Phone ?? string.Empty;
            // New contacts start active.
            _active = contact?.Active ?? true;
            RefreshAddresses();
        }

        public System.Collections.ObjectModel.ObservableCollection<Organisation> Organisations { get; }
        public System.Collections.ObjectModel.ObservableCollection<Address> Addresses { get; }
        public Contact Contact => _contact;

        public Organisation? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set
            {
                // Addresses reload only when SetProperty reports a change.
                if (SetProperty(ref _selectedOrganisation, value))
                {
                    RefreshAddresses();
                }
            }
        }

        public Address? SelectedAddress { get => _selectedAddress; set => SetProperty(ref _selectedAddress, value); }
        public string Role { get => _role; set => SetProperty(ref _role, value); }
        public string FirstName { get => _firstName; set => SetProperty(ref _firstName, value); }
        public string LastName { get => _lastName; set => SetProperty(ref _lastName, value); }
        public string FullName { get => _fullName; set => SetProperty(ref _fullName, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Phone { get => _phone; set => SetProperty(ref _phone, value); }
        public bool Active { get => _active; set => SetProperty(ref _active, value); }

        protected override bool TryAccept(out string? validationMessage)
        {
            // The organisation is checked first, so with both fields missing the user sees this
            // message.
            if (SelectedOrganisation == null)
            {
                validationMessage = "Select an organisation.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Role))
            {
                validationMessage = "Contact role/name is required.";
                return false;
            }

            // The contact is changed only after both checks pass, so a rejected save leaves it as
            // it was.
            Contact.Name = Role.Trim();
            Contact.FirstName = Clean(FirstName);
            Contact.LastName = Clean(LastName);
            Contact.FullName = Clean(FullName);
            Contact.Email = Clean(Email);
            Contact.Phone = Clean(Phone);
            // This is null when the chosen organisation has no addresses.
            Contact.Address = SelectedAddress;
            Contact.Active = Active;
            validationMessage = null;
            return true;
        }

        private void RefreshAddresses()
        {
            // The collection is refilled in place, so the combo box stays bound to the same
            // instance.
            Addresses.Clear();
            foreach (var address in SelectedOrganisation?.Addresses ?? [])
            {
                Addresses.Add(address);
            }

            // Suppose a contact's address belongs to organisation A. Switching to B selects B's
            // first address, or null if B has none, and switching back to A restores the original
            // address.
            SelectedAddress = _initialAddress != null && SelectedOrganisation?.Addresses.Contains(_initialAddress) == true
                ? _initialAddress
                : Addresses.FirstOrDefault();
        }
    }
}
