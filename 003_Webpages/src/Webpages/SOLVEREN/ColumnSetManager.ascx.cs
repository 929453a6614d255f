/*
 * A user control for one admin's named column sets of a single type, which the host page sets
 * through ColumnSetType and every query filters on. populateColumnManager rebuilds the set
 * dropdown and two list boxes, available and selected, after each change that touches the
 * database. Add, remove and move buttons only rearrange list items on the page; nothing is stored
 * until save. Save sends the selected order to a stored procedure as a table parameter, and create
 * and delete go through their own procedures. Item names are shown title-cased with spaces and
 * sent back with underscores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Globalization;
using System.Data.Common;
using System.Data.SqlClient;

using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using CommonsADOGateway = Kaseya.Commons.DataAccess.ADO.ADOGateway;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ColumnSetManager : System.Web.UI.UserControl
    {
        /// <summary>
        /// AdminId limits the dropdown to this admin's sets and is passed to the create and delete
        /// procedures.
        /// </summary>
        AppSession appSession = ADOGateway.getAppSession();

        /// <summary>
        /// The host page supplies this value. If it is not numeric, toSqlNumber turns it into NULL
        /// in every query.
        /// </summary>
        public String ColumnSetType { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                populateColumnManager();
            }
        }

        /// <summary>
        /// Turns text into a bare integer literal or NULL for concatenated SQL. For example, "007"
        /// gives "7", " 12" gives "12" (surrounding whitespace is allowed) and "12a" or null gives
        /// "NULL".
        /// </summary>
        private static String toSqlNumber(String value)
        {
            long number;
            return long.TryParse(value, out number) ? number.ToString() : "NULL";
        }

        /// <summary>
        /// selectedValue puts the chosen set back after the lists are cleared, as after a create or
        /// a dropdown change.
        /// </summary>
        private void populateColumnManager(String selectedValue = "")
        {
            //clear listboxes
            columnManagerSetSelection.Items.Clear();
            columnManagerSelected.Items.Clear();
            columnManagerAvailable.Items.Clear();

            // A fixed en-US culture keeps title casing the same whatever the server culture. With
            // ToTitleCase, "last_seen_date" becomes "Last Seen Date", while all-capital words such
            // as "IP" are kept as they are.
            TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;

            //populate dropdown with the admin's own column sets
            DataTable allSets = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ColumnSet WHERE TypeID = " + toSqlNumber(ColumnSetType) + " AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY SetName");
            // The query also returns shared sets with AdminID 0, but the check below skips them,
            // so only the admin's own sets are listed.
            foreach (DataRow r in allSets.Rows)
            {
                if (r["AdminID"].ToString() != "0")
                {
                    columnManagerSetSelection.Items.Add(new ListItem() { Text = r["SetName"].ToString(), Value = r["ID"].ToString() });
                    if (r["ID"].ToString() == selectedValue)
                    {
                        columnManagerSetSelection.SelectedValue = selectedValue;
                    }
                }
            }

            //if a set is selected in the dropdown populate the Selected and Available categories
            if (!String.IsNullOrEmpty(columnManagerSetSelection.SelectedValue))
            {
                //populate available
                DataTable allAvailableRows = ADOGateway.InvokeSimpleQuery("SELECT [ItemName] FROM solveren.ColumnSetItems WHERE TypeID = " + toSqlNumber(ColumnSetType) + " AND ID NOT IN (SELECT ItemID FROM solveren.ColumnSetMap WHERE SetID = " + toSqlNumber(columnManagerSetSelection.SelectedValue) + ")");
                // Available holds items of this type that are not mapped to the chosen set.
                foreach (DataRow r in allAvailableRows.Rows)
                {
                    columnManagerAvailable.Items.Add(textInfo.ToTitleCase(r["ItemName"].ToString().Replace("_", " ")));
                }

                //populate selected
                DataTable allSelectedRows = ADOGateway.InvokeSimpleQuery("SELECT [ItemName] FROM solveren.ColumnSetItems a RIGHT JOIN solveren.ColumnSetMap b on a.ID = b.ItemID WHERE TypeID = " + toSqlNumber(ColumnSetType) + " AND SetID = " + toSqlNumber(columnManagerSetSelection.SelectedValue) + " ORDER BY [Index]");
                // Selected holds the chosen set's mapped items in [Index] order, the positions
                // written by the save handler.
                foreach (DataRow r in allSelectedRows.Rows)
                {
                    columnManagerSelected.Items.Add(textInfo.ToTitleCase(r["ItemName"].ToString().Replace("_", " ")));
                }
            }
            else
            {
                //populate available with ALL available
                DataTable allAvailableRows = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ColumnSetItems WHERE TypeID = " + toSqlNumber(ColumnSetType));
                // With no own set, every item of the type is offered as available.
                foreach (DataRow r in allAvailableRows.Rows)
                {
                    columnManagerAvailable.Items.Add(textInfo.ToTitleCase(r["ItemName"].ToString().Replace("_", " ")));
                }
            }
            columnManagerMessage.Text = "";
        }

        /// <summary>
        /// Moves the first selected available item to the end of the selected list. Clearing the
        /// selected list first leaves the moved item as the only highlighted entry there.
        /// </summary>
        protected void columnManagerAddColumn_Click(object sender, EventArgs e)
        {
            //select only one item
            columnManagerSelected.ClearSelection();

            //add new item
            if (columnManagerAvailable.SelectedItem == null)
                return;
            columnManagerSelected.Items.Add(columnManagerAvailable.SelectedItem);

            //remove selected item from available
            columnManagerAvailable.Items.Remove(columnManagerAvailable.SelectedItem);

            //select only one item
            columnManagerAvailable.ClearSelection();

            //reset message
            columnManagerMessage.Text = "";
        }

        /// <summary>
        /// Moves the first selected item back to available, then clears both selections so nothing
        /// stays highlighted.
        /// </summary>
        protected void columnManagerRemoveColumn_Click(object sender, EventArgs e)
        {
            //select only one item
            columnManagerAvailable.ClearSelection();

            //add new item
            if (columnManagerSelected.SelectedItem == null)
                return;
            columnManagerAvailable.Items.Add(columnManagerSelected.SelectedItem);

            //remove selected item from selected
            columnManagerSelected.Items.Remove(columnManagerSelected.SelectedItem);

            //select only one item
            columnManagerSelected.ClearSelection();
            columnManagerAvailable.ClearSelection();

            //reset message
            columnManagerMessage.Text = "";
        }

        /// <summary>
        /// Walking forward, each selected item swaps with an unselected item just above it. With A,
        /// B, C where B and C are selected, the list becomes B, A, C and then B, C, A. A selected
        /// item at the top, or one under another selected item, stays in place.
        /// </summary>
        protected void columnManagerMoveUp_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < columnManagerSelected.Items.Count; i++)
            {
                if (columnManagerSelected.Items[i].Selected && i > 0 && !columnManagerSelected.Items[i - 1].Selected)
                {
                    System.Web.UI.WebControls.ListItem item = columnManagerSelected.Items[i];

                    columnManagerSelected.Items.Remove(item);
                    columnManagerSelected.Items.Insert(i - 1, item);
                    columnManagerSelected.Items[i - 1].Selected = true;
                }
            }
            //reset message
            columnManagerMessage.Text = "";
        }

        /// <summary>
        /// Walks backward so an item moved down is not visited again. With A, B, C where A and B
        /// are selected, the list becomes A, C, B and then C, A, B. An empty list makes length -1,
        /// and the loop does not run.
        /// </summary>
        protected void columnManagerMoveDown_Click(object sender, EventArgs e)
        {
            int length = columnManagerSelected.Items.Count - 1;

            for (int i = length; i > -1; i--)
            {
                if (columnManagerSelected.Items[i].Selected && i < length && !columnManagerSelected.Items[i + 1].Selected)
                {
                    System.Web.UI.WebControls.ListItem item = columnManagerSelected.Items[i];

                    columnManagerSelected.Items.Remove(item);
                    columnManagerSelected.Items.Insert(i + 1, item);
                    columnManagerSelected.Items[i + 1].Selected = true;
                }
            }
            //reset message
            columnManagerMessage.Text = "";
        }

        /// <summary>
        /// An empty name does nothing. A procedure result of 0 rebuilds the lists with the new set
        /// preselected, using the ID read from the InputOutput parameter after the call; any other
        /// result leaves the lists unchanged.
        /// </summary>
        protected void columnManagerModalSaveButton_Click(object sender, EventArgs e)
        {
            if (!System.String.IsNullOrEmpty(columnManagerModalTextBox.Text))
            {
                DbParameter[] setvariables = new DbParameter[4]
                {
                    CommonsADOGateway.CreateParameter("@SetName", DbType.String, ParameterDirection.Input, columnManagerModalTextBox.Text),
                    CommonsADOGateway.CreateParameter("@AdminID", DbType.Int64, ParameterDirection.Input, appSession.AdminId),
                    CommonsADOGateway.CreateParameter("@TypeID", DbType.Int64, ParameterDirection.Input, ColumnSetType),                   
                    CommonsADOGateway.CreateParameter("@InsertedID", DbType.Int32, ParameterDirection.InputOutput, 0)
                };

                if (CommonsADOGateway.ExecuteScalarIntSProc("solveren.spColumnSetNew", setvariables) == 0)
                {
                    populateColumnManager(setvariables[3].Value.ToString());
                }
            }
        }

        /// <summary>
        /// After a successful delete the rebuild passes no selection, so the dropdown falls back to
        /// the admin's first remaining set.
        /// </summary>
        protected void columnManagerDelete_Click(object sender, EventArgs e)
        {
            //no own column set to delete
            if (String.IsNullOrEmpty(columnManagerSetSelection.SelectedValue))
                return;

            DbParameter[] setvariables = new DbParameter[3]
            {
                CommonsADOGateway.CreateParameter("@SetID", DbType.Int64, ParameterDirection.Input, int.Parse(columnManagerSetSelection.SelectedValue)),
                CommonsADOGateway.CreateParameter("@AdminID", DbType.Int64, ParameterDirection.Input, appSession.AdminId),                
                CommonsADOGateway.CreateParameter("@TypeID", DbType.Int64, ParameterDirection.Input, ColumnSetType)
            };

            if (CommonsADOGateway.ExecuteScalarIntSProc("solveren.spColumnSetDelete", setvariables) == 0)
            {
                populateColumnManager();
            }
        }

        protected void columnManagerSaveButton_Click(object sender, EventArgs e)
        {
            //no own column set to save the columns to
            if (String.IsNullOrEmpty(columnManagerSetSelection.SelectedValue))
            { columnManagerMessage.Text = "No column set selected! Column set NOT saved."; }
            //if selected items is empty you must select at least one colum.
            else if (columnManagerSelected.Items.Count > 0)
            {
                // The table holds one row per selected column. SqlParameter infers a table-valued
                // parameter when its value is a DataTable.
                DataTable columns = new DataTable();
                columns.Columns.Add("ItemName", typeof(string));
                columns.Columns.Add("Index", typeof(int));

                foreach (System.Web.UI.WebControls.ListItem li in columnManagerSelected.Items)
                {
                    DataRow dr = columns.NewRow();
                    // Only the space-to-underscore step is reversed, not the title casing, so
                    // "last_seen_date" is sent as "Last_Seen_Date".
                    dr["ItemName"] = li.Text.Replace(" ", "_");
                    // This index is the item's position as displayed, from 0 to count-1, and it
                    // sets the order the list is read back in.
                    dr["Index"] = columnManagerSelected.Items.IndexOf(li);
                    columns.Rows.Add(dr);
                }

                DbParameter[] setvariables = new DbParameter[3]
                {
                    CommonsADOGateway.CreateParameter("@SetID", DbType.Int64, ParameterDirection.Input, int.Parse(columnManagerSetSelection.SelectedValue)),
                    CommonsADOGateway.CreateParameter("@TypeID", DbType.Int64, ParameterDirection.Input, ColumnSetType),             
                    new SqlParameter() {ParameterName = "@dt", Value = columns}
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spColumnSetSave", setvariables);
                columnManagerMessage.Text = "Column set saved successfully.";
            }
            else
            { columnManagerMessage.Text = "No columns selected! Column set NOT saved."; }
        }

        /// <summary>
        /// Rebuilding discards any moves in the list boxes that were not saved.
        /// </summary>
        protected void columnManagerSetSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            populateColumnManager(columnManagerSetSelection.SelectedValue);
        }
    }
}
