using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ProjectManager.Dialogs;

/// <summary>
/// Builds the controls and frame shared by the dialogs. Colours are the theme's brush keys taken
/// as dynamic resources, so a change of theme also restyles an open dialog.
/// </summary>
internal static class DialogLayout
{
    /// <summary>
    /// A row added by AddRow, so a caller can adjust its label.
    /// </summary>
    public sealed record Row(TextBlock Label, FrameworkElement Content);

    public static void ApplyWindowChrome(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "HeaderForegroundBrush");
    }

    /// <summary>
    /// The size is clamped to the work area, so a 980×920 dialog still fits a small screen.
    /// </summary>
    public static void ConfigureDialog(Window window, double width, double height)
    {
        window.Width = Math.Min(width, SystemParameters.WorkArea.Width);
        window.Height = Math.Min(height, SystemParameters.WorkArea.Height);
    }

    /// <summary>
    /// Two columns: labels sized to the longest, controls taking the rest.
    /// </summary>
    public static Grid CreateGrid()
    {
        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Appends an Auto row to any two-column grid: the label in column 0, the content in column 1.
    /// Content with no margin of its own gets the 12 gap below it that the label has.
    /// </summary>
    public static Row AddRow(Grid grid, string label, FrameworkElement content)
    {
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 12)
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MutedForegroundBrush");
        Grid.SetRow(text, row);
        grid.Children.Add(text);

        if (content.ReadLocalValue(FrameworkElement.MarginProperty) == DependencyProperty.UnsetValue)
        {
            content.Margin = new Thickness(0, 0, 0, 12);
        }

        Grid.SetRow(content, row);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return new Row(text, content);
    }

    public static void ApplyStyle(Control control)
    {
        control.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        control.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        control.SetResourceReference(Control.ForegroundProperty, "HeaderForegroundBrush");
    }

    public static void ApplyButtonStyle(Button button, bool isPrimary = true)
    {
        button.SetResourceReference(Control.BackgroundProperty, isPrimary ? "AccentBrush" : "SubtleSurfaceBackgroundBrush");
        button.SetResourceReference(Control.ForegroundProperty, isPrimary ? "AccentForegroundBrush" : "HeaderForegroundBrush");
        button.SetResourceReference(Control.BorderBrushProperty, isPrimary ? "AccentBrush" : "ControlBorderBrush");
    }

    public static TextBox TextBox(string? text)
    {
        var textBox = new TextBox { Text = text ?? string.Empty, VerticalContentAlignment = VerticalAlignment.Center };
        ApplyStyle(textBox);
        return textBox;
    }

    /// <summary>
    /// The source is updated on every keystroke, so Save sees text typed into the focused box.
    /// </summary>
    public static TextBox BoundTextBox(string path, BindingMode mode = BindingMode.TwoWay)
    {
        var textBox = TextBox(null);
        textBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, new Binding(path)
        {
            Mode = mode,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return textBox;
    }

    /// <summary>
    /// ItemsSource is the very instance passed in, so callers may cast it back.
    /// </summary>
    public static ComboBox ComboBox(IEnumerable items, object? selectedItem = null, string? displayMemberPath = null)
    {
        var comboBox = new ComboBox { DisplayMemberPath = displayMemberPath ?? string.Empty, ItemsSource = items, SelectedItem = selectedItem };
        ApplyStyle(comboBox);
        return comboBox;
    }

    public static ComboBox BoundComboBox(string itemsSourcePath, string selectedItemPath, string? displayMemberPath = null)
    {
        var comboBox = new ComboBox { DisplayMemberPath = displayMemberPath ?? string.Empty };
        ApplyStyle(comboBox);
        comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsSourcePath));
        comboBox.SetBinding(Selector.SelectedItemProperty, new Binding(selectedItemPath) { Mode = BindingMode.TwoWay });
        return comboBox;
    }

    public static CheckBox CheckBox(bool isChecked)
    {
        var checkBox = new CheckBox { IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center };
        ApplyStyle(checkBox);
        return checkBox;
    }

    public static CheckBox BoundCheckBox(string path)
    {
        var checkBox = CheckBox(false);
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    public static DatePicker DatePicker(DateTime? date)
    {
        var datePicker = new DatePicker { SelectedDate = date };
        ApplyStyle(datePicker);
        return datePicker;
    }

    public static DatePicker BoundDatePicker(string path)
    {
        var datePicker = DatePicker(null);
        datePicker.SetBinding(System.Windows.Controls.DatePicker.SelectedDateProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return datePicker;
    }

    /// <summary>
    /// The default button. A refused accept shows its message and keeps the dialog open; an
    /// accepted one closes it with DialogResult true.
    /// </summary>
    public static Button SaveButton(Window owner, DialogViewModelBase viewModel, string text = "Save")
    {
        var button = new Button { Content = text, IsDefault = true };
        ApplyButtonStyle(button);
        button.Click += (_, _) =>
        {
            if (!viewModel.Accept(out var validationMessage))
            {
                MessageBox.Show(owner, validationMessage);
                return;
            }

            owner.DialogResult = true;
        };
        return button;
    }

    /// <summary>
    /// The content scrolls vertically above a right-aligned row of the buttons, in the order given.
    /// </summary>
    public static FrameworkElement Wrap(FrameworkElement content, params Button[] buttons) =>
        WrapWithoutScroll(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, buttons);

    /// <summary>
    /// The content fills the space above the buttons, for content that scrolls itself. Buttons the
    /// caller left unstyled get the secondary style.
    /// </summary>
    public static FrameworkElement WrapWithoutScroll(FrameworkElement content, params Button[] buttons)
    {
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 12, 16, 16)
        };
        foreach (var button in buttons)
        {
            if (button.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
            {
                ApplyButtonStyle(button, isPrimary: false);
            }

            button.MinWidth = Math.Max(button.MinWidth, 88);
            button.Padding = new Thickness(12, 4, 12, 4);
            button.Margin = new Thickness(8, 0, 0, 0);
            buttonRow.Children.Add(button);
        }

        var body = new Border { Child = content, BorderThickness = new Thickness(0, 0, 0, 1) };
        body.SetResourceReference(Border.BackgroundProperty, "SurfaceBackgroundBrush");
        body.SetResourceReference(Border.BorderBrushProperty, "SurfaceBorderBrush");

        var root = new DockPanel();
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        root.Children.Add(buttonRow);
        root.Children.Add(body);
        return root;
    }
}
