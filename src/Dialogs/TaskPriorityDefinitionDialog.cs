/*
 * Builds a WPF dialog for adding or editing a task priority, made up of a name, a positive
 * whole-number value and an optional hex text colour. The constructor creates a private view model
 * from the optional starting values, makes it the DataContext, and binds three text boxes and a
 * colour swatch to it. The Pick... button opens a ColorPickerDialog and writes the chosen colour
 * back into the view model, which refreshes the swatch. The view model's TryAccept checks the
 * inputs and normalizes them; it is the only place PriorityValue is set, so that value stays 0
 * until an accept succeeds.
 */
using ProjectManager.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ProjectManager.Dialogs;

public sealed class TaskPriorityDefinitionDialog : Window
{
    private readonly TaskPriorityDefinitionDialogViewModel _viewModel;

    public TaskPriorityDefinitionDialog(string? name = null, int? value = null, string? color = null)
    {
        // The title depends only on the name, so passing just a value or a colour still opens the
        // dialog in Add mode.
        Title = string.IsNullOrWhiteSpace(name) ? "Add Task Priority" : "Edit Task Priority";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 560, 330);

        _viewModel = new TaskPriorityDefinitionDialogViewModel(name, value, color);
        // All the bindings below resolve their paths against this view model, including the
        // preview swatch's brushes.
        DataContext = _viewModel;

        var priorityNameTextBox = DialogLayout.BoundTextBox(nameof(TaskPriorityDefinitionDialogViewModel.PriorityName));
        // The value is bound as raw text so any typed string is kept and only checked on accept,
        // instead of being converted to int by the binding.
        var priorityValueTextBox = DialogLayout.BoundTextBox(nameof(TaskPriorityDefinitionDialogViewModel.PriorityValueText));
        var priorityColorTextBox = DialogLayout.BoundTextBox(nameof(TaskPriorityDefinitionDialogViewModel.PriorityColor));
        priorityNameTextBox.Width = 320;
        priorityNameTextBox.HorizontalAlignment = HorizontalAlignment.Left;
        priorityValueTextBox.Width = 96;
        priorityValueTextBox.HorizontalAlignment = HorizontalAlignment.Left;
        priorityColorTextBox.Width = 110;
        priorityColorTextBox.HorizontalAlignment = HorizontalAlignment.Left;

        // These starting brushes are replaced by the two bindings below, which read the preview
        // state the view model worked out in its constructor.
        var colorPreview = new Border
        {
            Width = 34,
            Height = 34,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gainsboro,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        colorPreview.SetBinding(Border.BackgroundProperty, new Binding(nameof(TaskPriorityDefinitionDialogViewModel.PreviewBrush)));
        colorPreview.SetBinding(Border.BorderBrushProperty, new Binding(nameof(TaskPriorityDefinitionDialogViewModel.PreviewBorderBrush)));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Priority Name", priorityNameTextBox);
        DialogLayout.AddRow(grid, "Priority Value", priorityValueTextBox);
        DialogLayout.AddRow(grid, "Text Colour", CreateColorPickerRow(priorityColorTextBox, colorPreview));

        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };
        var saveButton = DialogLayout.SaveButton(this, _viewModel, "Save");

