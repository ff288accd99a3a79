/*
 * Manages folders of object references that are scoped by a keyword, mostly by calling stored
 * procedures through EF Core raw SQL and through Dapper on the context's connection. Folder rows
 * live in OBJS_FOLDERs, and their contents live in objs_folders_details, keyed by folder, object
 * type and object id. Most changes first pass AssertEdit, which throws a ReglamentException, and
 * tree placement is delegated to ObjsFoldersTreeNodes. Each user gets a buffer folder, looked up
 * or created by BufferId, and the id -1 stands for it in GetFolder, GetFolderPath and Info.
 * Changing methods return the folder re-read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvarel.Core;
using Renvarel.Context;
using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;


// Каркас для работы с фолдерами объектов
namespace Renvarel.Common
{
    public class ObjsFoldersBase
    {
        /// <summary>
        /// Supplies the current user id passed to the procedures and stamped on added and updated
        /// rows.
        /// </summary>
        protected readonly Application Application;
        /// <summary>
        /// Shared context: SaveChanges calls here also flush any other changes pending on it.
        /// </summary>
        protected readonly SharedDbContext db;
        /// <summary>
        /// Scopes the folders: it is passed to the view and calc procedures, stamped on new folders
        /// and used to filter the tree nodes; it defaults to "common".
        /// </summary>
        public string KEYWORD;

        public ObjsFoldersBase(Application app, SharedDbContext ctx, string keyword = "common")
        {
            db = ctx;
            Application = app;
            KEYWORD = keyword;
        }

        public OBJS_FOLDER[] GetFolders(ObjsFoldersFilter filter = null)
        {
            filter = filter ?? new ObjsFoldersFilter();
            // A null filter becomes an empty one, so each filter field goes with its default.
            // FromSqlRaw turns the {n} placeholders into parameters instead of splicing values
            // into the text.
            return db.OBJS_FOLDERs.FromSqlRaw(@"
            exec objs_folders_view
                @mol_id = {0},
                @keyword = {1},
                @root_id = {2},
                @parent_id = {3},
                @search = {4},
                @obj_type = {5},
                @obj_id = {6},
                @ids = {7}", Application.UserId, KEYWORD, filter.RootId, filter.ParentId, filter.Search, filter.OBJ_TYPE, filter.OBJ_ID, filter.Ids).ToArray();
        }

        public OBJS_FOLDER[] GetFoldersByRef(int objId)
        {
            // Only OBJ_ID is set, so the result is the folders holding a reference to that object.
            return GetFolders(new ObjsFoldersFilter
            {
                OBJ_ID = objId,
            });
        }


        public OBJS_FOLDER GetFolder(int id)
        {
            // -1 is the shorthand for the caller's buffer; resolving it may create the buffer.
            if (id == -1)
            {
                return db.OBJS_FOLDERs.Find(BufferId());
            }

            // Find returns null for an unknown id, and callers pass that null on.
            return db.OBJS_FOLDERs.Find(id);
        }

        public string GetFolderPath(int folderId)
        {
            // The buffer gets a fixed name without a database call.
            if (folderId == -1)
            {
                return "Буфер";
            }

            DynamicParameters dp = new DynamicParameters();
            dp.Add("folder_id", folderId);
            // Size -1 leaves the output string without a length limit; a null result becomes "<не
            // определено>".
            dp.Add("path", null, DbType.String, ParameterDirection.Output, -1);
            db.Database.GetDbConnection().Query<dynamic>("objs_folder_path", dp, commandType: CommandType.StoredProcedure);
            return dp.Get<String>("path") ?? "<не определено>"; 
        }

        public void AssertEdit(int folderId)
        {
            // Callers invoke this before any write, so a denied folder stops the operation with
            // nothing changed.
            if (!db.AllowEditFolder(folderId))
            {
                throw new Reglaments.ReglamentException();
            }
        }


        public async Task<OBJS_FOLDER> AddFolder(TreeNodeEvent ev, string objType = null)
        {
            // The new folder goes under the target, so the target is checked as in MoveFolder.
            if (ev.TargetId != null)
            {
                // The check happens before any insert, so a denied target leaves no orphan row.
                AssertEdit((int)ev.TargetId);
            }

            // nodeId only builds the default name: with a highest NODE_ID of 41 the name is "Новая
            // папка #42", and an empty table gives "#1" through the null-to-0 step. NODE_ID itself
            // is not set here and is read back after saving.
            var nodeId = (db.OBJS_FOLDERs.Max(x => (int?)x.NODE_ID) ?? 0) + 1;
            var row = new OBJS_FOLDER
            {
                KEYWORD = KEYWORD,
                OBJ_TYPE = objType,
                NAME = "Новая папка #" + nodeId,
                STATUS_ID = (int)ObjsFoldersStatuses.Opened,
                ADD_DATE = DateTime.Now,
                ADD_MOL_ID = Application.UserId,
            };
            db.OBJS_FOLDERs.Add(row);
            // The row must be saved first so that it has a NODE_ID before the tree move and the
            // oninsert procedure use it.
            await db.SaveChangesAsync();

            ObjsFoldersTreeNodes dataNodes = new ObjsFoldersTreeNodes(db, Application, KEYWORD);
            // The event now points at the new row, so MoveNodeAsync places it under TargetId.
            ev.SourceId = row.NODE_ID;
            //load node to db dataNodes
            await dataNodes.MoveNodeAsync(ev);

            //обновляем информацию в метаданных
            await db.Database.ExecuteSqlRawAsync(
                "exec objs_folder_oninsert @folder_id = {0}", row.NODE_ID);

            return GetFolder(row.NODE_ID);
        }


        public async Task<OBJS_FOLDER> UpdateFolder(OBJS_FOLDER row)
        {
            this.AssertEdit(row.NODE_ID);
            // An unknown NODE_ID saves nothing, and the method then returns null from GetFolder.
            var data = db.OBJS_FOLDERs.SingleOrDefault(x => x.NODE_ID == row.NODE_ID);
            if (data != null)
            {
                // A change of IS_DELETED goes only through the toggle procedure; the name, status
                // and type sent with it are ignored in that case.
                if(data.IS_DELETED != row.IS_DELETED)
                {
                    var nodes = new ObjsFoldersTreeNodes(db, Application, KEYWORD);
                    await nodes.ToggleNodeAsync(row);
                }
                else
                {
                    data.NAME = row.NAME;
                    // A null OBJ_TYPE keeps the stored type, while NAME and STATUS_ID are always
                    // copied, even when null.
                    data.OBJ_TYPE = row.OBJ_TYPE ?? data.OBJ_TYPE;
                    data.STATUS_ID = row.STATUS_ID;
                    data.UPDATE_DATE = DateTime.Now;
                    data.UPDATE_MOL_ID = Application.UserId;
                    await db.SaveChangesAsync();
                }
            }

            return GetFolder(row.NODE_ID);
        }

        public async Task<OBJS_FOLDER> MoveFolder(TreeNodeEvent ev)
        {
            // The main source, every id in the comma-separated SourceIds and the target are all
            // checked before anything moves, so one denied folder stops the whole move; a
            // non-numeric entry makes int.Parse throw FormatException.
            AssertEdit(ev.SourceId);
            if (!string.IsNullOrEmpty(ev.SourceIds))
            {
                foreach (string id in ev.SourceIds.Split(","))
                {
                    AssertEdit(int.Parse(id));
                }
            }
            if(ev.TargetId != null)
            {
                AssertEdit((int)ev.TargetId);
            }
            var nodes = new ObjsFoldersTreeNodes(db, Application, KEYWORD);
            // MoveFolder returns the main source folder even when several are moved.
            await nodes.MoveNodeAsync(ev);
            return GetFolder(ev.SourceId);
        }

        /// <summary>
        /// Добавляем объекты в папку
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="objType"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public async Task<object> AddRows(int folderId, string objType, int[] ids = null)
        {
            this.AssertEdit(folderId);
            //необходимо перед обработкой проверить и восстановить папку и ее родителей, если она в корзине
            await db.Database.ExecuteSqlRawAsync("exec objs_folders_restore @folder_id = {0}", folderId);

            // With null ids, the buffer's objects of objType are copied into the folder, skipping
            // those already there.
            if (ids == null)
            {
                await db.Database.ExecuteSqlRawAsync(@"
                    insert into objs_folders_details(folder_id, obj_type, obj_id, add_mol_id)
                    select {0}, obj_type, obj_id, {2} from objs_folders_details x
                    where folder_id = {1}
                        and obj_type = {3}
                        and not exists(select obj_id from objs_folders_details where folder_id = {0} and obj_type = x.obj_type and obj_id = x.obj_id)
                    ", folderId, BufferId(), Application.UserId, objType);
            }
            else
            {
                // The ids go as one comma string, e.g. [5, 7] as "5,7"; an empty array sends ""
                // rather than falling back to the buffer copy.
                var sIds = String.Join(',', ids);
                await db.Database.ExecuteSqlRawAsync(
                    "exec objs_folder_addrows @mol_id = {0}, @folder_id = {1}, @obj_type = {2}, @obj_ids = {3}",
                     Application.UserId, folderId, objType, sIds);
            }

            //обновляем время обновления папки
            await this.UpdateFolderTimestamp(folderId);

            return GetFolder(folderId);
        }

        /// <summary>
        /// Удаляем объекты из  папки
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="objType"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public async Task<object> RemoveRows(int folderId, string objType, int[] ids = null)
        {
            this.AssertEdit(folderId);
            await db.Database.ExecuteSqlRawAsync("exec objs_folders_restore @folder_id = {0}", folderId);
            // With null ids, the self-join removes from the folder every object of objType that is
            // also in the buffer; otherwise objs_folder_rmrows receives the comma-joined ids.
            if (ids == null)
            {
                await db.Database.ExecuteSqlRawAsync(@"
                    delete x from objs_folders_details x
                        join objs_folders_details xx on xx.folder_id = {1} and xx.obj_type = x.obj_type and xx.obj_id = x.obj_id
                    where x.folder_id = {0} and x.obj_type = {2}
                    ", folderId, BufferId(), objType);
            }
            else
            {
                var sIds = String.Join(',', ids);
                await db.Database.ExecuteSqlRawAsync(
                    "exec objs_folder_rmrows @mol_id = {0}, @folder_id = {1}, @obj_type = {2}, @obj_ids = {3}",
                     Application.UserId, folderId, objType, sIds);
            }

            //обновляем время обновления папки
            await this.UpdateFolderTimestamp(folderId);

            return GetFolder(folderId);
        }
        /// <summary>
        /// Очищаем папку 
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public async Task<bool> ClearRows(int folderId)
        {
            // Removes objects of every type and, unlike AddRows and RemoveRows, leaves the
            // folder's update stamp as it was.
            this.AssertEdit(folderId);
            await db.Database.ExecuteSqlRawAsync("exec objs_folders_restore @folder_id = {0}", folderId);        
            await db.Database.ExecuteSqlRawAsync("delete from objs_folders_details where folder_id = {0}", folderId);
            return true;
        }

        public async Task UpdateFolderTimestamp(int folderId)
        {
            // FindAsync can answer from tracked entities, and a missing folder is skipped.
            var data = await db.OBJS_FOLDERs.FindAsync(folderId);
            if (data != null)
            {
                //обновляем timestamp для папки
                data.UPDATE_DATE = DateTime.Now;
                data.UPDATE_MOL_ID = Application.UserId;
            }
            // Runs even when the folder is not found.
            await db.SaveChangesAsync();
        }

        public async Task<bool> DoAction(int folderId, string actionName)
        {
            // No AssertEdit here: the action name goes to objs_folder_action as given, and true is
            // returned whenever the call does not throw.
            await db.Database.ExecuteSqlRawAsync(
                "exec objs_folder_action @mol_id = {0}, @action_name = {1}, @folder_id = {2}",
                Application.UserId, actionName, folderId);
            return true;
        }

        public async Task<IEnumerable<OBJS_FOLDER>> CompareFolders(CompareFoldersParams folders)
        {
            // Both id lists go as comma strings, e.g. A = [1, 2] as "1,2"; the procedure receives
            // them as plain text parameters.
            return await db.Database.GetDbConnection().QueryAsync<OBJS_FOLDER>("exec objs_folders_compare @mol_id = @userId, @a = @a, @b = @b",
                new
                {
                    userId = Application.UserId,
                    a = string.Join(",", folders.A),
                    b = string.Join(",", folders.B),
                });
        }

        /// <summary>
        /// Расчитываем и актуализируем состав папок
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Calc()
        {
            // Covers every folder of this instance's keyword for the current user, not one folder.
            await db.Database.ExecuteSqlRawAsync("exec objs_folders_calc @mol_id = {0}, @keyword = {1}", Application.UserId, KEYWORD);
            return true;
        }

        /// <summary>
        /// Расчеттная информация о папке
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public async Task<OBJS_FOLDER_INFO> Info(int folderId)
        {
            if (folderId == -1)
            {
                folderId = BufferId();
            }
            // QueryFirstAsync throws when the procedure returns no row.
            return await db.Database.GetDbConnection().QueryFirstAsync<OBJS_FOLDER_INFO>("exec objs_folder_info @folder_id = @folderId", new { folderId = folderId });
        }

        public async Task<IEnumerable<ObjsFolderRefItem>> GetLinks(int folderId, ObjsFolderRefsFilter filter)
        {
            // filter must not be null, because its two type fields are read directly.
            return await db.Database.GetDbConnection().QueryAsync<ObjsFolderRefItem>(
                "exec objs_folder_getrefs @mol_id = @UserId, @folder_id = @folderId, @obj_type_source = @ObjTypeSource, @obj_type_target = @ObjTypeTarget",
                new
                {
                    UserId = Application.UserId,
                    folderId = folderId,
                    ObjTypeSource = filter.ObjTypeSource,
                    ObjTypeTarget = filter.ObjTypeTarget,
                });
        }

        /// <summary>
        /// Определяет состав опеределенного типа объекта
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="objType"></param>
        /// <returns></returns>
        public int[] GetFolderIds(int folderId, string objType)
        {
            // Reads the details table directly, with no rights check and no restore.
            return db.OBJS_FOLDERS_DETAILs.Where(x => x.FOLDER_ID == folderId && x.OBJ_TYPE == objType).Select(x => x.OBJ_ID).ToArray();
        }

        public int BufferId()
        {
            // Matches on the fixed keyword "BUFFER" and the owner, not on the instance KEYWORD, so
            // every ObjsFoldersBase of the same user shares one buffer.
            var data = db.OBJS_FOLDERs.FirstOrDefault(x => x.KEYWORD == "BUFFER" && x.ADD_MOL_ID == Application.UserId);
            if (data == null)
            {
                //create buffer for user
                data = new Context.OBJS_FOLDER
                {
                    KEYWORD = "BUFFER",
                    STATUS_ID = (int)ObjsFoldersStatuses.System,
                    NAME = "Буфер",
                    ADD_DATE = DateTime.Now,
                    ADD_MOL_ID = Application.UserId,
                };
                db.OBJS_FOLDERs.Add(data);
                // The synchronous save gives the new buffer its NODE_ID at once, and any other
                // changes pending on the context are saved with it.
                db.SaveChanges();
            }
            return data.NODE_ID;
        }

        /// <summary>
        /// Определяем какие объекты из переданного списка выбраны и есть в буфере
        /// </summary>
        /// <param name="objType"></param>
        /// <param name="dataIds"></param>
        /// <returns></returns>
        public int[] GetBufferSelected(String objType, int[] dataIds)
        {
            int folderId = BufferId();
            String ids = String.Join(',', dataIds);
            // Returns those of dataIds that the procedure reports in the buffer under objType,
            // e.g. dataIds [1, 2, 3] go as "1,2,3".
            return db.Database.GetDbConnection().Query<int>("exec objs_folder_contains @folder_id = @folderId, @obj_type = @objType, @ids = @ids",
                new
                {
                    folderId = folderId,
                    objType = objType,
                    ids = ids,
                }).ToArray();
        }

        /// <summary>
        /// Идентификаторы объектов конкретного типа из папки
        /// </summary>
        /// <param name="objType"></param>
        /// <returns></returns>
        public int[] GetBufferIds(string objType)
        {
            return GetFolderIds(BufferId(), objType);
        }

        /// <summary>
        /// Определяем кол-во объектов в буфере
        /// </summary>
        /// <param name="objType"></param>
        /// <returns></returns>
        public int GetBufferCount(string objType)
        {
            int folderId = BufferId();
            // Counts detail rows of that type in the buffer.
            return db.OBJS_FOLDERS_DETAILs.Count(x => x.FOLDER_ID == folderId && x.OBJ_TYPE == objType);
        }

        public async Task<object> BufferAddRows(string objType, int[] ids)
        {
            // Goes through AddRows, so the buffer also gets the rights check, the restore and the
            // update stamp.
            return await this.AddRows(BufferId(), objType, ids);
        }

        public async Task<object> BufferRemoveRows(string objType, int[] ids)
        {
            return await this.RemoveRows(BufferId(), objType, ids);
        }

        public object BufferClear(String objType)
        {
            int folderId = BufferId();

            // "undefined" or "all" clears every type; any other value deletes only that type, and
            // there is no rights check or stamp update here, unlike RemoveRows.
            if (objType == "undefined" || objType == "all")
            {
                db.Database.ExecuteSqlRaw("delete from objs_folders_details where folder_id = {0}", folderId);
            }
            else
            {
                db.Database.ExecuteSqlRaw("delete from objs_folders_details where folder_id = {0} and obj_type = {1}", folderId, objType); 
            }

            return GetFolder(folderId);
        }
    }
}
