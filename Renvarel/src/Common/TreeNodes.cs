using Renvarel.Context;
using Microsoft.EntityFrameworkCore;
using NLog;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Common
{
    /// <summary>
    /// Рабочий класс дерева
    /// </summary>
    public class TreeNodes
    {
        /// <summary>
        /// Кеш дерева
        /// </summary>
        protected Dictionary<int, TreeNode>? rows;
        /// <summary>
        /// Объект контекста
        /// </summary>
        protected readonly SharedDbContext db;
        /// <summary>
        /// Запрос
        /// </summary>
        protected readonly IQueryable<TreeNode> query;
        /// <summary>
        /// Мета
        /// </summary>
        protected readonly TreeNodeMeta? meta;
        /// <summary>
        /// Логгер
        /// </summary>
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="db">Объект контекста</param>
        /// <param name="query">Запрос</param>
        /// <param name="meta">Метаданные</param>
        public TreeNodes(SharedDbContext db, IQueryable<TreeNode> query, TreeNodeMeta? meta = null)
        {
            this.db = db;
            this.query = query;
            this.meta = meta;
        }

        /// <summary>
        /// Получить строки
        /// </summary>
        /// <returns>Список строк</returns>
        public Dictionary<int, TreeNode> GetRows()
        {
            if (rows == null)
            {
                // The cache is loaded once and reused. Parent and Children links are not filled in
                // here.
                rows = query.ToDictionary(x => x.NODE_ID);
            }
            return rows;
        }

        /// <summary>
        /// Переместить узел
        /// </summary>
        /// <param name="ev">Событие</param>
        /// <param name="autoRecalc">Пересчитать дерево</param>
        public async Task MoveNodeAsync(TreeNodeEvent ev, bool autoRecalc = true)
        {
            BuildTree();

            var ids = new List<int>();
            if (!string.IsNullOrEmpty(ev.SourceIds))
            {
                ids.AddRange(ev.SourceIds.Split(',').Select(x => int.Parse(x)));
            }
            else
            {
                ids.Add(ev.SourceId);
            }

            if (ev.Where == "after" || ev.Where == "first")
            {
                // Each "after" move lands directly after the same target, and each "first" move
                // before the first child, so moving the ids in reverse order leaves them in their
                // original order. For example, moving 3,4,5 after 9 gives 9,3,4,5.
                ids.Reverse();
            }

            foreach (var sourceId in ids)
            {
                ev.SourceId = sourceId;
                await MoveNode(ev);
            }

            // One save covers every move in the batch. RecalcAsync then renumbers the whole tree
            // afterwards.
            await db.SaveChangesAsync();

            if (autoRecalc)
            {
                await RecalcAsync();
            }
        }

        protected static async Task MoveNodeAsync(Func<int, TreeNodeEvent, Task<bool>> method, TreeNodeEvent ev)
        {
            var ids = new List<int>();
            if (!string.IsNullOrEmpty(ev.SourceIds))
            {
                // The list is reversed for every Where value here, not only for "after", so each
                // call to method gets the ids from last to first.
                ids.AddRange(ev.SourceIds.Split(',').Select(x => int.Parse(x)).Reverse());
            }
            else
            {
                ids.Add(ev.SourceId);
            }

            foreach (var id in ids)
            {
                await method(id, ev);
            }
        }

        private async Task MoveNode(TreeNodeEvent ev)
        {
            if (meta != null)
            {
                // When meta is set, the whole move is delegated to the database procedure and the
                // in-memory cache is not touched.
                await db.Database.ExecuteSqlRawAsync("exec tree_move_node @table_name={0}, @key_name={1}, @where_rows={2}, @source_id={3}, @target_id={4}, @where={5}"
                    , meta.TableName, meta.KeyName, meta.WhereClause, ev.SourceId, ev.TargetId, ev.Where);
            }
            else
            {
                // The source is loaded from query so that EF tracks it and the changes are saved,
                // while the target is read from the rows cache. This branch needs the cache, so
                // BuildTree must run before it.
                var source = query.FirstOrDefault(x => x.NODE_ID == ev.SourceId);
                var target = rows.FirstOrDefault(x => x.Value.NODE_ID == ev.TargetId).Value;
                int? oldParentId = source.PARENT_ID;
                int? newParentId = null;

                if (ev.Where == "into")
                {
                    newParentId = target?.NODE_ID;
                    source.PARENT_ID = newParentId;
                    source.LEVEL_ID = (target?.LEVEL_ID ?? 0) + 1;
                    // Taking the maximum sibling SORT_ID plus one puts the node last. When there
                    // are no siblings the result is 1. The maximum includes the source itself if
                    // it already sits under this parent.
                    source.SORT_ID = (rows.Where(x => x.Value.PARENT_ID == newParentId).Max(x => x.Value.SORT_ID) ?? 0) + 1;
                }
                else if (ev.Where == "first")
                {
                    newParentId = target?.NODE_ID;
                    source.PARENT_ID = newParentId;
                    source.LEVEL_ID = (target?.LEVEL_ID ?? 0) + 1;
                    // Taking the minimum sibling SORT_ID minus one puts the node first. For
                    // example, a smallest value of 3 gives 2. When there are no siblings the
                    // default of 2 gives 1.
                    source.SORT_ID = (rows.Where(x => x.Value.PARENT_ID == source.PARENT_ID).Min(x => x.Value.SORT_ID) ?? 2) - 1;
                }
                else if (ev.Where == "after")
                {
                    newParentId = target?.PARENT_ID;
                    // PARENT_ID and LEVEL_ID change only when the node actually moves to another
                    // parent, so a reorder among siblings keeps its level.
                    if (oldParentId != newParentId)
                    {
                        source.PARENT_ID = newParentId;
                        source.LEVEL_ID = target?.LEVEL_ID ?? 1;
                    }

                    if (target != null)
                    {
                        var sort1 = target.SORT_ID;
                        var row = rows
                            .OrderBy(x => x.Value.SORT_ID)
                            .FirstOrDefault(x => x.Value.PARENT_ID == newParentId && x.Value.SORT_ID > sort1);
                        var sort2 = row.Value?.SORT_ID ?? sort1 + 2;

                        // The new SORT_ID is the midpoint between the target and the next sibling,
                        // which is why SORT_ID is a double. For example, a target at 4 and a next
                        // sibling at 5 give 4.5, and with no next sibling sort2 = sort1 + 2, so
                        // the node lands at sort1 + 1. RecalcAsync later renumbers these back to
                        // whole numbers.
                        source.SORT_ID = (sort1 + sort2) / 2;
                    }
                    else
                    {
                        // When there is no target, the node gets the largest SORT_ID across all
                        // cached rows and not just among its siblings. When rows is empty it gets
                        // 1.
                        source.SORT_ID = rows.Max(x => x.Value.SORT_ID) ?? 1;
                    }
                }

                await db.SaveChangesAsync();

                // The cache entry is updated by hand so that later moves in the same batch read
                // the new parent and order without rebuilding the tree.
                var cache = rows[source.NODE_ID];
                cache.PARENT_ID = source.PARENT_ID;
                cache.SORT_ID = source.SORT_ID;

                // Both the old and the new parent get HAS_CHILDS recalculated, because one may
                // have lost its last child and the other gained its first.
                if (oldParentId != null)
                {
                    CalcHasChilds((int)oldParentId);
                }
                if (newParentId != null)
                {
                    CalcHasChilds((int)newParentId);
                }
            }
        }

        /// <summary>
        /// Удалить узел
        /// </summary>
        /// <param name="node">Объект</param>
        public async Task DeleteNodeAsync(TreeNode node)
        {
            BuildTree();

            var cache = rows[node.NODE_ID];
            // The deleted flag is copied from the passed node onto the cached instance, and then
            // pushed down to every descendant. This same path also restores a branch when the flag
            // is false.
            cache.IS_DELETED = node.IS_DELETED;

            await DeleteChildren(cache);

            if (node.PARENT_ID.HasValue)
            {
                CalcHasChilds(node.PARENT_ID.Value);
            }
        }

        /// <summary>
        /// Найти родительские узлы
        /// </summary>
        /// <param name="children">Список дочерних узлов</param>
        /// <returns>Список найденных родительских узлов</returns>
        public List<int> GetParents(IEnumerable<int> children)
        {
            BuildTree();
            var result = new List<int>();

            foreach (var child in children)
            {
                GetParentsRecursive(result, child);
            }
            return result;
        }

        /// <summary>
        /// Подготовка к сериализации
        /// </summary>
        public void PrepareSerialize()
        {
            if (rows == null)
            {
                return;
            }

            foreach (var row in rows)
            {
                // Parent and Children are cleared so that the cyclic references do not break
                // serialization. A later BuildTree without ensure will not restore them.
                row.Value.Parent = null;
                row.Value.Children.Clear();
            }
        }

        /// <summary>
        /// Пересчитать нумерацию дерева
        /// </summary>
        protected async Task RecalcAsync()
        {
            // Перестановка из SQL
            if (meta != null)
            {
                await db.Database.ExecuteSqlRawAsync("exec tree_calc_nodes @table_name={0}, @key_name={1}, @where_rows={2}, @sortable={3}"
                    , meta.TableName, meta.KeyName, meta.WhereClause, meta.Sortable);
            }
            // Перестановка средствами C#
            else
            {
                // The tree is reloaded with ensure so the renumbering starts from the current
                // database state and not from a stale cache.
                BuildTree(true);
                int number = 1;
                // SORT_ID is numbered depth-first across the whole tree, so each parent comes
                // right before its descendants. Deleted nodes are skipped and keep their old
                // values. Ties are broken by NODE_ID so the order is fixed.
                foreach (var row in rows
                    .Where(x => x.Value.PARENT_ID == null && x.Value.IS_DELETED == false)
                    .OrderBy(x => x.Value.SORT_ID)
                    .ThenBy(x => x.Value.NODE_ID))
                {
                    row.Value.SORT_ID = number++;
                    Sorting(row.Value, ref number);
                }
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Построить дерева объектов, если оно не было построено ранее, или требуется перестроить его принудительно
        /// </summary>
        /// <param name="ensure">Признак принудительного перестроения дерева</param>
        protected void BuildTree(bool ensure = false)
        {
            // Once rows is loaded and ensure is false, nothing is rebuilt. Parent and Children
            // links stay as they were, even after PrepareSerialize has cleared them.
            if (rows == null || ensure)
            {
                rows = query.ToDictionary(x => x.NODE_ID);
            }
            else
            {
                return;
            }

            foreach (var row in rows)
            {
                var v = row.Value;
                // Linking every row to every other row scans the dictionary for each node, so this
                // costs O(n²) for n rows.
                v.Parent = v.PARENT_ID != null ? rows.SingleOrDefault(x => x.Value.NODE_ID == v.PARENT_ID).Value : null;
                v.Children.Clear();
                v.Children.AddRange(rows.Where(x => x.Value.PARENT_ID == v.NODE_ID).Select(x => x.Value));
            }

            // Root nodes are any row with no Parent in the cache, including nodes whose PARENT_ID
            // points outside the query. Each root gets level 1 and its descendants are numbered
            // from there.
            foreach (var row in rows.Where(x => x.Value.Parent == null))
            {
                var v = row.Value;
                v.LEVEL_ID = 1;

                if (v.Children.Any())
                {
                    Outline(v);
                }
            }
        }

        private void Sorting(TreeNode parent, ref int number)
        {
            foreach (var child in parent.Children.Where(x => x.IS_DELETED == false).OrderBy(x => x.SORT_ID).ThenBy(x => x.NODE_ID))
            {
                child.SORT_ID = number++;
                if (child.Children.Any())
                {
                    Sorting(child, ref number);
                }
            }
        }

        private void Outline(TreeNode parent)
        {
            foreach (var child in parent.Children)
            {
                child.LEVEL_ID = parent.LEVEL_ID + 1;

                if (child.Children.Any())
                {
                    Outline(child);
                }
            }
        }

        private void GetParentsRecursive(List<int> list, int parentId)
        {
            // An id that is already in the list is skipped, so shared ancestors appear only once
            // and the walk stops at cycles.
            if (list.FindIndex(x => x == parentId) < 0)
            {
                if (rows.TryGetValue(parentId, out TreeNode parent))
                {
                    list.Add(parentId);

                    if (parent.PARENT_ID != null)
                    {
                        GetParentsRecursive(list, parent.PARENT_ID.Value);
                    }
                }
                else
                {
                    // An id missing from the cache is logged and not added. The walk goes no
                    // further up that branch.
                    logger.Error($"getParentsRecursive not found rows[{parentId}]");
                }
            }
        }

        private async Task DeleteChildren(TreeNode parent)
        {
            foreach (var child in parent.Children)
            {
                child.IS_DELETED = parent.IS_DELETED;

                DeleteChildrenRecursive(child);
            }
            await db.SaveChangesAsync();
        }

        private void DeleteChildrenRecursive(TreeNode parent)
        {
            foreach (var child in parent.Children)
            {
                child.IS_DELETED = parent.IS_DELETED;

                if (child.Children.Any())
                {
                    DeleteChildrenRecursive(child);
                }
            }
        }

        private void CalcHasChilds(int parentId)
        {
            var item = query.FirstOrDefault(x => x.NODE_ID == parentId);
            // Only children that are not deleted count toward HAS_CHILDS. Each call saves on its
            // own, outside any batch save.
            item.HAS_CHILDS = query.Where(x => x.PARENT_ID == parentId).Where(x => x.IS_DELETED == false).Any();

            db.SaveChanges();
        }
    }

    /// <summary>
    /// Интерфейс элемента дерева
    /// </summary>
    public abstract class TreeNode
    {
        private List<TreeNode>? children;

        /// <summary>
        /// Конструктор
        /// </summary>
        public TreeNode()
        {
            // Both flags start as false so a new node counts as a childless, live leaf.
            HAS_CHILDS = false;
            IS_DELETED = false;
        }

        /// <summary>
        /// Объект родительского объекта
        /// </summary>
        [NotMapped]
        public TreeNode? Parent { get; set; }

        /// <summary>
        /// Список дочерних объектов
        /// </summary>
        [NotMapped]
        public List<TreeNode> Children => children ??= []; 
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public abstract int NODE_ID { get; set; }

        /// <summary>
        /// Идентификатор родительского объекта
        /// </summary>
        public int? PARENT_ID { get; set; }
        /// <summary>
        /// Наименование
        /// </summary>
        public string? NAME { get; set; }

        /// <summary>
        /// Признак наличия дочерних объектов
        /// </summary>
        public bool? HAS_CHILDS { get; set; }

        /// <summary>
        /// Уровень объекта в дереве
        /// </summary>
        public int? LEVEL_ID { get; set; }
        /// <summary>
        /// Сортировка
        /// </summary>
        public virtual double? SORT_ID { get; set; }

        /// <summary>
        /// Признак удаленного объекта
        /// </summary>
        public bool IS_DELETED { get; set; }
    }

    /// <summary>
    /// Событие
    /// </summary>
    public class TreeNodeEvent
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public TreeNodeEvent()
        {
            // With no explicit rule, a move puts the node into the target as its last child.
            Where = "into";
        }

        /// <summary>
        /// идентификатор перемещаемого объекта
        /// </summary>
        public int SourceId { get; set; }

        /// <summary>
        /// Идентификаторы перемещаемых объектов, разделенные запятыми
        /// </summary>
        public string SourceIds { get; set; }

        /// <summary>
        /// Перемещаемые объекты
        /// </summary>
        public TreeNode[] Sources { get; set; }

        /// <summary>
        /// Идентификатор объекта назначения
        /// </summary>
        public int? TargetId { get; set; }

        /// <summary>
        /// Строковое имя правила перемещения (into, first, after)
        /// </summary>
        public string Where { get; set; }

        /// <summary>
        /// Признак принудительного выполнения, игнорируя ограничения уровня таблицы и аутентификации
        /// </summary>
        public bool Enforce { get; set; }
    }

    /// <summary>
    /// Мета-данные дерева
    /// </summary>
    public class TreeNodeMeta
    {
        /// <summary>
        /// Имя таблицы
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Имя ключа
        /// </summary>
        public string KeyName { get; set; }

        /// <summary>
        /// Выражение WHERE в перестановках
        /// </summary>
        public string WhereClause { get; set; }

        /// <summary>
        /// Признак перестановок в таблице
        /// </summary>
        public bool Sortable { get; set; }
    }
}
