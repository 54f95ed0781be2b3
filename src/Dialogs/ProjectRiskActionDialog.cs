/*
 * Provides a modal form for adding or editing one dated action of a risk, with a date, a required
 * description and free-text comments. Input is held in the nested view model's own fields and
 * copied into the RiskAction model only when TryAccept passes both checks, so rejected input never
 * reaches the model. When no action is passed, the view model creates a new one and the date
 * starts as today. Callers read the result from RiskAction after the dialog closes.
 */
using ProjectManager.Models;
using System.Windows;
using System.Windows.Controls;

namespace ProjectManager.Dialogs;

public sealed class ProjectRiskActionDialog : Window
{
    private readonly ProjectRiskActionDialogViewModel _viewModel;

    public ProjectRiskActionDialog(ProjectRiskAction? action = null)
    {
        Title = action == null ? "Add Risk Action" : "Edit Risk Action";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 720, height: 420);

        _viewModel = new ProjectRiskActionDialogViewModel(action);
        DataContext = _viewModel;

        var date = DialogLayout.BoundDatePicker(nameof(ProjectRiskActionDialogViewModel.Date));
        var description = DialogLayout.BoundTextBox(nameof(ProjectRiskActionDialogViewModel.Description));
        // AcceptsReturn and wrapping make this a multi-line box where Enter adds a line break, and
        // the scroll bar appears only once the text exceeds the visible height.
        description.AcceptsReturn = true;
        description.TextWrapping = TextWrapping.Wrap;
        description.MinHeight = 100;
        description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // Comments use the same multi-line setup with a taller minimum height.
        var comments = DialogLayout.BoundTextBox(nameof(ProjectRiskActionDialogViewModel.Comments));
        comments.AcceptsReturn = true;
        comments.TextWrapping = TextWrapping.Wrap;
        comments.MinHeight = 120;
        comments.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Date", date);
        DialogLayout.AddRow(grid, "Description", description);
        DialogLayout.AddRow(grid, "Comments", comments);

        var save = DialogLayout.SaveButton(this, _viewModel);
        var cancel = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    public ProjectRiskAction RiskAction => _viewModel.RiskAction;

    private sealed class ProjectRiskActionDialogViewModel : DialogViewModelBase
    {
        private readonly ProjectRiskAction _riskAction;
        private DateTime? _date;
        private string _description;
        private string _comments;

        public ProjectRiskActionDialogViewModel(ProjectRiskAction? action)
        {
            _riskAction = action ?? new ProjectRiskAction();
            // With no action given, action?.Date is null, which equals default here, so a new
            // action starts on today's date; an existing action with a set date keeps it.
            _date = action?.Date == default ? DateTime.Today : action?.Date;
            _description = action?.Description ?? string.Empty;
            _comments = action?.Comments ?? string.Empty;
        }

        public ProjectRiskAction RiskAction => _riskAction;

        public DateTime? Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string Comments
        {
            get => _comments;
            set => SetProperty(ref _comments, value);
        }

        /// <summary>
        /// Checks run in order, date first, so a form missing both the date and the description
        /// reports only the date message.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (!Date.HasValue)
            {
                validationMessage = "Action date is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Description))
            {
                validationMessage = "Action description is required.";
                return false;
            }

            // Date.Value cannot throw here because the HasValue check above returns early
            // otherwise.
            RiskAction.Date = Date.Value;
            RiskAction.Description = Description.Trim();
            // Comments are optional and go through the base class's Clean, while the description
            // is required and trimmed.
            RiskAction.Comments = Clean(Comments);
            validationMessage = null;
            return true;
        }
    }
}
