namespace Renvarel.Common
{
    /// <summary>
    /// Filled by Dapper from objs_folder_getrefs, so property names must match its column names.
    /// </summary>
    public class ObjsFolderRefItem
    {
        /// <summary>
        /// Объект по которому надо перейти
        /// </summary>
        public string OBJ_TYPE { get; set; }
        public string OBJ_URL { get; set; }
        public string OBJ_NAME { get; set; }
    }
}
