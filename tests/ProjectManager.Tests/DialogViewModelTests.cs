/*
 * Checks the Accept validation of the risk and budget item dialog view models. Each Accept returns
 * false with a message for the first failed rule and leaves the model untouched. Once accepted,
 * the edited values are written into the model.
 */
using ProjectManager.Models;
using ProjectManager.ViewModels.Dialogs;

namespace ProjectManager.Tests;

public class DialogViewModelTests
{
    [Fact]
    public void AddingARiskNeedsADescriptionAndAFreeReferenceThenWritesTheRisk()
    {
        var project = new Project { Name = "Office move" };
        project.Risks.Add(new ProjectRisk { Project = project, RiskReference = "R-1" });
        // CategoryName is given with surrounding spaces. The last assertions expect one project
        // category named "Supply", so accepting trims the name and creates that category.
        var viewModel = new ProjectRiskDialogViewModel([project], null, project) { RiskReference = "R-2", CategoryName = " Supply " };

        // The description check fails first even though "R-2" is free, so it comes before the
        // reference check.
        Assert.False(viewModel.Accept(out var message));
        Assert.Equal("Risk description is required.", message);

        viewModel.Description = "Crates arrive late";
        // "r-1" differs from the existing "R-1" only by case, and the next assertion expects a
        // clash, so references are compared ignoring case.
        viewModel.RiskReference = "r-1";
        Assert.False(viewModel.Accept(out message));
        Assert.Equal("Risk reference 'r-1' is already in use for this project.", message);
        // A rejected Accept leaves the risk's Description empty, so nothing is copied into the
        // model until validation passes.
        Assert.Equal(string.Empty, viewModel.Risk.Description);

        viewModel.RiskReference = "R-2";
        Assert.True(viewModel.Accept(out message));
        Assert.Null(message);
        Assert.Equal(("R-2", "Crates arrive late"), (viewModel.Risk.RiskReference, viewModel.Risk.Description));
        Assert.Same(project, viewModel.Risk.Project);
        Assert.Same(Assert.Single(project.RiskCategories), viewModel.Risk.Category);
        Assert.Equal("Supply", viewModel.Risk.Category.Name);
    }

    [Fact]
    public void AddingABudgetItemMultipliesRateByQuantityAndNeedsACategory()
    {
        var project = new Project { Name = "Office move" };
        // The amount is derived as soon as both texts are set: rate 3 × quantity 4 gives "12",
        // before any Accept.
        var viewModel = new BudgetItemDialogViewModel([project], null, null) { SelectedProject = project, RateText = "3", QuantityText = "4" };

        Assert.Equal("12", viewModel.AmountText);
        Assert.False(viewModel.Accept(out var message));
        Assert.Equal("Select a budget category.", message);

        var category = new BudgetCategory { Project = project, Name = "Travel" };
        viewModel.SelectedCategory = category;
        Assert.True(viewModel.Accept(out _));
        // The text "12" ends up as the decimal amount 12 on the budget item.
        Assert.Equal(12m, viewModel.BudgetItem.Amount);
        Assert.Same(category, viewModel.BudgetItem.Category);
    }
}
