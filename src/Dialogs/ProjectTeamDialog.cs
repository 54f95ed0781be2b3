/*
 * Shows a read-only table of a project's team members, with a Close button. Each member becomes a
 * flat row of role, contact name, organisation, email, phone and the allocation-email flag. The
 * organisation comes from a contact-Id lookup built from the supplied organisations. Rows are
 * sorted by role and then by contact display name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ProjectManager.Models;

namespace ProjectManager.Dialogs
{
    public sealed class ProjectTeamDialog : Window
    {
        public ProjectTeamDialog(Project project, IEnumerable<Organisation> organisations)
        {
            Title = $"Project Team - {project.Name}";
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DialogLayout.ApplyWindowChrome(this);

            DialogLayout.ConfigureDialog(this, 920, 460);
            // Maps each contact Id to its organisation's name. ToDictionary throws if the same
            // contact Id appears under two organisations.
            var organisationByContactId = organisations
                .SelectMany(organisation => organisation.Contacts.Select(contact => new { contact.Id, organisation.Name }))
                .ToDictionary(item => item.Id, item => item.Name);

            // Members without a contact still produce a row, with blank contact fields. Their null
            // display name sorts ahead of named members within the same role.
            var rows = project.TeamMembers
                .OrderBy(member => member.RoleTitle)
                .ThenBy(member => member.Contact?.DisplayName)
                .Select(member => new TeamMemberRow(
                    member.RoleTitle,
                    member.Contact?.DisplayName ?? string.Empty,
                    member.Contact != null && organisationByContactId.TryGetValue(member.Contact.Id, out var name)
                        ? name
                        : string.Empty,
                    member.Contact?.Email ?? string.Empty,
                    member.Contact?.Phone ?? string.Empty,
                    member.SendTaskAllocationEmails))
                .ToList();

            // IsReadOnly also makes the checkbox column display-only, so the allocation flag
            // cannot be edited here.
            var grid = new DataGrid
            {
                ItemsSource = rows,
                AutoGenerateColumns = false,
                MinHeight = 260,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                IsReadOnly = true
            };

            grid.Columns.Add(CreateColumn("Role", nameof(TeamMemberRow.Role), 180));
            grid.Columns.Add(CreateColumn("Name", nameof(TeamMemberRow.Name), 180));
            grid.Columns.Add(CreateColumn("Organisation", nameof(TeamMemberRow.Organisation), 190));
            grid.Columns.Add(CreateColumn("Email", nameof(TeamMemberRow.Email), 190));
            grid.Columns.Add(CreateColumn("Phone", nameof(TeamMemberRow.Phone), 140));
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Allocation Email",
                Binding = new Binding(nameof(TeamMemberRow.SendTaskAllocationEmails)),
                Width = new DataGridLength(115)
            });

            // The data grid is hosted in a plain Grid before wrapping, and Close is the only
            // button.
            var content = new Grid();
            content.Children.Add(grid);
            Content = DialogLayout.WrapWithoutScroll(content, new Button { Content = "Close", IsCancel = true });
        }

        /// <summary>
        /// Builds a one-way text column at a fixed pixel width, bound by property name to
        /// TeamMemberRow.
        /// </summary>
        private static DataGridTextColumn CreateColumn(string header, string propertyName, double width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(propertyName),
                Width = new DataGridLength(width)
            };
        }

        /// <summary>
        /// Rows are snapshots copied when the dialog is built. Later changes to team members do not
        /// appear until the dialog is reopened.
        /// </summary>
        private sealed record TeamMemberRow(string Role, string Name, string Organisation, string Email, string Phone, bool SendTaskAllocationEmails);
    }
}
