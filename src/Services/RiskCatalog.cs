/*
 * Supplies default risk category names, the list of risk actions and text labels for ratings from
 * 1 to 5, and adds missing categories to a project by name.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class RiskCatalog
{
    public static IReadOnlyList<string> DefaultCategoryNames { get; } =
    [
        "Commercial",
        "Delivery",
        "Financial",
        "Health and Safety",
        "Operational",
        "Technical"
    ];

    public static IReadOnlyList<RiskActionType> Actions { get; } =
    [
        RiskActionType.Accept,
        RiskActionType.Prevent,
        RiskActionType.Reduce,
        RiskActionType.Transfer
    ];

    public static string GetRatingLabel(int rating)
    {
        // Out-of-range ratings are clamped first, so 0 reads "Low" and 7 reads "Very High"; 1 and
        // 2 share "Low".
        return Math.Clamp(rating, 1, 5) switch
        {
            1 or 2 => "Low",
            3 => "Moderate",
            4 => "High",
            _ => "Very High"
        };
    }

    public static string GetRatingSelectionLabel(int rating)
    {
        var normalizedRating = Math.Clamp(rating, 1, 5);
        // Shows the clamped number, so rating 9 gives "Very High (5)".
        return $"{GetRatingLabel(normalizedRating)} ({normalizedRating})";
    }

    /// <summary>
    /// Trims the name before both lookup and storage. An existing category whose name differs only
    /// in case is returned as it is, so repeated calls never add a duplicate.
    /// </summary>
    public static RiskCategory EnsureCategory(Project project, string categoryName)
    {
        ArgumentNullException.ThrowIfNull(project);
        var normalizedName = categoryName.Trim();
        var category = project.RiskCategories.FirstOrDefault(category =>
            string.Equals(category.Name, normalizedName, StringComparison.CurrentCultureIgnoreCase));
        if (category is not null)
        {
            return category;
        }

        var riskCategory = new RiskCategory { Name = normalizedName };
        project.RiskCategories.Add(riskCategory);
        return riskCategory;
    }

    public static void EnsureDefaultCategories(Project project)
    {
        foreach (var categoryName in DefaultCategoryNames)
        {
            EnsureCategory(project, categoryName);
        }
    }
}
