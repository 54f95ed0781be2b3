/*
 * Builds a modal window for adding or editing an address that belongs to an organisation. The
 * window lays out controls through DialogLayout helpers and uses a nested view model as its
 * DataContext. That view model copies the address's values into its own fields, so edits stay off
 * the model until TryAccept validates them and writes them back onto the same Address instance.
 * The chosen organisation is never written onto the address; callers read it from the Organisation
 * property after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

public sealed class AddressDialog : Window
{
    private readonly AddressDialogViewModel _viewModel;

    public AddressDialog(IEnumerable<Organisation> organisations, Organisation? currentOrganisation, Address? address = null)
    {
        // A null address means add mode; the view model makes the same test when it decides
        // whether to create a fresh Address.
        Title = address is null ? "Add Address" : "Edit Address";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 680, height: 480);

        // Each control below binds by property name to this view model through the DataContext,
        // and nameof keeps those names in step with the view model's members.
        _viewModel = new AddressDialogViewModel(organisations, currentOrganisation, address);
        DataContext = _viewModel;

        var organisationsBox = DialogLayout.BoundComboBox("Organisations", nameof(AddressDialogViewModel.SelectedOrganisation), nameof(Organisation.Name));
        var nameBox = DialogLayout.BoundTextBox(nameof(AddressDialogViewModel.Name));
        var line1Box = DialogLayout.BoundTextBox(nameof(AddressDialogViewModel.Line1));
        var line2Box = DialogLayout.BoundTextBox(nameof(AddressDialogViewModel.Line2));
        var line3Box = DialogLayout.BoundTextBox(nameof(AddressDialogViewModel.Line3));
        var postcodeBox = DialogLayout.BoundTextBox(nameof(AddressDialogViewModel.PostcodeOrZip));
        var activeBox = DialogLayout.BoundCheckBox(nameof(AddressDialogViewModel.Active));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Organisation", organisationsBox);
        DialogLayout.AddRow(grid, "Name", nameBox);
        DialogLayout.AddRow(grid, "Line 1", line1Box);
        DialogLayout.AddRow(grid, "Line 2", line2Box);
        DialogLayout.AddRow(grid, "Line 3", line3Box);
        DialogLayout.AddRow(grid, "Postcode / Zip", postcodeBox);
        DialogLayout.AddRow(grid, "Active", activeBox);

        var save = DialogLayout.SaveButton(this, _viewModel, "Save");
        // IsCancel ties the Esc key to this button, and it has no handler of its own, so it never
        // reaches the view model.
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    /// <summary>
    /// Read after the dialog closes to learn which organisation was chosen; this is the only place
    /// the selection comes back, because TryAccept does not store it on the address.
    /// </summary>
    public Organisation? Organisation => _viewModel.SelectedOrganisation;

    /// <summary>
    /// Returns the address passed in, or a new Address when none was passed, with its fields
    /// changed only once TryAccept succeeds.
    /// </summary>
    public Address? Address => _viewModel.Address;

    private sealed class AddressDialogViewModel : DialogViewModelBase
    {
        private readonly Address _address;
        private Organisation? _selectedOrganisation;
        private string _name;
        private string _line1;
        private string _line2;
        private string _line3;
        private string _postcodeOrZip;
        private bool _active;

        /// <summary>
        /// For a new address every text field starts empty and Active starts true. An existing
        /// address's values are copied into fields here, so leaving without a successful TryAccept
        /// leaves that address unchanged.
        /// </summary>
        public AddressDialogViewModel(IEnumerable<Organisation> organisations, Organisation? currentOrganisation, Address? address)
        {
            _address = address ?? new Address();
            Organisations = new System.Collections.ObjectModel.ObservableCollection<Organisation>(organisations);
            _selectedOrganisation = currentOrganisation;
            _name = address?.Name ?? string.Empty;
            _line1 = address?.Line1 ?? string.Empty;
            _line2 = address?.Line2 ?? string.Empty;
            _line3 = address?.Line3 ?? string.Empty;
            _postcodeOrZip = address?.PostcodeOrZip ?? string.Empty;
            _active = address?.Active ?? true;
        }

        public System.Collections.ObjectModel.ObservableCollection<Organisation> Organisations { get; }

        public Address Address => _address;

        public Organisation? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set => SetProperty(ref _selectedOrganisation, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Line1
        {
            get => _line1;
            set => SetProperty(ref _line1, value);
        }

        public string Line2
        {
            get => _line2;
            set => SetProperty(ref _line2, value);
        }

        public string Line3
        {
            get => _line3;
            set => SetProperty(ref _line3, value);
        }

        public string PostcodeOrZip
        {
            get => _postcodeOrZip;
            set => SetProperty(ref _postcodeOrZip, value);
        }

        public bool Active
        {
            get => _active;
            set => SetProperty(ref _active, value);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so a form with no organisation and a
        /// blank name reports only the organisation. Nothing is written to Address until both
        /// checks pass. Example: a Name of "  Home  " is stored as "Home", while "   " is rejected
        /// as blank.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (SelectedOrganisation is null)
            {
                validationMessage = "Select an organisation.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                validationMessage = "Address name is required.";
                return false;
            }

            // The name can be trimmed directly because the check above proved it is not blank; the
            // optional lines go through Clean instead.
            Address.Name = Name.Trim();
            Address.Line1 = Clean(Line1);
            Address.Line2 = Clean(Line2);
            Address.Line3 = Clean(Line3);
            Address.PostcodeOrZip = Clean(PostcodeOrZip);
            Address.Active = Active;
            validationMessage = null;
            return true;
        }
    }
}
