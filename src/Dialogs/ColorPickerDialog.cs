/*
 * Lets the user pick a text colour with RGB sliders, a hex box or preset swatches, or clear it
 * altogether. All three inputs feed one nested view model that keeps the sliders, hex text and
 * preview brushes in step. A slider change rebuilds the colour and rewrites the hex; a valid hex
 * entry moves the sliders but leaves the typed text alone; an unparsable hex shows an empty
 * preview with a grey border. A shared _isUpdating flag stops these updates from setting each
 * other off. Saving normalises the hex into SelectedColor, while No Colour empties it and closes
 * the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

public sealed class ColorPickerDialog : Window
{
    private readonly ColorPickerDialogViewModel _viewModel;
    /// <summary>
    /// Each entry is parsed with ParseColor and unwrapped with !.Value when the swatches are built,
    /// so every entry must be text ParseColor accepts, or building the panel throws.
    /// </summary>
    private static readonly string[] PresetColors =
    {
        "#6B7280",
        "#2563EB",
        "#0F766E",
        "#16A34A",
        "#D97706",
        "#DC2626",
        "#7F1D1D",
        "#7C3AED",
        "#C026D3",
        "#111827"
    };

    public ColorPickerDialog(string? initialColor = null)
    {
        Title = "Pick Text Colour";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 760, height: 660);

        // A null or unparsable initialColor falls back to a fixed RGB value inside the view model.
        _viewModel = new ColorPickerDialogViewModel(initialColor);
        DataContext = _viewModel;

        var redSlider = CreateSlider(nameof(ColorPickerDialogViewModel.Red));
        var greenSlider = CreateSlider(nameof(ColorPickerDialogViewModel.Green));
        var blueSlider = CreateSlider(nameof(ColorPickerDialogViewModel.Blue));

        var hexBox = DialogLayout.BoundTextBox(nameof(ColorPickerDialogViewModel.Hex));

        var preview = new Border
        {
            Width = 76,
            Height = 48,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gainsboro,
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The BorderBrush binding replaces the Gainsboro set in the initializer, so the border
        // follows PreviewBorderBrush: transparent for a valid colour, Gainsboro while the hex text
        // cannot be parsed.
        preview.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(ColorPickerDialogViewModel.PreviewBrush)));
        preview.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(ColorPickerDialogViewModel.PreviewBorderBrush)));

        var grid = CreateColorPickerGrid();
        DialogLayout.AddRow(grid, "Preview", preview);
        DialogLayout.AddRow(grid, "Hex", hexBox);
        DialogLayout.AddRow(grid, "Red", CreateSliderRow(redSlider));
        DialogLayout.AddRow(grid, "Green", CreateSliderRow(greenSlider));
        DialogLayout.AddRow(grid, "Blue", CreateSliderRow(blueSlider));
        DialogLayout.AddRow(grid, "Presets", CreatePresetPanel());

        var noColorButton = new Button { Content = "No Colour" };
        DialogLayout.ApplyButtonStyle(noColorButton);
        // Clears SelectedColor and sets a true result, which closes a modal window, without
        // running TryAccept, so callers see success with an empty colour.
        noColorButton.Click += (_, _) =>
        {
            _viewModel.Clear();
            DialogResult = true;
        };

        var save = DialogLayout.SaveButton(this, _viewModel, "Use Colour");
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, noColorButton, cancel, save);
    }

    /// <summary>
    /// Empty both after No Colour and when nothing was accepted, so callers need the dialog result
    /// to tell a cleared colour from a cancelled dialog.
    /// </summary>
    public string? SelectedColor => _viewModel.SelectedColor;

    private static Grid CreateColorPickerGrid()
    {
        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        // The label column is fixed at 110; the content column takes the rest of the width but
        // never shrinks below 420, which leaves room for each slider and its value readout.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 420 });
        return grid;
    }

    private static Slider CreateSlider(string propertyName)
    {
        // The 0–255 range with snapping to every whole tick keeps each channel a whole byte value,
        // which UpdateFromSliders relies on when it casts to byte.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 255,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // TwoWay binding with a PropertyChanged trigger pushes every drag step into the view model
        // at once, so the preview and hex follow the slider live.
        slider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new System.Windows.Data.Binding(propertyName)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return slider;
    }

    private static Grid CreateSliderRow(Slider slider)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        Grid.SetColumn(slider, 0);
        grid.Children.Add(slider);

        var valueText = new TextBlock
        {
            Width = 44,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        // Binds straight to the slider's Value rather than to the view model; the {0:0} format
        // shows the value with no decimal places.
        valueText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value")
        {
            Source = slider,
            StringFormat = "{0:0}"
        });
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);

        return grid;
    }

    /// <summary>
    /// An instance method because each swatch's click handler captures _viewModel. A click calls
    /// SetColor, which moves the sliders and rewrites the hex in one guarded pass.
    /// </summary>
    private WrapPanel CreatePresetPanel()
    {
        var panel = new WrapPanel();
        foreach (var color in PresetColors)
        {
            var swatch = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0),
                ToolTip = color,
                Content = new Border
                {
                    Width = 20,
                    Height = 20,
                    Background = new SolidColorBrush(ColorPickerDialogViewModel.ParseColor(color)!.Value),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(3)
                }
            };
            DialogLayout.ApplyButtonStyle(swatch);
            swatch.Click += (_, _) => _viewModel.SetColor(ColorPickerDialogViewModel.ParseColor(color)!.Value);
            panel.Children.Add(swatch);
        }

        return panel;
    }

    private sealed class ColorPickerDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// True only while SetColor runs; it makes UpdateFromSliders and UpdateFromHex return
        /// early, so SetColor's own writes to Red, Green, Blue and Hex do not call back into
        /// SetColor.
        /// </summary>
        private bool _isUpdating;
        private double _red;
        private double _green;
        private double _blue;
        private string _hex;
        private System.Windows.Media.Brush _previewBrush;
        private System.Windows.Media.Brush _previewBorderBrush = Brushes.Transparent;

        public ColorPickerDialogViewModel(string? initialColor)
        {
            var color = ParseColor(initialColor) ?? Color.FromRgb(31, 41, 55);
            _red = color.R;
            _green = color.G;
            _blue = color.B;
            _hex = FormatRgb(color);
            _previewBrush = new SolidColorBrush(color);
        }

        public string? SelectedColor { get; private set; } = string.Empty;

        public double Red
        {
            get => _red;
            set
            {
                // The rebuild runs only when SetProperty returns true, and UpdateFromSliders reads
                // all three channels.
                if (SetProperty(ref _red, value))
                {
                    UpdateFromSliders();
                }
            }
        }

        public double Green
        {
            get => _green;
            set
            {
                if (SetProperty(ref _green, value))
                {
                    UpdateFromSliders();
                }
            }
        }

        public double Blue
        {
            get => _blue;
            set
            {
                if (SetProperty(ref _blue, value))
                {
                    UpdateFromSliders();
                }
            }
        }

        public string Hex
        {
            get => _hex;
            set
            {
                if (SetProperty(ref _hex, value))
                {
                    UpdateFromHex();
                }
            }
        }

        public System.Windows.Media.Brush PreviewBrush
        {
            get => _previewBrush;
            private set => SetProperty(ref _previewBrush, value);
        }

        public System.Windows.Media.Brush PreviewBorderBrush
        {
            get => _previewBorderBrush;
            private set => SetProperty(ref _previewBorderBrush, value);
        }

        public void Clear()
        {
            SelectedColor = string.Empty;
        }

        /// <summary>
        /// Sets Red, Green and Blue through their setters so the bound sliders move, and each
        /// setter's call into UpdateFromSliders returns at once because the flag is set. Passing
        /// updateHex false keeps the user's typed hex. The finally block clears the flag even if a
        /// setter throws; without it, later edits would never refresh the preview.
        /// </summary>
        public void SetColor(Color color, bool updateHex = true)
        {
            _isUpdating = true;
            try
            {
                Red = color.R;
                Green = color.G;
                Blue = color.B;
                if (updateHex)
                {
                    Hex = FormatRgb(color);
                }

                PreviewBrush = new SolidColorBrush(color);
                PreviewBorderBrush = Brushes.Transparent;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Acceptance rests on the hex text alone, not on the slider values, though every slider
        /// change rewrites Hex. Example: the hint value #DC2626 passes and becomes SelectedColor,
        /// while text that Normalize turns into an empty string is rejected.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            var normalized = TaskPriorityColor.Normalize(Hex);
            if (normalized.Length == 0)
            {
                validationMessage = "Choose a colour or enter a hex value such as #DC2626.";
                return false;
            }

            SelectedColor = normalized;
            validationMessage = null;
            return true;
        }

        private void UpdateFromSliders()
        {
            if (_isUpdating)
            {
                return;
            }

            // The casts are exact because the sliders snap to whole values within 0–255. Example:
            // sliders at 220, 38 and 38 give a Hex of #DC2626.
            SetColor(Color.FromRgb((byte)Red, (byte)Green, (byte)Blue));
        }

        private void UpdateFromHex()
        {
            if (_isUpdating)
            {
                return;
            }

            // Invalid text blanks the fill and shows a Gainsboro border as a cue, while the
            // sliders keep their last valid values.
            var color = ParseColor(Hex);
            if (color is null)
            {
                PreviewBrush = Brushes.Transparent;
                PreviewBorderBrush = Brushes.Gainsboro;
                return;
            }

            // updateHex false leaves the text as the user typed it instead of rewriting it in
            // FormatRgb's form.
            SetColor(color.Value, updateHex: false);
        }

        /// <summary>
        /// Normalising first means empty or rejected input returns null without reaching the
        /// converter. ColorConverter throws FormatException for text it cannot read, and that case
        /// is also turned into null.
        /// </summary>
        public static Color? ParseColor(string? value)
        {
            var normalized = TaskPriorityColor.Normalize(value);
            if (normalized.Length == 0)
            {
                return null;
            }

            try
            {
                return (Color)ColorConverter.ConvertFromString(normalized);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Always yields # followed by six upper-case hex digits, two per channel; the alpha
        /// channel is dropped.
        /// </summary>
        private static string FormatRgb(Color color)
            => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
