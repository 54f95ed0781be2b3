/*
 * Shows a modal form for adding or editing a project team member, where the user picks a role
 * title, an organisation, one of that organisation's contacts and whether task allocation emails
 * are sent. The window builds controls bound to a private view model, and the view model fills the
 * three pick lists from the data passed in. Changing the organisation rebuilds the contact list. A
 * successful TryAccept leaves a new ProjectTeamMember in TeamMember, and the caller reads it
 * through the window's TeamMember property.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

/// <summary>
/// Each combo box and the check box binds by property name to the view model set as DataContext, so
/// renaming a view model property means changing the nameof argument here too.
/// </summary>
public sealed class ProjectTeamMemberDialog : Window
{
    private readonly ProjectTeamMemberDialogViewModel _viewModel;

    public ProjectTeamMemberDialog(
        IEnumerable<Organisation> organisations,
        IEnumerable<string> roleTitles,
        Organisation? defaultOrganisation = null,
        ProjectTeamMember? teamMember = null)
    {
        Title = teamMember is null ? "Add Team Member" : "Edit Team Member";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 720, height: 420);

        // The view model must exist before the controls are bound, because it also becomes the
        // DataContext they resolve against.
        _viewModel = new ProjectTeamMemberDialogViewModel(organisations, roleTitles, defaultOrganisation, teamMember);
        DataContext = _viewModel;

        var roleTitleComboBox = DialogLayout.BoundComboBox(nameof(ProjectTeamMemberDialogViewModel.RoleTitles), nameof(ProjectTeamMemberDialogViewModel.SelectedRoleTitle));
        var organisationComboBox = DialogLayout.BoundComboBox(nameof(ProjectTeamMemberDialogViewModel.Organisations), nameof(ProjectTeamMemberDialogViewModel.SelectedOrganisation), nameof(Organisation.Name));
        var contactComboBox = DialogLayout.BoundComboBox(nameof(ProjectTeamMemberDialogViewModel.ContactOptions), nameof(ProjectTeamMemberDialogViewModel.SelectedContactOption), nameof(ContactOption.DisplayName));
        var sendTaskEmailsCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTeamMemberDialogViewModel.SendTaskAllocationEmails));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Role Title", roleTitleComboBox);
        DialogLayout.AddRow(grid, "Organisation", organisationComboBox);
        DialogLayout.AddRow(grid, "Contact", contactComboBox);
        DialogLayout.AddRow(grid, "Notification Emails", sendTaskEmailsCheckBox);

        var acceptButton = DialogLayout.SaveButton(this, _viewModel, "Save");
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };
        Content = DialogLayout.Wrap(grid, cancelButton, acceptButton);
    }

    /// <summary>
    /// Holds a fresh ProjectTeamMember built by TryAccept after a save passes validation, and the
    /// view model's own default instance before that.
    /// </summary>
    public ProjectTeamMember? TeamMember => _viewModel.TeamMember;

    /// <summary>
    /// Drops blank titles, merges duplicates ignoring case and sorts the rest. For example, "Lead",
    /// "lead" and " " give just "Lead".
    /// </summary>
    private static List<string> BuildRoleTitles(IEnumerable<string> roleTitles, string? selectedRoleTitle)
    {
        var result = roleTitles
            .Where(roleTitle => !string.IsNullOrWhiteSpace(roleTitle))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(roleTitle => roleTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The member's current title is appended after the sorted titles when it isn't in the
        // list, so editing never loses a title that has since left the catalogue.
        if (!string.IsNullOrWhiteSpace(selectedRoleTitle) &&
            !result.Contains(selectedRoleTitle, StringComparer.CurrentCultureIgnoreCase))
        {
            result.Add(selectedRoleTitle);
        }

        // The catalogue defaults are used only when no usable title was supplied and the member
        // has no title either.
        return result.Count > 0 ? result : [.. ProjectTeamRoleCatalog.DefaultRoleTitles];
    }

    /// <summary>
    /// Lists the active contacts of the given organisation by display name. A null organisation
    /// yields an empty list before the fallbacks below.
    /// </summary>
    private static List<ContactOption> BuildContactOptions(Organisation? organisation, Contact? selectedContact)
    {
        // The contact being edited is kept even if it is inactive.
        var result = (organisation?.Contacts ?? [])
            .Where(contact => contact.Active || contact.Id == selectedContact?.Id)
            .OrderBy(contact => contact.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(contact => new ContactOption(contact, FormatContactOptionDisplayName(contact)))
            .ToList();

        // When the edited contact doesn't belong to the chosen organisation, it is put first and
        // marked unavailable, so switching organisation still leaves it selectable.
        if (selectedContact is not null && result.All(option => option.Contact?.Id != selectedContact.Id))
        {
            result.Insert(0, new ContactOption(selectedContact, FormatContactOptionDisplayName(selectedContact) + " (Unavailable contact)"));
        }

        if (result.Count == 0)
        {
            // This placeholder has a null Contact, so TryAccept rejects it with "Select a
            // contact."
            result.Add(new ContactOption(null, "(No contacts available)"));
        }

        return result;
    }

    /// <summary>
    /// Adds the contact's Name in brackets only when it is not blank and differs from DisplayName
    /// ignoring case. For example, DisplayName "Finance" with Name "Accounts Team" gives "Finance
    /// (Accounts Team)".
    /// </summary>
    internal static string FormatContactOptionDisplayName(Contact contact)
        => string.IsNullOrWhiteSpace(contact.Name) || string.Equals(contact.DisplayName, contact.Name, StringComparison.CurrentCultureIgnoreCase)
            ? contact.DisplayName
            : $"{contact.DisplayName} ({contact.Name})";

    private sealed record ContactOption(Contact? Contact, string DisplayName);

    private sealed class ProjectTeamMemberDialogViewModel : DialogViewModelBase
    {
        private readonly ProjectTeamMember? _existingTeamMember;
        private readonly Contact? _initialContact;
        private Organisation? _selectedOrganisation;
        private ContactOption? _selectedContactOption;
        private string? _selectedRoleTitle;
        private bool _sendTaskAllocationEmails;

        public ProjectTeamMemberDialogViewModel(
            IEnumerable<Organisation> organisations,
            IEnumerable<string> roleTitles,
            Organisation? defaultOrganisation,
            ProjectTeamMember? teamMember)
        {
            _existingTeamMember = teamMember;
            _initialContact = teamMember?.Contact;

            // Inactive organisations are hidden unless they contain the contact of the member
            // being edited.
            Organisations = new ObservableCollection<Organisation>(
                organisations
                    .Where(organisation => organisation.Active || organisation.Contacts.Any(contact => contact.Id == teamMember?.Contact?.Id))
                    .OrderBy(organisation => organisation.Name, StringComparer.CurrentCultureIgnoreCase));

            RoleTitles = new ObservableCollection<string>(BuildRoleTitles(roleTitles, teamMember?.RoleTitle));
            ContactOptions = new ObservableCollection<ContactOption>();
            // Picks the member's title ignoring case, otherwise the first title. BuildRoleTitles
            // has already added a non-blank existing title, so that title is always found.
            _selectedRoleTitle = RoleTitles.FirstOrDefault(role => string.Equals(role, teamMember?.RoleTitle, StringComparison.CurrentCultureIgnoreCase))
                ?? RoleTitles.FirstOrDefault();
            // This has to come after Organisations is filled, because the lookup searches that
            // collection.
            _selectedOrganisation = ResolveInitialOrganisation(defaultOrganisation, teamMember?.Contact);
            // A new member defaults to receiving task allocation emails.
            _sendTaskAllocationEmails = teamMember?.SendTaskAllocationEmails ?? true;

            // The backing fields above are set directly, so the SelectedOrganisation setter does
            // not run yet. This one call fills the contacts for the initial organisation.
            RefreshContacts();
        }

        public ObservableCollection<Organisation> Organisations { get; }
        public ObservableCollection<string> RoleTitles { get; }
        public ObservableCollection<ContactOption> ContactOptions { get; }

        public string? SelectedRoleTitle
        {
            get => _selectedRoleTitle;
            set => SetProperty(ref _selectedRoleTitle, value);
        }

        public Organisation? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set
            {
                // The contact list is rebuilt only when SetProperty reports that the organisation
                // actually changed.
                if (SetProperty(ref _selectedOrganisation, value))
                {
                    RefreshContacts();
                }
            }
        }

        public ContactOption? SelectedContactOption
        {
            get => _selectedContactOption;
            set => SetProperty(ref _selectedContactOption, value);
        }

        public bool SendTaskAllocationEmails
        {
            get => _sendTaskAllocationEmails;
            set => SetProperty(ref _sendTaskAllocationEmails, value);
        }

        public ProjectTeamMember? TeamMember { get; private set; } = new ProjectTeamMember();

        protected override bool TryAccept(out string? validationMessage)
        {
            // The title is trimmed before it is checked and stored, so a title of only spaces
            // fails validation.
            var title = SelectedRoleTitle?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(title))
            {
                validationMessage = "Select a role title.";
                return false;
            }

            var contact = SelectedContactOption?.Contact;
            if (contact is null)
            {
                validationMessage = "Select a contact.";
                return false;
            }

            // An edit copies Id and Project from the original into a new object and leaves the
            // original instance untouched.
            TeamMember = _existingTeamMember is null
                ? new ProjectTeamMember
                {
                    RoleTitle = title,
                    Contact = contact,
                    SendTaskAllocationEmails = SendTaskAllocationEmails
                }
                : new ProjectTeamMember
                {
                    Id = _existingTeamMember.Id,
                    Project = _existingTeamMember.Project,
                    RoleTitle = title,
                    Contact = contact,
                    SendTaskAllocationEmails = SendTaskAllocationEmails
                };

            validationMessage = null;
            return true;
        }

        /// <summary>
        /// Prefers the organisation that holds the edited contact, then the default, then the first
        /// listed organisation.
        /// </summary>
        private Organisation? ResolveInitialOrganisation(Organisation? defaultOrganisation, Contact? selectedContact)
        {
            if (selectedContact is not null)
            {
                return Organisations.FirstOrDefault(organisation => organisation.Contacts.Any(contact => contact.Id == selectedContact.Id))
                    ?? defaultOrganisation
                    ?? Organisations.FirstOrDefault();
            }

            if (defaultOrganisation is not null)
            {
                // Matches by Id so that the instance returned is the one held in Organisations.
                return Organisations.FirstOrDefault(organisation => organisation.Id == defaultOrganisation.Id)
                    ?? Organisations.FirstOrDefault();
            }

            return Organisations.FirstOrDefault();
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it, so the bound combo
        /// box keeps the same items source.
        /// </summary>
        private void RefreshContacts()
        {
            ContactOptions.Clear();
            foreach (var option in BuildContactOptions(SelectedOrganisation, _initialContact))
            {
                ContactOptions.Add(option);
            }

            // Reselects the original contact whenever it is listed, which the unavailable entry
            // guarantees. Otherwise it takes the first option, which may be the placeholder.
            SelectedContactOption = ContactOptions.FirstOrDefault(option => option.Contact?.Id == _initialContact?.Id)
                ?? ContactOptions.FirstOrDefault();
        }

    }
}
