/*
 * Builds new purchase orders and organisation invoices from existing ones, either as plain copies
 * or as amendments, carrying over links and amounts and giving the new document a reference that
 * does not clash with the supplied existing numbers. Copies get a "-COPYn" suffix. Amendments
 * first strip any trailing "-An" suffix and then add a fresh one, so amending an amendment gives a
 * sibling number rather than a stacked suffix. ApplyPurchaseOrderAmendment writes an amended
 * order's values back onto an existing order. All reference building ends in one helper that
 * counts up from 1 until it finds a free candidate.
 */
using System.Text.RegularExpressions;
using ProjectManager.Models;

namespace ProjectManager.Services;

public static partial class DocumentCopyService
{
    /// <summary>
    /// Matches a trailing amendment suffix such as "-A2" or "-a12", ignoring case, and only at the
    /// very end of the string.
    /// </summary>
    [GeneratedRegex("-A\\d+$", RegexOptions.IgnoreCase, "en-GB")]
    private static partial Regex AmendmentSuffixRegex();

    public static PurchaseOrder CopyPurchaseOrder(
        PurchaseOrder source,
        IEnumerable<string>? existingNumbers = null)
    {
        return new PurchaseOrder
        {
            Project = source.Project,
            BudgetCategory = source.BudgetCategory,
            BudgetItem = source.BudgetItem,
            Organisation = source.Organisation,
            PoNumber = BuildCopyReference(source.PoNumber, existingNumbers),
            Amount = source.Amount,
            Date = source.Date
        };
    }

    /// <summary>
    /// Keeps the source's values but dates the order today; the reference comes from the source
    /// number with any earlier amendment suffix removed.
    /// </summary>
    public static PurchaseOrder AmendPurchaseOrder(
        PurchaseOrder source,
        IEnumerable<string>? existingNumbers = null)
    {
        return new PurchaseOrder
        {
            Project = source.Project,
            BudgetCategory = source.BudgetCategory,
            BudgetItem = source.BudgetItem,
            Organisation = source.Organisation,
            PoNumber = BuildAmendedReference(source.PoNumber, existingNumbers),
            Amount = source.Amount,
            Date = DateTime.Today
        };
    }

    /// <summary>
    /// Overwrites all seven fields shown on target with the amendment's values, including PoNumber,
    /// so target takes on the amended reference and today's date.
    /// </summary>
    public static void ApplyPurchaseOrderAmendment(PurchaseOrder target, PurchaseOrder amendment)
    {
        target.Project = amendment.Project;
        target.BudgetCategory = amendment.BudgetCategory;
        target.BudgetItem = amendment.BudgetItem;
        target.Organisation = amendment.Organisation;
        target.PoNumber = amendment.PoNumber;
        target.Amount = amendment.Amount;
        target.Date = amendment.Date;
    }

    public static OrganisationInvoice CopyOrganisationInvoice(
        OrganisationInvoice source,
        IEnumerable<string>? existingNumbers = null)
    {
        return new OrganisationInvoice
        {
            PurchaseOrder = source.PurchaseOrder,
            BudgetItem = source.BudgetItem,
            InvoiceNumber = BuildCopyReference(source.InvoiceNumber, existingNumbers),
            Amount = source.Amount,
            IsApproved = source.IsApproved,
            DueDate = source.DueDate,
            DeliveryDate = source.DeliveryDate,
            PeriodReceived = source.PeriodReceived,
            PeriodPayment = source.PeriodPayment
        };
    }

    /// <summary>
    /// Mirrors AmendPurchaseOrder, but the date reset to today is DeliveryDate; DueDate, approval
    /// state and both periods are carried over unchanged.
    /// </summary>
    public static OrganisationInvoice AmendOrganisationInvoice(
        OrganisationInvoice source,
        IEnumerable<string>? existingNumbers = null)
    {
        return new OrganisationInvoice
        {
            PurchaseOrder = source.PurchaseOrder,
            BudgetItem = source.BudgetItem,
            InvoiceNumber = BuildAmendedReference(source.InvoiceNumber, existingNumbers),
            Amount = source.Amount,
            IsApproved = source.IsApproved,
            DueDate = source.DueDate,
            DeliveryDate = DateTime.Today,
            PeriodReceived = source.PeriodReceived,
            PeriodPayment = source.PeriodPayment
        };
    }

    private static string BuildCopyReference(string reference, IEnumerable<string>? existingReferences)
    {
        return BuildUniqueReference(reference, "COPY", existingReferences);
    }

    /// <summary>
    /// Trimming happens before the regex so trailing spaces cannot hide the suffix. Example:
    /// "PO-100-A1" with "PO-100-A1" already existing gives base "PO-100", the candidate "PO-100-A1"
    /// is taken, and the result is "PO-100-A2".
    /// </summary>
    private static string BuildAmendedReference(string reference, IEnumerable<string>? existingReferences)
    {
        var trimmedReference = reference.Trim();
        var baseReference = AmendmentSuffixRegex().Replace(trimmedReference, string.Empty);
        return BuildUniqueReference(baseReference, "A", existingReferences);
    }

    /// <summary>
    /// A blank reference returns an empty string with no suffix at all. Existing references are
    /// trimmed, blanks are dropped, and matching ignores case under the current culture. Example:
    /// "INV-7" with existing "inv-7-copy1" skips that candidate and returns "INV-7-COPY2". The loop
    /// ends because the lookup set is finite.
    /// </summary>
    private static string BuildUniqueReference(
        string reference,
        string suffixToken,
        IEnumerable<string>? existingReferences)
    {
        var trimmedReference = reference.Trim();
        if (string.IsNullOrWhiteSpace(trimmedReference))
        {
            return string.Empty;
        }

        var existingLookup = new HashSet<string>(
            (existingReferences ?? []).Where(existingReference => !string.IsNullOrWhiteSpace(existingReference))
                .Select(existingReference => existingReference.Trim()),
            StringComparer.CurrentCultureIgnoreCase);

        var suffixNumber = 1;
        while (true)
        {
            var suffix = $"-{suffixToken}{suffixNumber}";
            var candidate = $"{trimmedReference}{suffix}";
            if (!existingLookup.Contains(candidate))
            {
                return candidate;
            }

            suffixNumber++;
        }
    }
}
