/*
 * Adds an up or down arrow to the label of the active sort column, either on Buttons whose Tag
 * names an enum value or on DataGrid column headers. The first time it touches an element, it
 * stores that element's original content, header or text in private attached properties. Every
 * later update rebuilds the label from that stored value, so arrows never pile up across repeated
 * calls. For DataGrids, Attach refreshes headers on Loaded and after each Sorting event. A default
 * sort path lets a grid show an arrow for its starting order before any column carries a
 * SortDirection.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Views;

internal static partial class SortHeaderIndicator
{
    /// <summary>
    /// The separate Has flags tell "never captured" apart from an original value that was captured
    /// as null.
    /// </summary>
    private static readonly DependencyProperty HasOriginalContentProperty =
        DependencyProperty.RegisterAttached(
            "HasOriginalContent",
            typeof(bool),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(false));

    private static readonly DependencyProperty OriginalContentProperty =
        DependencyProperty.RegisterAttached(
            "OriginalContent",
            typeof(object),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(null));

    private static readonly DependencyProperty HasOriginalTextProperty =
        DependencyProperty.RegisterAttached(
            "HasOriginalText",
            typeof(bool),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(false));

    private static readonly DependencyProperty OriginalTextProperty =
        DependencyProperty.RegisterAttached(
            "OriginalText",
            typeof(string),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(null));

    private static readonly DependencyProperty DefaultSortMemberPathProperty =
        DependencyProperty.RegisterAttached(
            "DefaultSortMemberPath",
            typeof(string),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(null));

    /// <summary>
    /// Stored only when Attach gets a non-blank default path; otherwise it stays at Ascending.
    /// </summary>
    private static readonly DependencyProperty DefaultSortDirectionProperty =
        DependencyProperty.RegisterAttached(
            "DefaultSortDirection",
            typeof(ListSortDirection),
            typeof(SortHeaderIndicator),
            new PropertyMetadata(ListSortDirection.Ascending));

    public static void Update<TSortColumn>(DependencyObject root, TSortColumn activeColumn, bool isAscending)
        where TSortColumn : struct, Enum
    {
        // Passing default as defaultColumn means there is no fallback, so a default activeColumn
        // lights no button.
        Update(root, activeColumn, isAscending, default);
    }

    public static void Update<TSortColumn>(
        DependencyObject root,
        TSortColumn activeColumn,
        bool isAscending,
        TSortColumn defaultColumn)
        where TSortColumn : struct, Enum
    {
        // The enum's zero value means "no sort chosen". For example, if activeColumn is the zero
        // value and defaultColumn is Name, the Name button gets the arrow.
        var effective = EqualityComparer<TSortColumn>.Default.Equals(activeColumn, default)
            ? defaultColumn
            : activeColumn;

        foreach (var button in FindVisualChildren<Button>(root))
        {
            // Buttons without a string Tag, or with a Tag that does not parse to TSortColumn, are
            // left alone.
            if (button.Tag is not string tag || !Enum.TryParse(tag, out TSortColumn column))
            {
                continue;
            }

            // A button tagged with the zero value never shows an arrow, because that value means
            // no column.
            if (EqualityComparer<TSortColumn>.Default.Equals(column, default))
            {
                continue;
            }

            // Capture the content only once. Later calls would otherwise save content that already
            // has an arrow.
            if (!(bool)button.GetValue(HasOriginalContentProperty))
            {
                button.SetValue(OriginalContentProperty, button.Content);
                button.SetValue(HasOriginalContentProperty, true);
            }

            var original = button.GetValue(OriginalContentProperty);
            var isActive = EqualityComparer<TSortColumn>.Default.Equals(column, effective);
            button.Content = BuildContent(original, isActive, isAscending);
        }
    }

    public static void Attach(DataGrid grid)
    {
        Attach(grid, null);
    }

    /// <summary>
    /// A null or blank path leaves the grid without a default, and defaultSortDirection is then
    /// ignored.
    /// </summary>
    public static void Attach(DataGrid grid, string? defaultSortMemberPath, ListSortDirection defaultSortDirection = ListSortDirection.Ascending)
    {
        if (!string.IsNullOrWhiteSpace(defaultSortMemberPath))
        {
            grid.SetValue(DefaultSortMemberPathProperty, defaultSortMemberPath);
            grid.SetValue(DefaultSortDirectionProperty, defaultSortDirection);
        }

        grid.Loaded += (_, _) => Update(grid);
        // Sorting is raised before the grid updates the columns' SortDirection. Deferring at
        // Background priority lets Update read the new direction.
        grid.Sorting += (_, _) =>
        {
            grid.Dispatcher.BeginInvoke(
                () => Update(grid),
                DispatcherPriority.Background);
        };
    }

    public static void Update(DataGrid grid)
    {
        var defaultSortMemberPath = grid.GetValue(DefaultSortMemberPathProperty) as string;
        var defaultSortDirection = (ListSortDirection)grid.GetValue(DefaultSortDirectionProperty);
        // The default applies only while no column has a real SortDirection. Once the user sorts,
        // the arrow follows that column.
        var hasNativeActiveColumn = grid.Columns.Any(column => column.SortDirection.HasValue);

        foreach (var column in grid.Columns)
        {
            if (!(bool)column.GetValue(HasOriginalContentProperty))
            {
                column.SetValue(OriginalContentProperty, column.Header);
                column.SetValue(HasOriginalContentProperty, true);
            }

            var original = column.GetValue(OriginalContentProperty);
            var direction = column.SortDirection;
            // For example, with default path "Name" descending and nothing sorted yet, the column
            // whose SortMemberPath is exactly "Name" gets a down arrow.
            if (!hasNativeActiveColumn
                && !string.IsNullOrWhiteSpace(defaultSortMemberPath)
                && string.Equals(
                    column.SortMemberPath,
                    defaultSortMemberPath,
                    StringComparison.Ordinal))
            {
                direction = defaultSortDirection;
            }

            // A null direction means inactive. Only Ascending gives an up arrow, so Descending
            // gives a down arrow.
            column.Header = BuildDataGridHeader(
                original,
                direction.HasValue,
                direction == ListSortDirection.Ascending);
        }
    }

    /// <summary>
    /// Returns the original unchanged when inactive. When active it returns a string: "Name"
    /// ascending becomes "Name ↑", and a null or empty label becomes the arrow alone.
    /// </summary>
    private static object? BuildContent(object? originalContent, bool isActive, bool isAscending)
    {
        if (!isActive)
        {
            return originalContent;
        }

        var label = originalContent?.ToString() ?? string.Empty;
        var caret = isAscending ? "↑" : "↓";
        return string.IsNullOrEmpty(label) ? caret : $"{label} {caret}";
    }

    private static object? BuildDataGridHeader(object? originalHeader, bool isActive, bool isAscending)
    {
        // When the header is an element, only the text of the TextBlock returned by
        // FindVisualChild is rewritten. The same header object is returned, so its other visuals
        // stay in place.
        if (originalHeader is DependencyObject originalDependencyObject)
        {
            var textBlock = FindVisualChild<TextBlock>(originalDependencyObject);
            if (textBlock != null)
            {
                if (!(bool)textBlock.GetValue(HasOriginalTextProperty))
                {
                    textBlock.SetValue(OriginalTextProperty, textBlock.Text);
                    textBlock.SetValue(HasOriginalTextProperty, true);
                }

                var original = textBlock.GetValue(OriginalTextProperty);
                textBlock.Text = BuildContent(original, isActive, isAscending)?.ToString() ?? string.Empty;
                return originalHeader;
            }
        }

        // Non-element headers, or element headers with no TextBlock found, are replaced by the
        // BuildContent result.
        return BuildContent(originalHeader, isActive, isAscending);
    }

    /// <summary>
    /// Depth-first walk that yields each match before its descendants and still searches inside
    /// matches, so nested Buttons are found too.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typedChild)
            {
                yield return typedChild;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }
}
