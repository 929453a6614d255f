namespace EraApiWrapper
{
    // one column of a ReportQuery: the report symbol id and the name of the column in the returned DataTable
    public class ReportColumn
    {
        public int ColumnId { get; private set; }
        public string Name { get; private set; }

        public ReportColumn(int columnId, string name)
        {
            ColumnId = columnId;
            Name = name;
        }
    }
}
