/*
 * Shows gray placeholder text over an empty TextBox through an attached Text property. Setting a
 * non-blank value hooks Loaded, Unloaded and TextChanged, and each of these calls Update or
 * Remove. Those two methods add a WatermarkAdorner to the box's adorner layer or take it away. The
 * private Adorner property stores the current adorner per box, so at most one is added and it can
 * be found again for removal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProjectManager.Infrastructure;

public static partial class TextBoxWatermark
{
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.RegisterAttached(
			"Text",
			typeof(string),
			typeof(TextBoxWatermark),
			new PropertyMetadata(null, OnTextChanged));

	private static readonly DependencyProperty AdornerProperty =
		DependencyProperty.RegisterAttached("Adorner", typeof(WatermarkAdorner), typeof(TextBoxWatermark));

	public static void SetText(DependencyObject element, string value)
	{
		element.SetValue(TextProperty, value);
	}

	public static string GetText(DependencyObject element)
	{
		return (string)element.GetValue(TextProperty);
	}

	private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		if (element is not TextBox textBox)
		{
			return;
		}

		// Handlers and any adorner are detached first, so a changed watermark never leaves a
		// second handler or an adorner showing the old text. A blank value stops here.
		textBox.Loaded -= OnLoaded;
		textBox.Unloaded -= OnUnloaded;
		textBox.TextChanged -= OnTextBoxTextChanged;
		Remove(textBox);

		if (string.IsNullOrWhiteSpace((string)e.NewValue))
		{
			return;
		}

		textBox.Loaded += OnLoaded;
		textBox.Unloaded += OnUnloaded;
		textBox.TextChanged += OnTextBoxTextChanged;

		Update(textBox);
	}

	private static void OnLoaded(object sender, RoutedEventArgs e)
	{
		Update((TextBox)sender);
	}

	/// <summary>
	/// The adorner is removed on unload and rebuilt by Update on the next Loaded.
	/// </summary>
	private static void OnUnloaded(object sender, RoutedEventArgs e)
	{
		Remove((TextBox)sender);
	}

	private static void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
	{
		Update((TextBox)sender);
	}

	private static void Update(TextBox textBox)
	{
		if (!string.IsNullOrEmpty(textBox.Text))
		{
			Remove(textBox);
			return;
		}

		// The adorner layer is only looked up once the box is loaded. The stored adorner stops a
		// second one from being added.
		if (!textBox.IsLoaded || textBox.GetValue(AdornerProperty) != null)
		{
			return;
		}

		var layer = AdornerLayer.GetAdornerLayer(textBox);

		if (layer == null)
		{
			return;
		}

		var adorner = new WatermarkAdorner(textBox, GetText(textBox));
		layer.Add(adorner);
		textBox.SetValue(AdornerProperty, adorner);
	}

	private static void Remove(TextBox textBox)
	{
		if (textBox.GetValue(AdornerProperty) is not WatermarkAdorner adorner)
		{
			return;
		}

		AdornerLayer.GetAdornerLayer(textBox)?.Remove(adorner);
		textBox.ClearValue(AdornerProperty);
	}

	private sealed partial class WatermarkAdorner : Adorner
	{
		private TextBox _textBox;

		private readonly TextBlock _text;

		public WatermarkAdorner(TextBox textBox, string text) : base(textBox)
		{
			_textBox = textBox;
			_text = new TextBlock
			{
				Text = text,
				Foreground = Brushes.Gray,
				VerticalAlignment = VerticalAlignment.Center
			};
			// Clicks pass through to the text box underneath.
			IsHitTestVisible = false;
			AddVisualChild(_text);
		}

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index)
		{
			return _text;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			_text.Measure(_textBox.RenderSize);
			return _textBox.RenderSize;
		}

		/// <summary>
		/// The placeholder spans the box's rendered size minus horizontal padding. For example, a
		/// 200-wide box with padding 4 on each side gets a 192-wide text area starting at x = 4,
		/// centered vertically.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			var size = _textBox.RenderSize;
			var padding = _textBox.Padding;
			_text.Arrange(new Rect(padding.Left, 0, Math.Max(0, size.Width - padding.Left - padding.Right), size.Height));
			return size;
		}
	}
}