        Content = DialogLayout.Wrap(grid, cancelButton, saveButton);
    }

    /// <summary>
    /// Name and colour reflect the current edits, but they are trimmed and normalized only after a
    /// successful TryAccept; PriorityValue is 0 until then.
    /// </summary>
    public string PriorityName => _viewModel.PriorityName;

    public int PriorityValue => _viewModel.PriorityValue;

    public string PriorityColor => _viewModel.PriorityColor;

    /// <summary>
    /// Places the colour text box, the swatch and the Pick button in three auto-width columns; the
    /// swatch and the button each get an 8-pixel left margin for spacing.
    /// </summary>
    private Grid CreateColorPickerRow(TextBox colorBox, Border colorPreview)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(colorBox, 0);
        grid.Children.Add(colorBox);

        colorPreview.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(colorPreview, 1);
        grid.Children.Add(colorPreview);

        var pickButton = new Button
        {
            Content = "Pick...",
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 78
        };
        DialogLayout.ApplyButtonStyle(pickButton, false);
        pickButton.Click += (_, _) => OpenColorPicker();
        Grid.SetColumn(pickButton, 2);
        grid.Children.Add(pickButton);

        return grid;
    }

    private void OpenColorPicker()
    {
        // The picker starts from the current colour text, which may not yet have been validated.
        var dialog = new ColorPickerDialog(_viewModel.PriorityColor)
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so only an explicit true applies the choice;
        // cancelling or closing leaves the colour unchanged.
        if (dialog.ShowDialog() == true)
        {
            // Assigning through the property runs the setter, which updates the preview brushes.
            _viewModel.PriorityColor = dialog.SelectedColor;
        }
    }

    private sealed class TaskPriorityDefinitionDialogViewModel : DialogViewModelBase
    {
        private string _priorityName;
        private string _priorityValueText;
        private string _priorityColor;
        /// <summary>
        /// These defaults are the "no colour" preview: a transparent fill with a grey outline.
        /// </summary>
        private Brush _previewBrush = Brushes.Transparent;
        private Brush _previewBorderBrush = Brushes.Gainsboro;

        public TaskPriorityDefinitionDialogViewModel(string? name, int? value, string? color)
        {
            _priorityName = name ?? string.Empty;
            // A missing value becomes empty text, so a new priority starts with a blank box; a
            // value of 5 becomes "5".
            _priorityValueText = value?.ToString() ?? string.Empty;
            // The colour is normalized at construction so the starting text matches what an accept
            // would store.
            _priorityColor = TaskPriorityColor.Normalize(color);
            UpdateColorPreview();
        }

        public string PriorityName
        {
            get => _priorityName;
            set => SetProperty(ref _priorityName, value);
        }

        public string PriorityValueText
        {
            get => _priorityValueText;
            set => SetProperty(ref _priorityValueText, value);
        }

        /// <summary>
        /// This is not bound to any control; it holds the parsed number and is set only by
        /// TryAccept.
        /// </summary>
        public int PriorityValue { get; private set; }

        public string PriorityColor
        {
            get => _priorityColor;
            set
            {
                // The preview is rebuilt only when SetProperty reports that the text actually
                // changed.
                if (SetProperty(ref _priorityColor, value))
                {
                    UpdateColorPreview();
                }
            }
        }

        public Brush PreviewBrush
        {
            get => _previewBrush;
            private set => SetProperty(ref _previewBrush, value);
        }

        public Brush PreviewBorderBrush
        {
            get => _previewBorderBrush;
            private set => SetProperty(ref _previewBorderBrush, value);
        }

        /// <summary>
        /// The checks run in order: name, then value, then colour. The first failure returns its
        /// message and changes nothing. For example, "0", "-3" or "1.5" fail the value check, and
        /// "12" passes.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (string.IsNullOrWhiteSpace(PriorityName))
            {
                validationMessage = "Priority name is required.";
                return false;
            }

            if (!int.TryParse(PriorityValueText, out var priorityValue) || priorityValue <= 0)
            {
                validationMessage = "Priority value must be a whole number greater than 0.";
                return false;
            }

            if (!TaskPriorityColor.IsValidOrEmpty(PriorityColor))
            {
                validationMessage = "Text colour must be a hex value such as #DC2626 or #FFDC2626.";
                return false;
            }

            // Values are written back only after every check passes. These assignments go through
            // the property setters, so the bound boxes show the trimmed and normalized text.
            PriorityName = PriorityName.Trim();
            PriorityValue = priorityValue;
            // If normalizing changes the colour text, the setter rebuilds the preview to match.
            PriorityColor = TaskPriorityColor.Normalize(PriorityColor);
            validationMessage = null;
            return true;
        }

        /// <summary>
        /// The text is normalized before it is tested. An empty result means "no colour" and gets
        /// the outlined, transparent swatch; anything else is parsed with ColorConverter.
        /// </summary>
        private void UpdateColorPreview()
        {
            var normalizedColor = TaskPriorityColor.Normalize(PriorityColor);
            if (normalizedColor.Length == 0)
            {
                PreviewBrush = Brushes.Transparent;
                PreviewBorderBrush = Brushes.Gainsboro;
                return;
            }

            try
            {
                // A parsed colour fills the swatch, and the outline is hidden because the fill
                // already shows the colour.
                PreviewBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(normalizedColor)!);
                PreviewBorderBrush = Brushes.Transparent;
            }
            catch (FormatException)
            {
                // Text that ColorConverter cannot parse falls back to the empty swatch instead of
                // letting the exception escape while the user is still typing.
                PreviewBrush = Brushes.Transparent;
                PreviewBorderBrush = Brushes.Gainsboro;
            }
        }
    }
}
