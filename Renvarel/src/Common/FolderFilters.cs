/*
 * Parameter holders: two folder id lists for comparison, and source and target object types.
 */
namespace Renvarel.Common
{
    public class CompareFoldersParams
    {
        public int[] A { get; set; }
        public int[] B { get; set; }
    }

    public class ObjsFolderRefsFilter
    {
        public string ObjTypeSource { get; set; }
        public string ObjTypeTarget { get; set; }
    }
}
