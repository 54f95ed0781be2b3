/*
 * Exercises static services that work directly on model objects. DocumentCopyService numbers
 * copies and amendments of purchase orders and invoices. ProjectAuditLog appends entries to a
 * project. RiskCatalog supplies categories and rating labels. TaskAssigneeCandidateService builds
 * the list of people a task can be assigned to.
 */
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Tests;

public class DocumentAndAuditTests
{
    [Fact]
    public void CopyAndAmendNumberPurchaseOrdersAndInvoices()
    {
        var order = new PurchaseOrder { PoNumber = "PO-7", Amount = 120m, Date = new DateTime(2025, 1, 2) };

        // The existing number is given in lower case, yet the copy becomes "PO-7-COPY2". Copy
        // suffixes are therefore counted ignoring case, and the new number is upper case.
        var copy = DocumentCopyService.CopyPurchaseOrder(order, ["po-7-copy1"]);
        // The source number is itself amendment A2 with a trailing space. The result "PO-7-A3"
        // shows the existing suffix is stripped back to the base "PO-7" and the next free
        // amendment number is taken.
        var amendment = DocumentCopyService.AmendPurchaseOrder(new PurchaseOrder { PoNumber = "PO-7-A2 " }, ["PO-7-A1", "PO-7-A2"]);

        Assert.Equal("PO-7-COPY2", copy.PoNumber);
        // A copy keeps the original date, while the amendment below is dated today.
        Assert.Equal(order.Date, copy.Date);
        Assert.Equal("PO-7-A3", amendment.PoNumber);
        Assert.Equal(DateTime.Today, amendment.Date);

        // Applying the amendment writes its number back onto the original order.
        DocumentCopyService.ApplyPurchaseOrderAmendment(order, amendment);
        Assert.Equal("PO-7-A3", order.PoNumber);

        var invoice = new OrganisationInvoice { InvoiceNumber = "INV-1", PurchaseOrder = order, DueDate = new DateTime(2025, 2, 1) };
        // With no list of existing numbers, the first invoice amendment is "-A1". It keeps the due
        // date and refers to the same order instance.
        var amendedInvoice = DocumentCopyService.AmendOrganisationInvoice(invoice);
        Assert.Equal("INV-1-A1", amendedInvoice.InvoiceNumber);
        Assert.Equal(invoice.DueDate, amendedInvoice.DueDate);
        Assert.Same(order, amendedInvoice.PurchaseOrder);
        // A blank invoice number stays empty on copy instead of gaining a suffix.
        Assert.Equal(string.Empty, DocumentCopyService.CopyOrganisationInvoice(new OrganisationInvoice { InvoiceNumber = " " }).InvoiceNumber);
    }

    [Fact]
    public void AuditEntriesRecordTaskEventsAndProjectChanges()
    {
        var project = new Project { Name = "Office move" };
        var task = new ProjectTask { Project = project, Name = "Pack" };

        ProjectAuditLog.RecordTaskEvent(project, task, ProjectTaskAuditAction.Closed);
        ProjectAuditLog.RecordProjectParametersChanged(project);

        // Entries are appended in call order. A project-level entry has no task, so its TaskId is
        // Guid.Empty and it carries the project name.
        Assert.Collection(
            project.AuditEntries,
            entry => Assert.Equal((ProjectTaskAuditAction.Closed, task.Id, "Pack", project.Id), (entry.Action, entry.TaskId, entry.TaskName, entry.ProjectId)),
            entry => Assert.Equal((ProjectTaskAuditAction.ProjectParametersChanged, Guid.Empty, "Office move"), (entry.Action, entry.TaskId, entry.ProjectName)));
    }

    [Fact]
    public void RiskCategoriesAndAssigneeCandidates()
    {
        var project = new Project();
        RiskCatalog.EnsureDefaultCategories(project);
        var category = RiskCatalog.EnsureCategory(project, " technical ");

        // The count still equals the defaults, so " technical " matched an existing category after
        // trimming and ignoring case instead of adding a new one.
        Assert.Equal(RiskCatalog.DefaultCategoryNames.Count, project.RiskCategories.Count);
        Assert.Equal("Technical", category.Name);
        // A rating of 7, above the top of the scale, is labelled as the highest level with its
        // number.
        Assert.Equal("Very High (5)", RiskCatalog.GetRatingSelectionLabel(7));
        Assert.Equal("Low", RiskCatalog.GetRatingLabel(0));

        var me = new Contact { FullName = "Zoe Adams" };
        var carla = new Contact { FirstName = "Carla", LastName = "Mendez", Name = "Framework Manager" };
        project.TeamMembers.Add(new ProjectTeamMember { Contact = carla });
        // This member is inactive and is left out of the candidates.
        project.TeamMembers.Add(new ProjectTeamMember { Contact = new Contact { Name = "Retired", Active = false } });
        // This member shares the current user's Id and is dropped as a duplicate; the user object
        // passed in is kept instead.
        project.TeamMembers.Add(new ProjectTeamMember { Contact = new Contact { Id = me.Id, Name = "Duplicate" } });

        var candidates = TaskAssigneeCandidateService.Build(project, me);

        // Candidates are ordered by display name. Carla's display name is built from her first and
        // last names, not from Name.
        Assert.Equal(["Carla Mendez", "Zoe Adams"], candidates.Select(contact => contact.DisplayName));
        Assert.Same(me, candidates[1]);
    }
}
