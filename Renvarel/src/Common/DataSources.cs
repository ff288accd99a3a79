/*
 * Paging and sorting state for list views; map2args copies it into DataSourceSelectArguments for a
 * paged query.
 */
namespace Renvarel.Common
{
    public class DataSource : DataPager
    {
        public DataSource()
        {
            CurrentPage = 1;
            PageSize = 30;
        }

        public string Search { get; set; }
        public string SortField { get; set; }
        public bool SortDirection { get; set; }
        public override string SortExpression
        {
            get
            {
                if (SortField == null) return null;
                // True means ascending with no suffix, and false appends DESC. For example, "NAME"
                // with false gives "NAME DESC".
                return SortField + (SortDirection ? " " : " DESC");
            }
        }

        /// <summary>
        /// Zero-based offset of the first row: page 3 with 30 rows per page starts at 60.
        /// </summary>
        public int StartRowIndex => (CurrentPage - 1) * PageSize;

        public object[] Data { get; set; }    
    }


    public class DataPager
    {
        public int ItemsPerPage { get; set; }
        /// <summary>
        /// PageSize and ItemsPerPage are one value under two names.
        /// </summary>
        public int PageSize { get => ItemsPerPage; set => ItemsPerPage = value; }
        public int TotalItems { get; set; }
        public int CurrentPage { get; set; }
        public virtual string SortExpression { get; set; }

        public DataPager()
        {
            CurrentPage = 1;
        }

        public void map2args(DataSourceSelectArguments args)
        {
            args.MaximumRows = PageSize;
            args.SortExpression = SortExpression;
            args.StartRowIndex = (CurrentPage - 1) * PageSize;
            // Always asks the query for the total row count, whatever the current page.
            args.RetrieveTotalRowCount = true;
        }
    }
}
