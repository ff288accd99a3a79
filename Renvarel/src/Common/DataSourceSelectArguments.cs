/*
 * Holds the paging, sorting and total-count options of a select; DataPager.map2args fills it.
 */
namespace Renvarel.Common
{
    public class DataSourceSelectArguments
    {
        public int MaximumRows { get; set; }
        public string SortExpression { get; set; }
        public int StartRowIndex { get; set; }
        public int TotalRowCount { get; set; }
        public bool RetrieveTotalRowCount { get; set; }
    }
}
