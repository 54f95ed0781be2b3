/*
 * Shows a small modal window with one name field for adding or editing a programme, and the caller
 * reads the result from Programme. A nested view model holds the typed name apart from the model,
 * so the programme is changed only when TryAccept succeeds. With no programme given, a new one is
 * created up front and filled in on accept. DialogLayout.SaveButton is given both the window and
 * the view model.
 */
using ProjectManager.Models;
using System.Windows;
using System.Windows.Controls;

namespace ProjectManager.Dialogs;

public sealed class ProjectProgrammeDialog : Window
{
    private readonly ProjectProgrammeDialogViewModel _viewModel;

    public ProjectProgrammeDialog(ProjectProgramme? programme = null)
    {
        // A null argument means a new programme and picks the add title; any other value picks the
        // edit title.
        Title = programme == null ? "Add Programme" : "Edit Programme";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 600, height: 220);

        _viewModel = new ProjectProgrammeDialogViewModel(programme);
        DataContext = _viewModel;

        var name = DialogLayout.BoundTextBox(
            nameof(ProjectProgrammeDialogViewModel.Name));
        name.Width = 360;
        name.HorizontalAlignment = HorizontalAlignment.Left;

        // Two columns: the first sized to its content, the second taking all remaining width.
        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        DialogLayout.AddRow(grid, "Name", name);

        var save = DialogLayout.SaveButton(this, _viewModel);
        // IsCancel lets Esc trigger this button, and in a modal window it closes with a false
        // dialog result, so the programme is not touched.
        var cancel = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };

        Content = DialogLayout.WrapWithoutScroll(grid, cancel, save);
        // Focus waits for Loaded because the text box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => name.Focus();
    }

    public ProjectProgramme Programme => _viewModel.Programme;

    private sealed class ProjectProgrammeDialogViewModel : DialogViewModelBase
    {
        private readonly ProjectProgramme _programme;
        private string _name;

        public ProjectProgrammeDialogViewModel(ProjectProgramme? programme)
        {
            // When editing, the caller's own instance is kept, so the accepted name is written
            // into that same object rather than into a copy.
            _programme = programme ?? new ProjectProgramme();
            _name = programme?.Name ?? string.Empty;
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public ProjectProgramme Programme => _programme;

        protected override bool TryAccept(out string? validationMessage)
        {
            // Whitespace-only names count as empty: a name of three spaces is rejected, while "
            // Alpha " is stored as "Alpha".
            if (string.IsNullOrWhiteSpace(Name))
            {
                validationMessage = "Programme name is required.";
                return false;
            }

            Programme.Name = Name.Trim();
            validationMessage = null;
            return true;
        }
    }
}
