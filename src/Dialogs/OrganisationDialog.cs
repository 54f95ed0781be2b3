/*
 * Builds a WPF window for adding or editing an organisation, with controls bound to a private view
 * model set as its DataContext. The view model copies the organisation's values into its own
 * fields, so edits stay local while the dialog is open. TryAccept checks the name and then writes
 * the values back onto the same organisation instance. When no organisation is passed in, a new
 * one is created, filled in and exposed through the Organisation property.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

/// <summary>
/// Pairs a contact with its combo-box label, where a null Contact stands for the "(None)" choice.
/// </summary>
internal sealed record PreferredContactOption(Contact? Contact, string DisplayName);

public sealed class OrganisationDialog : Window
{
    private readonly OrganisationDialogViewModel _viewModel;

    public OrganisationDialog(Organisation? organisation = null)
    {
        Title = organisation is null ? "Add Organisation" : "Edit Organisation";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 640, height: 430);
        // The view model is created and set as DataContext before the controls are built, so their
        // binding paths resolve against it.
        _viewModel = new OrganisationDialogViewModel(organisation);
        DataContext = _viewModel;

        var nameBox     = DialogLayout.BoundTextBox(nameof(OrganisationDialogViewModel.Name));
        var emailBox    = DialogLayout.BoundTextBox(nameof(OrganisationDialogViewModel.Email));
        var phoneBox    = DialogLayout.BoundTextBox(nameof(OrganisationDialogViewModel.Phone));
        // The items come from PrimaryContactOptions and are shown by DisplayName, while the chosen
        // item is bound to SelectedPrimaryContact.
        var primaryBox  = DialogLayout.BoundComboBox(nameof(OrganisationDialogViewModel.PrimaryContactOptions), nameof(OrganisationDialogViewModel.SelectedPrimaryContact), "DisplayName");
        var activeBox   = DialogLayout.BoundCheckBox(nameof(OrganisationDialogViewModel.Active));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Name", nameBox);
        DialogLayout.AddRow(grid, "Email", emailBox);
        DialogLayout.AddRow(grid, "Phone", phoneBox);
        DialogLayout.AddRow(grid, "Preferred Contact", primaryBox);
        DialogLayout.AddRow(grid, "Active", activeBox);

        var saveButton   = DialogLayout.SaveButton(this, _viewModel, "Save");
        // IsCancel makes the Escape key press this button.
        var cancelButton = new Button { Content = "Cancel", IsCancel = true };
        Content = DialogLayout.Wrap(grid, saveButton, cancelButton);
    }

    /// <summary>
    /// Returns either the instance passed in or the new one created for an add, edited in place by
    /// TryAccept.
    /// </summary>
    public Organisation Organisation => _viewModel.Organisation;

    /// <summary>
    /// The list always starts with "(None)" and then has one option per contact, in Contacts order,
    /// so a new organisation yields only "(None)".
    /// </summary>
    private static List<PreferredContactOption> BuildPreferredContactOptions(Organisation? organisation)
    {
        var options = new List<PreferredContactOption>
        {
            new(null, "(None)"),
        };

        if (organisation is not null)
        {
            options.AddRange(organisation.Contacts.Select(contact => new PreferredContactOption(contact, contact.DisplayName)));
        }

        return options;
    }

    private sealed class OrganisationDialogViewModel : DialogViewModelBase
    {
        private readonly Organisation _organisation;
        private string _name;
        private string _email;
        private string _phone;
        private PreferredContactOption _selectedPrimaryContact;
        private bool _active;

        public OrganisationDialogViewModel(Organisation? organisation)
        {
            // A null argument gets a fresh Organisation to fill, while the fields below fall back
            // to empty strings.
            _organisation = organisation ?? new Organisation();
            _name = organisation?.Name ?? string.Empty;
            _email = organisation?.Email ?? string.Empty;
            _phone = organisation?.Phone ?? string.Empty;
            PrimaryContactOptions = new ObservableCollection<PreferredContactOption>(BuildPreferredContactOptions(organisation));
            // Matching is by reference, so a preferred contact that is not the same object as one
            // in Contacts is not found. Both that case and a null preferred contact select the
            // "(None)" option.
            _selectedPrimaryContact = PrimaryContactOptions.FirstOrDefault(option => ReferenceEquals(option.Contact, organisation?.PrimaryContact))
                ?? PrimaryContactOptions.First();
            // New organisations default to active.
            _active = organisation?.Active ?? true;
        }

        public Organisation Organisation => _organisation;

        public ObservableCollection<PreferredContactOption> PrimaryContactOptions { get; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public string Phone
        {
            get => _phone;
            set => SetProperty(ref _phone, value);
        }

        public PreferredContactOption SelectedPrimaryContact
        {
            get => _selectedPrimaryContact;
            set => SetProperty(ref _selectedPrimaryContact, value);
        }

        public bool Active
        {
            get => _active;
            set => SetProperty(ref _active, value);
        }

        /// <summary>
        /// A blank or whitespace-only name is rejected with a message, and the organisation is left
        /// untouched. Only on success are all five values copied onto it.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                validationMessage = "Organisation name is required.";
                return false;
            }

            Organisation.Name = Name.Trim();
            Organisation.Email = Clean(Email);
            Organisation.Phone = Clean(Phone);
            // Both a null selection and the "(None)" option clear the preferred contact.
            Organisation.PrimaryContact = SelectedPrimaryContact?.Contact;
            Organisation.Active = Active;

            validationMessage = null;
            return true;
        }
    }
}
