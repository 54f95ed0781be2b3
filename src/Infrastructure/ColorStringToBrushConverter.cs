/*
 * Turns a bound color string into a SolidColorBrush after TaskPriorityColor.Normalize reduces it
 * to # plus six or eight hex digits. A string that does not normalize, or that fails to parse,
 * yields DependencyProperty.UnsetValue, so the binding falls back instead of painting.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ProjectManager.Models;

namespace ProjectManager.Infrastructure;

public sealed class ColorStringToBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var color = TaskPriorityColor.Normalize(value as string);

		if (color.Length == 0)
		{
			return DependencyProperty.UnsetValue;
		}

		try
		{
			return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
		}
		catch (FormatException)
		{
			return DependencyProperty.UnsetValue;
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return Binding.DoNothing;
	}
}
