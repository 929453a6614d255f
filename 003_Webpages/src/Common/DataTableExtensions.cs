/*
 * Moves the named columns to the front of a DataTable, in the order given.
 */
using System;
using System.Data;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public static class DataTableExtensions
    {
        public static void SetColumnsOrder(this DataTable table, params String[] columnNames)
        {
            for (int i = 0; i < columnNames.Length; i++)
            {
                // Setting ordinal i only shifts columns at i and later, so earlier placements hold
                // and unlisted columns end up last.
                table.Columns[columnNames[i]].SetOrdinal(i);
            }
        }
    }
}
