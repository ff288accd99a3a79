/*
 * Binds the shared TreeNodes logic to OBJS_FOLDERs rows of one keyword. Moves go through the
 * context's ObjsFoldersMove, and toggles go through ObjsFoldersToggle, which UpdateFolder uses
 * when IS_DELETED changes.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Renvarel.Context;
using Renvarel.Core;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

namespace Renvarel.Common
{
    // Список веток для фолдеров объектов
    public class ObjsFoldersTreeNodes: TreeNodes
    {
        public ObjsFoldersTreeNodes(SharedDbContext db, Application application, string keyword): base(db, db.OBJS_FOLDERs.Where(x => x.KEYWORD == keyword), null)
        {
        }

        public async Task MoveNodeAsync(TreeNodeEvent ev)
        {
            await MoveNodeAsync(db.ObjsFoldersMove, ev);
        }

        public async Task ToggleNodeAsync(TreeNode node) //toggle 
        {
            // Only NODE_ID is read from the node.
            await db.ObjsFoldersToggle(node.NODE_ID);
        }
    }
}
