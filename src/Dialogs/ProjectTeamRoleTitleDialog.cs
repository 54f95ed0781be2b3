/*
 * Shows a small modal form for entering or changing a single team role title. A private view model
 * holds the text, which is bound two-way to a text box. Saving runs the view model's TryAccept,
 * which rejects a blank title and trims the stored value. The caller then reads the result from
 * RoleTitle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

public sealed class ProjectTeamRoleTitleDialog : Window
{
    private readonly ProjectTeamRoleTitleDialogViewModel _viewModel;

    /// <summary>
    /// A null or blank roleTitle means adding, and the window title is chosen from that.
    /// </summary>
    public ProjectTeamRoleTitleDialog(string? roleTitle = null)
    {
        Title = string.IsNullOrWhiteSpace(roleTitle) ? "Add Team Role Title" : "Edit Team Role Title";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 560, height: 240);

        _viewModel = new ProjectTeamRoleTitleDialogViewModel(roleTitle);
        DataContext = _viewModel;

        var roleTitleTextBox = DialogLayout.BoundTextBox(nameof(ProjectTeamRoleTitleDialogViewModel.RoleTitle), BindingMode.TwoWay);
        roleTitleTextBox.Width = 320;
        roleTitleTextBox.HorizontalAlignment = HorizontalAlignment.Left;

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Role Title", roleTitleTextBox);

        var acceptButton = DialogLayout.SaveButton(this, _viewModel, "Save");
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };
        Content = DialogLayout.Wrap(grid, cancelButton, acceptButton);
    }

    /// <summary>
    /// After a successful save this value is already trimmed.
    /// </summary>
    public string RoleTitle => _viewModel.RoleTitle;

    private sealed class ProjectTeamRoleTitleDialogViewModel : DialogViewModelBase
    {
        private string _roleTitle;

        public ProjectTeamRoleTitleDialogViewModel(string? roleTitle)
        {
            // Null becomes an empty string so that RoleTitle is never null.
            _roleTitle = roleTitle ?? string.Empty;
        }

        public string RoleTitle
        {
            get => _roleTitle;
            set => SetProperty(ref _roleTitle, value);
        }

        protected override bool TryAccept(out string? validationMessage)
        {
            // Whitespace-only input counts as blank and leaves the text unchanged.
            if (string.IsNullOrWhiteSpace(RoleTitle))
            {
                validationMessage = "Role title is required.";
                return false;
            }

            // The value is written back through the setter, so the text box also shows the trimmed
            // title.
            RoleTitle = RoleTitle.Trim();
            validationMessage = null;
            return true;
        }
    }
}
