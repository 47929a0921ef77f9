namespace ELTENOR.Models
{
    /// <summary>
    /// The paging and search a table posts.
    /// </summary>
    public class DataTableModel
    {
        public int draw { get; set; }
        public int start { get; set; }
        public int length { get; set; }
        public DataTableSearch search { get; set; } = new DataTableSearch();
    }

    public class DataTableSearch
    {
        public string value { get; set; }
    }
}
