/*
 * Shows a dialog that explains how a task's start date was calculated. The constructor wraps the
 * task in a small view model that copies its name and calculation text once, putting a fixed
 * message in place of blank details. Two read-only text boxes with one-way bindings show this
 * text, and a single Close button dismisses the window.
 */
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

public sealed class TaskStartDateCalculationDialog : Window
{
    public TaskStartDateCalculationDialog(ProjectTask task)
    {
        // The view model has get-only properties and no change notification, so the dialog shows a
        // snapshot and later edits to the task do not appear.
        var viewModel = new TaskStartDateCalculationDialogViewModel(task);
        DataContext = viewModel;

        Title = "Start Date Calculation";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 640, 420);

        // One-way mode matches the get-only view model properties.
        var taskTextBox = DialogLayout.BoundTextBox(nameof(TaskStartDateCalculationDialogViewModel.TaskName), System.Windows.Data.BindingMode.OneWay);
        taskTextBox.IsReadOnly = true;

        var detailsTextBox = DialogLayout.BoundTextBox(nameof(TaskStartDateCalculationDialogViewModel.Details), System.Windows.Data.BindingMode.OneWay);
        detailsTextBox.IsReadOnly = true;
        // Long calculation text wraps and scrolls inside a box at least 240 pixels high.
        detailsTextBox.AcceptsReturn = true;
        detailsTextBox.TextWrapping = TextWrapping.Wrap;
        detailsTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        detailsTextBox.MinHeight = 240;

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Task", taskTextBox);
        DialogLayout.AddRow(grid, "Calculation", detailsTextBox);

        // Setting both IsCancel and IsDefault lets either Escape or Enter close the dialog.
        var closeButton = new Button
        {
            Content = "Close",
            IsCancel = true,
            IsDefault = true
        };
        DialogLayout.ApplyButtonStyle(closeButton, true);

        Content = DialogLayout.Wrap(grid, closeButton);
    }

    internal sealed class TaskStartDateCalculationDialogViewModel
    {
        public TaskStartDateCalculationDialogViewModel(ProjectTask task)
        {
            TaskName = task.Name;
            // Details that are only whitespace count as missing and are replaced by the fallback
            // message.
            Details = string.IsNullOrWhiteSpace(task.StartDateCalculationDetails)
                ? "No start date calculation is available for this task."
                : task.StartDateCalculationDetails;
        }

        public string TaskName { get; }

        public string Details { get; }
    }
}
