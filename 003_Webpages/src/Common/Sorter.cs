/*
 * Returns a DataTable sorted by a grid column.
 */
using System.Web;
using System.Data;

using System.Web.UI.WebControls;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class DataSorting
    {
        /// <summary>
        /// Sets Sort on the table's own DefaultView, for example "Name DESC", which leaves it set
        /// on the source table, and returns a sorted copy from ToTable; a null table is returned as
        /// null.
        /// </summary>
        public static DataTable sortDataTable(DataTable Table, GridViewSortEventArgs e, string sortDirection)
        {
            if (Table != null)
            {
                DataView dataView = Table.DefaultView;
                dataView.Sort = (e.SortExpression + " " + sortDirection);

                return dataView.ToTable();
            }
            return Table;
        }
    }
}
