/*
 * Detaches every tracked entity, copying the entries to a list before changing their state.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;

public static class DbContextExtensions
{
    public static void DetachAllEntities(this DbContext context)
    {
        foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State != EntityState.Detached).ToList())
            entry.State = EntityState.Detached;
    }
}
