/*
 * Wraps a project risk, or one of its actions, as a node in a hierarchical view, with formatted
 * columns and bindable expansion and selection state. A risk node is built with its action nodes
 * as children and becomes their parent during construction. An action node reuses that constructor
 * with no children and then sets its action. Each column checks IsRiskNode to pick risk or action
 * fields, and action rows leave the risk-only columns blank.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ProjectManager.Infrastructure;
using ProjectManager.Models;
using System.Windows;

namespace ProjectManager.ViewModels;

/// <summary>
/// Represents a project risk in the project risks tree. A node is either a risk
/// containing actions underneath it or a single risk action.
/// </summary>
public sealed class ProjectRiskTreeNode : ObservableObject
{
    private bool _isSelected;
    private bool _isExpanded = true;

    public ProjectRiskTreeNode(ProjectRisk risk, IEnumerable<ProjectRiskTreeNode> children)
    {
        Risk = risk;
        Children = new ObservableCollection<ProjectRiskTreeNode>(children);

        foreach (var child in Children)
        {
            // Parent is set only here, so a node gains depth only once it is passed to a parent's
            // constructor.
            child.Parent = this;
        }
    }

    public ProjectRiskTreeNode(ProjectRisk risk, ProjectRiskAction riskAction)
        : this(risk, [])
    {
        RiskAction = riskAction;
    }

    public ProjectRisk Risk { get; }

    public ProjectRiskAction? RiskAction { get; }

    public ObservableCollection<ProjectRiskTreeNode> Children { get; }

    public ProjectRiskTreeNode? Parent { get; private set; }

    public bool IsRiskNode => RiskAction is null;

    public bool IsRiskActionNode => RiskAction is not null;

    /// <summary>
    /// Depth is recomputed up the parent chain on every read; for example, an action under a root
    /// risk has depth 1, giving a 16-pixel left indent.
    /// </summary>
    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    public Thickness NodeIndentMargin => new((double)Depth * 16, 0, 0, 0);

    public string Title => IsRiskNode ? Risk.RiskReference : RiskAction?.Description ?? string.Empty;

    public string Status => IsRiskNode ? Risk.Status : "Action";

    public string Probability => IsRiskNode ? Risk.ProbabilityDisplay : string.Empty;

    public string Impact => IsRiskNode ? Risk.ImpactDisplay : string.Empty;

    public string Action => IsRiskNode ? Risk.Action.ToString() : string.Empty;

    public string ReviewOrActionDate => IsRiskNode
        ? Risk.ReviewDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : RiskAction?.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? string.Empty;

    public string ClosedDate => IsRiskNode && Risk.ClosedDate.HasValue
        ? Risk.ClosedDate.Value.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    public string Description => IsRiskNode
        ? Risk.Description
        : RiskAction?.Comments ?? string.Empty;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
