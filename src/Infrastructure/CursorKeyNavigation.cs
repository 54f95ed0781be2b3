/*
 * Adds an attached Enabled property that makes the Up and Down keys move the selection one step in
 * a TreeView or in any Selector. PreviewKeyDown picks the direction and dispatches by control
 * type. The Move methods pick the next index, clamp it at the ends and move focus to the newly
 * selected item. Keys that come from inside text, password or combo boxes are left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ProjectManager.Infrastructure;

public static class CursorKeyNavigation
{
	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached(
			"Enabled",
			typeof(bool),
			typeof(CursorKeyNavigation),
			new PropertyMetadata(false, OnEnabledChanged));

	public static void SetEnabled(DependencyObject element, bool value)
	{
		element.SetValue(EnabledProperty, value);
	}

	public static bool GetEnabled(DependencyObject element)
	{
		return (bool)element.GetValue(EnabledProperty);
	}

	/// <summary>
	/// Dependency property callbacks fire only on an actual value change, so the handler is added
	/// once when turned on and removed when turned off.
	/// </summary>
	private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		if (element is not UIElement uiElement)
		{
			return;
		}

		if ((bool)e.NewValue)
		{
			uiElement.PreviewKeyDown += OnPreviewKeyDown;
		}
		else
		{
			uiElement.PreviewKeyDown -= OnPreviewKeyDown;
		}
	}

	private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		// The key is marked handled only when the selection actually moved, so at the first or
		// last item the event passes on to the control.
		if (e.Handled || e.Key is not (Key.Up or Key.Down) || ShouldIgnoreKeySource(e.OriginalSource as DependencyObject))
		{
			return;
		}

		var direction = e.Key == Key.Up ? -1 : 1;
		var handled = sender switch
		{
			TreeView treeView => MoveTreeSelection(treeView, direction),
			Selector selector => MoveSelectorSelection(selector, direction),
			_ => false
		};

		if (handled)
		{
			e.Handled = true;
		}
	}

	private static bool MoveSelectorSelection(Selector selector, int direction)
	{
		if (selector.Items.Count == 0)
		{
			return false;
		}

		var currentIndex = selector.SelectedIndex;
		// With nothing selected, Down picks the first item and Up the last. Otherwise the step is
		// clamped: with 4 items at index 3, Down gives Clamp(4, 0, 3) = 3, which equals the
		// current index, so the method returns false.
		var nextIndex = currentIndex < 0
			? direction > 0 ? 0 : selector.Items.Count - 1
			: Math.Clamp(currentIndex + direction, 0, selector.Items.Count - 1);

		if (nextIndex == currentIndex)
		{
			return false;
		}

		selector.SelectedIndex = nextIndex;
		// Layout is refreshed so that the new item's container exists before ScrollIntoView and
		// ContainerFromIndex use it.
		selector.UpdateLayout();

		switch (selector)
		{
			case DataGrid dataGrid:
				dataGrid.ScrollIntoView(dataGrid.SelectedItem);
				break;
			case ListBox listBox:
				listBox.ScrollIntoView(listBox.SelectedItem);
				break;
		}

		if (selector.ItemContainerGenerator.ContainerFromIndex(nextIndex) is UIElement element)
		{
			element.Focus();
		}
		else
		{
			selector.Focus();
		}

		return true;
	}

	private static bool MoveTreeSelection(TreeView treeView, int direction)
	{
		var visibleItems = GetVisibleTreeViewItems(treeView).ToList();

		if (visibleItems.Count == 0)
		{
			return false;
		}

		var selectedItem = visibleItems.FirstOrDefault(item => item.IsSelected);
		var currentIndex = selectedItem == null ? -1 : visibleItems.IndexOf(selectedItem);
		var nextIndex = currentIndex < 0
			? direction > 0 ? 0 : visibleItems.Count - 1
			: Math.Clamp(currentIndex + direction, 0, visibleItems.Count - 1);

		if (nextIndex == currentIndex)
		{
			return false;
		}

		var nextItem = visibleItems[nextIndex];
		nextItem.IsSelected = true;
		nextItem.Focus();
		nextItem.BringIntoView();

		return true;
	}

	private static IEnumerable<TreeViewItem> GetVisibleTreeViewItems(ItemsControl parent)
	{
		// Walks the tree depth-first, yielding each generated container and descending only into
		// expanded ones. Items without a container are skipped. UpdateLayout runs on each parent
		// first so that containers of newly expanded nodes exist.
		parent.UpdateLayout();

		for (var index = 0; index < parent.Items.Count; index++)
		{
			if (parent.ItemContainerGenerator.ContainerFromIndex(index) is not TreeViewItem item)
			{
				continue;
			}

			yield return item;

			if (!item.IsExpanded)
			{
				continue;
			}

			foreach (var descendant in GetVisibleTreeViewItems(item))
			{
				yield return descendant;
			}
		}
	}

	private static bool ShouldIgnoreKeySource(DependencyObject source)
	{
		for (var current = source; current is not null; current = GetParent(current))
		{
			if (current is TextBoxBase or PasswordBox or ComboBox)
			{
				return true;
			}
		}

		return false;
	}

	private static DependencyObject GetParent(DependencyObject current)
	{
		// Content elements such as text runs are not Visuals, so their parent is taken from the
		// logical tree instead.
		return current is Visual or Visual3D
			? VisualTreeHelper.GetParent(current)
			: LogicalTreeHelper.GetParent(current);
	}
}
