/*
 * A tree over the AppOptions rows that are not deleted, described to TreeNodes as table
 * APP_REGISTRY keyed by ID and sortable.
 */
using System.Linq;
using Renvarel.Context;

namespace Renvarel.Common
{
    public class RegistryTree : TreeNodes
    {
        public RegistryTree(SharedDbContext db) : base(db, db.AppOptions.Where(x => !x.IS_DELETED), new TreeNodeMeta
        {
            TableName = "APP_REGISTRY",
            KeyName = "ID",
            Sortable = true
        })
        { }
    }
}
