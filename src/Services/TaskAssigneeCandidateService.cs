/*
 * Collects the active contacts who can be assigned a task: the current user plus each project team
 * member's contact, with duplicates by Id dropped, then sorted by display name ignoring case.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class TaskAssigneeCandidateService
{
    public static IReadOnlyList<Contact> Build(Project project, Contact? currentUserContact)
    {
        List<Contact> contacts = [];

        AddIfAvailable(contacts, currentUserContact);

        if (project is not null)
        {
            foreach (Contact? contact in project.TeamMembers
                         .Select(teamMember => teamMember.Contact)
                         .Where(contact => contact is not null))
            {
                AddIfAvailable(contacts, contact);
            }
        }

        return contacts
            .OrderBy(contact => contact.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static void AddIfAvailable(ICollection<Contact> contacts, Contact? contact)
    {
        // Null and inactive contacts are skipped, and a contact already added, such as a current
        // user who is also on the team, is not added a second time.
        if (contact is null ||
            !contact.Active ||
            contacts.Any(existing => existing.Id == contact.Id))
        {
            return;
        }

        contacts.Add(contact);
    }
}
