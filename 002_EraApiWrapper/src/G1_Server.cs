/*
 * Wraps the G1_Native functions for a remote administration server: connecting, reading database
 * tables, row counts, groups, policies and licenses, creating scan and update tasks, deleting
 * clients, and creating, updating, assigning and deleting policies. Most operations follow the
 * same sequence: build a native parameter object, call one native function, compare the returned
 * uint with ERAERROR_SUCCESS, release the native objects, and on failure throw an Exception whose
 * text comes from GetErrorMessage. Query results are read from unmanaged memory: a table reader
 * struct gives the column names, then rows are pulled one pointer at a time into a DataTable until
 * a zero row pointer ends the loop. The class keeps no fields of its own; the constructor calls
 * era_Connect and Disconnect calls era_Disconnect, and no other method passes a connection handle.
 * The nested parameter classes each own one native handle, which their finalizers delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using System.Globalization;

/*
 * ERA API Wrapper Class Library – 
 * Provides simplified access to SOLVEREN Remote Administrator Server's API and DB. 
 */

namespace EraApiWrapper
{
    /// <summary>
    /// Only the constructor and Disconnect deal with the connection; every other public method
    /// builds its native objects, uses them and returns within a single call.
    /// </summary>
    public class G1_Server
    {
        /// <summary>
        /// Shortest overload. It passes empty column and condition arrays, so the full overload
        /// selects all columns and adds no WHERE or OR terms.
        /// </summary>
        public System.Data.DataTable queryDatabaseTable
        (
            string tablename,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            return queryDatabaseTable(tablename, new string[] { }, new G1_Server.DatabaseQuery_Condition[] { }, new G1_Server.DatabaseQuery_Condition[] { }, limit, orderBy, descending, skip);
        }

        /// <summary>
        /// Passing an empty columnNames array here has the same effect as the table-only overload:
        /// all columns are selected.
        /// </summary>
        public System.Data.DataTable queryDatabaseTable
        (
            string tablename,
            string[] columnNames,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            return queryDatabaseTable(tablename, columnNames, new DatabaseQuery_Condition[] { }, new DatabaseQuery_Condition[] { }, limit, orderBy, descending, skip);
        }

        /// <summary>
        /// Adds only AND conditions. The OR list is an empty array, so the full overload's OR loop
        /// never runs.
        /// </summary>
        public System.Data.DataTable queryDatabaseTable
        (
            string tablename,
            string[] columnNames,
            DatabaseQuery_Condition[] andConditions,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            return queryDatabaseTable(tablename, columnNames, andConditions, new DatabaseQuery_Condition[] { }, limit, orderBy, descending, skip);
        }

        // Peeforms arbitrary query of Database table
        public System.Data.DataTable queryDatabaseTable
        (
            string tablename,
            string[] columnNames,
            DatabaseQuery_Condition[] andConditions,
            DatabaseQuery_Condition[] orConditions,
            int limit = -1,          // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,     // sort order (descending)
            int skip = -1
        ) // skip num results
        {
            // Builds a native query from the arguments, asks the server for the matching row count
            // first, then opens the query and copies every row into a DataTable whose column names
            // come from the reader. Every cell is stored as a string. If the count is zero, the
            // result is an empty table that still has its columns. If the count is nonzero but the
            // first read yields no row, the result is null. A native error, or fewer rows read
            // than counted, throws an Exception.
            G1_Native.Query.eraTableReader queryTableReader = default(G1_Native.Query.eraTableReader);
            G1_Native.Query.eraTableRow queryTableRow = default(G1_Native.Query.eraTableRow);
            IntPtr handle = IntPtr.Zero;
            IntPtr rowPtr = IntPtr.Zero;

            // The DataTable is named after the queried table, so callers can tell results apart by
            // TableName.
            System.Data.DataTable resultsTable = new System.Data.DataTable(tablename);
            IntPtr queryParams = G1_Native.Query.era_Query_new();

            G1_Native.Query.era_Query_SetTable(queryParams, tablename);

            // Only positive values reach the native query. Example: limit 10 and skip 20 set both,
            // while limit -1 or 0 and skip -1 or 0 set neither, so limit 0 here still reads every
            // matching row.
            if (limit > 0)
            {
                G1_Native.Query.era_Query_SetLimit(queryParams, limit);
            }

            if (skip > 0)
            {
                G1_Native.Query.era_Query_SetSkip(queryParams, skip);
            }

            // An empty orderBy adds no sort term, and then descending has no effect. Exactly one
            // order term is ever added.
            if (orderBy != "")
            {
                G1_Native.Query.era_Query_AddOrderBy(queryParams, orderBy, descending);
            }

            // An empty array selects every column through era_Query_SetAllColumns. A null array
            // throws NullReferenceException on Length before any native call is made.
            if (columnNames.Length > 0)
            {
                foreach (string columnName in columnNames)
                {
                    G1_Native.Query.era_Query_AddColumn(queryParams, columnName);
                }
            }
            else
            {
                G1_Native.Query.era_Query_SetAllColumns(queryParams);
            }

            // Every AND condition is passed field by field to era_Query_AddCondition, in array
            // order, without any checks.
            if (andConditions.Length > 0)
            {
                foreach (DatabaseQuery_Condition condition in andConditions)
                {
                    G1_Native.Query.era_Query_AddCondition(queryParams, condition.columnname, condition.sign, condition.value); // Where 
                }
            }

            // OR conditions go through era_Query_AddConditionAlternative. They use the same query
            // object as the AND terms, so both kinds of term apply to one query.
            if (orConditions.Length > 0)
            {
                foreach (DatabaseQuery_Condition condition in orConditions)
                {
                    G1_Native.Query.era_Query_AddConditionAlternative(queryParams, condition.columnname, condition.sign, condition.value);// OR
                }
            }

            uint total = 0;
            // The count is taken before the query is opened. Later it decides the empty-table
            // shortcut and is compared with the rows actually read.
            uint errorCode = G1_Native.Query.era_GetCount(queryParams, ref total); // Get the number of rows that the query will return

            // The query is opened only if the count call succeeded. errorCode then holds whichever
            // of the two calls failed and reaches the final else, which throws.
            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                errorCode = G1_Native.Query.era_OpenQuery(queryParams, ref handle);
            }

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                // The handle points to an eraTableReader. Its columns field is an array of
                // pointers, and each entry points at memory whose first pointer-sized value is the
                // name string. That is why each name takes two ReadIntPtr calls. Example: on a
                // 64-bit process, column 3's entry sits at offset 3 * 8 = 24.
                queryTableReader = (G1_Native.Query.eraTableReader)Marshal.PtrToStructure(handle, typeof(G1_Native.Query.eraTableReader));

                for (int i = 0; i < queryTableReader.columns_count; i++)
                {
                    DataColumn c = new DataColumn(Marshal.PtrToStringAuto(Marshal.ReadIntPtr(Marshal.ReadIntPtr(queryTableReader.columns, i * IntPtr.Size))));
                    resultsTable.Columns.Add(c);
                }

                // With no rows to read, the reader, the open query and the query parameters are
                // released in the same order as at the end of the method, and the column-only
                // table is returned.
                if (total == 0)
                {
                    G1_Native.Query.era_TableReader_delete(handle);
                    G1_Native.Query.era_CloseQuery(handle);
                    G1_Native.Query.era_Query_delete(queryParams);

                    return resultsTable;
                }

                // When ReadRowPtr returns a zero pointer, Marshal.PtrToStructure returns null, and
                // unboxing null into eraTableRow throws NullReferenceException. That exception is
                // how both this first read and the loop below detect the end of the results.
                try
                {
                    rowPtr = ReadRowPtr(handle);
                    queryTableRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(rowPtr, typeof(G1_Native.Query.eraTableRow));
                } 
                catch (System.NullReferenceException)
                {
                    // No rows found for query
                    G1_Native.Query.era_TableReader_delete(handle);
                    G1_Native.Query.era_CloseQuery(handle);
                    G1_Native.Query.era_Query_delete(queryParams);

                    // Here the count was nonzero but no row came back, so the caller receives null
                    // rather than an empty table and must check for both outcomes.
                    return null;
                }

                // Each pass copies the current row's strings and only then frees the row with
                // era_TableRow_delete, because the field strings are read through that row's
                // pointers.
                while (true)
                {
                    DataRow dr = resultsTable.NewRow();

                    // Fields are matched to columns by position: field i goes into column i, the
                    // same order in which the column names were added above.
                    for (int i = 0; i < queryTableRow.fields_count; i++)
                    {
                        dr[i] = Marshal.PtrToStringAuto(Marshal.ReadIntPtr(queryTableRow.fields, i * IntPtr.Size));
                    }

                    resultsTable.Rows.Add(dr);
                    G1_Native.Query.era_TableRow_delete(rowPtr);

                    // Only NullReferenceException ends the loop. An Exception thrown by ReadRowPtr
                    // for a non-success code is not caught here and goes straight to the caller.
                    try
                    {
                        rowPtr = ReadRowPtr(handle);
                        queryTableRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(rowPtr, typeof(G1_Native.Query.eraTableRow));
                    } catch (System.NullReferenceException) 
                    {
                        break;
                    }
                }

                G1_Native.Query.era_TableReader_delete(handle);
                G1_Native.Query.era_CloseQuery(handle);
                G1_Native.Query.era_Query_delete(queryParams);

                // Example: if era_GetCount reported 500 and 480 rows were read, this throws with
                // both numbers. Reading more rows than the count is accepted and returned.
                if (total > resultsTable.Rows.Count)
                {
                    throw new Exception("Failed to get full data set from ERA Server. Number of rows expected: " + total.ToString() + " Number of rows returned: " + resultsTable.Rows.Count.ToString());
                }

                return resultsTable;
            }
            else
            {
                // Reached when era_GetCount or era_OpenQuery returned a non-success code. The
                // message comes from the native error lookup.
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        // Return a single `eraTableRow` from the result set
        private G1_Native.Query.eraTableRow ReadRow(IntPtr tableReader)
        {
            // Unlike ReadRowPtr, this marshals the row before checking the error code. A zero row
            // pointer therefore throws NullReferenceException here before the error code is
            // examined, and the row pointer itself is not returned to the caller.
            IntPtr row = IntPtr.Zero;
            uint errorCode = G1_Native.Query.era_ReadRow(tableReader, ref row);
            G1_Native.Query.eraTableRow queryRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(row, typeof(G1_Native.Query.eraTableRow));

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return queryRow;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Return the raw pointer and we need to clean it up after using it. Null is expected after we reach end of results
        private IntPtr ReadRowPtr(IntPtr tableReader)
        {
            // A success code is enough to return the pointer, even when it is zero. Callers detect
            // the end of results only at the later PtrToStructure call, and must pass each
            // non-zero pointer to era_TableRow_delete.
            IntPtr row = IntPtr.Zero;
            uint errorCode = G1_Native.Query.era_ReadRow(tableReader, ref row);

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return row;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Returns the type definitions of the columns in a table
        public DataTable queryTableColumns
        (
            string tablename
        )
        {
            // Produces one row per column of tablename, holding its header, display header, type
            // name, and the allowed type values joined by ", ". The native call needs no query
            // object, only the table name.
            IntPtr columnsInfoPtr = new IntPtr();
            G1_Native.Query.eraTableReader columnInfos = default(G1_Native.Query.eraTableReader);

            DataTable columnsInfoTable = new DataTable();
            columnsInfoTable.Columns.Add("keyword");
            columnsInfoTable.Columns.Add("name");
            columnsInfoTable.Columns.Add("type");
            columnsInfoTable.Columns.Add("values");

            uint errorCode = G1_Native.Query.era_GetColumnsInfo(tablename, ref columnsInfoPtr);

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                // The column info reuses the eraTableReader layout, but here each entry in columns
                // points directly to an Era_ColumnInfo struct. One ReadIntPtr reaches it, unlike
                // the two needed for column names in queryDatabaseTable.
                columnInfos = (G1_Native.Query.eraTableReader)Marshal.PtrToStructure(columnsInfoPtr, typeof(G1_Native.Query.eraTableReader));

                for (int i = 0; i < columnInfos.columns_count; i++)
                {
                    DataRow row = columnsInfoTable.NewRow();

                    G1_Native.Query.Era_ColumnInfo columnInfo = (G1_Native.Query.Era_ColumnInfo)Marshal.PtrToStructure(Marshal.ReadIntPtr(columnInfos.columns, i * IntPtr.Size), typeof(G1_Native.Query.Era_ColumnInfo));

                    row["keyword"] = columnInfo.header;
                    row["name"] = columnInfo.header_pretty;
                    row["type"] = columnInfo.typeName;
                    

                    // The first value is appended to DBNull, whose ToString is empty, so no
                    // leading separator appears. Example: typeValues "Low" and "High" give "Low,
                    // High". With zero type values the cell stays DBNull.
                    for (int j = 0; j < columnInfo.typeValues_count; j++)
                    {
                        if (j > 0)
                        {
                            row["values"] += ", ";
                        }
                        
                        row["values"] += Marshal.PtrToStringAuto(Marshal.ReadIntPtr(columnInfo.typeValues, j * IntPtr.Size));
                    }

                    columnsInfoTable.Rows.Add(row);

                }

                return columnsInfoTable;
            }
            else
            {
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        // Adds computers to the task for scanning
        // Needs addtargets and profile to be set
        public UInt32 createScanTask
        (
            uint[] clientid, 
            string taskname, 
            string taskdescription, 
            windowsScanParameters winParam_orNull, 
            linuxV3ScanParameters lin3Param_orNull, 
            linuxScanParameters linParam_orNull, 
            mobileScanParameters mobileParam_orNull, 
            uint randomdelaymaxseconds = 0, 
            bool allclients = false
        )
        {
            // Does nothing and returns 0 unless clientid is non-empty or allclients is true. When
            // both are given, the explicit IDs win and SetAllClients is not called. Example:
            // clientid {5, 9} with allclients true gives a list holding only 5 and 9.
            IntPtr clientList = G1_Native.Client.era_ClientList_new();

            // The single | evaluates both operands, but with two bools the result is the same as
            // ||.
            if ((clientid.Length > 0) | allclients)
            {
                if (clientid.Length > 0)
                {
                    foreach (uint client in clientid)
                    {
                        G1_Native.Client.era_ClientList_AddClient(clientList, client);
                    }
                }
                else if (allclients)
                {
                    G1_Native.Client.era_ClientList_SetAllClients(clientList);
                }

                uint taskId;

                IntPtr taskParams = G1_Native.Task.taskParams.era_TaskParams_new();
                G1_Native.Task.taskParams.era_TaskParams_SetName(taskParams, taskname);
                G1_Native.Task.taskParams.era_TaskParams_SetDescription(taskParams, taskdescription);

                // Each parameter object that is null becomes IntPtr.Zero, so a caller can supply
                // scan settings for only some platforms. Only the raw handle is passed on; its
                // lifetime belongs to the wrapper object, whose finalizer deletes it.
                IntPtr windowsScanTask = winParam_orNull == null ? IntPtr.Zero : winParam_orNull.value;
                IntPtr linuxV3ScanTask = lin3Param_orNull == null ? IntPtr.Zero : lin3Param_orNull.value;
                IntPtr linuxScanTask = linParam_orNull == null ? IntPtr.Zero : linParam_orNull.value;
                IntPtr mobileScanTask = mobileParam_orNull == null ? IntPtr.Zero : mobileParam_orNull.value;
                uint errorCode = G1_Native.Task.era_Task_scan(out taskId,
                                                       windowsScanTask, linuxV3ScanTask, linuxScanTask, mobileScanTask,
                                                       randomdelaymaxseconds, clientList,
                                                       taskParams);

                // The task parameters and the client list are deleted straight after the call,
                // before the error check, so both are released whether the task was created or
                // not.
                G1_Native.Task.taskParams.era_TaskParams_delete(taskParams);
                G1_Native.Client.era_ClientList_delete(clientList);

                if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
                {
                    return taskId;
                }
                else
                {
                    throw new Exception(GetErrorMessage(errorCode));
                }
            }

            // A return of 0 means no client was selected and no native task call was made.
            return 0;
        }

        // Update task options 
        // NOTE: Tasks to update windows clients must have at least one of their update modules set to true, else get access denied. 
        // You cannot set all 4 Windows Update Targets to false.
        public UInt32 createUpdateTask
        (
            uint[] clientid,
            string taskname,
            string taskdescription,
            uint randomdelaymaxseconds = 0,
            bool allclients = false
        )
        {
            // Client selection works as in createScanTask. The flag arguments to era_Task_update
            // are fixed literals, so every update task created here uses the same settings; only
            // the name, description, delay and clients come from the caller.
            IntPtr clientList = G1_Native.Client.era_ClientList_new();

            if ((clientid.Length > 0) | allclients)
            {
                if (clientid.Length > 0)
                {
                    foreach (uint client in clientid)
                    {
                        G1_Native.Client.era_ClientList_AddClient(clientList, client);
                    }
                }
                else if (allclients)
                {
                    G1_Native.Client.era_ClientList_SetAllClients(clientList);
                }

                uint taskId;

                IntPtr taskParams = G1_Native.Task.taskParams.era_TaskParams_new();
                G1_Native.Task.taskParams.era_TaskParams_SetName(taskParams, taskname);
                G1_Native.Task.taskParams.era_TaskParams_SetDescription(taskParams, taskdescription);

                uint errorCode = G1_Native.Task.era_Task_update(out taskId, true, null, true, true, true, randomdelaymaxseconds, clientList, taskParams);

                G1_Native.Task.taskParams.era_TaskParams_delete(taskParams);
                G1_Native.Client.era_ClientList_delete(clientList);

                if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
                {
                    return taskId;
                }
                else
                {
                    throw new Exception(GetErrorMessage(errorCode));
                }
            }

            return 0;
        }

        // Convenience wrapper for creating an update task against all clients
        public UInt32 createUpdateTask
        (
            bool allclients,
            string taskname,
            string taskdescription,
            uint randomdelaymaxseconds = 0

        )
        {
            // Passes an empty ID array so the main overload falls back on allclients. Calling this
            // with allclients false returns 0 and creates nothing.
            return this.createUpdateTask(new uint[] { }, taskname, taskdescription, randomdelaymaxseconds, allclients);
        }

        // Connects to the Era Server, can throw an error if the username or password are incorrect, or if the server is unavailable
        public G1_Server(string hostname, UInt16 port, string username, string password, bool isdomainuser = false, bool usesessioncredentials = false)
        {
            // There is no handle to keep. A constructed instance exists only if era_Connect
            // returned success, since any other code throws before the constructor completes.
            uint errorCode = G1_Native.Connection.era_Connect(hostname, port, username, password, isdomainuser, usesessioncredentials);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        public void Disconnect()
        {
            // The connection is closed first and thread data cleaned up second. No flag is set, so
            // nothing in this class stops other methods from being called after Disconnect.
            G1_Native.Connection.era_Disconnect();
            G1_Native.era_ThreadDataCleanup();
        }


        // This deletes clients from the Era Server database.
        // Full uninstall of client from computer is *not* performed by deleting clients. To uninstall the agent and unmanage the computer from the Era Server, 
        // you would need to execute a Agent deployment task via another method.
        public uint deleteClients(uint[] clientid, bool noWait = false)
        {
            // On success this returns the success code itself. With an empty array it makes no
            // native call and returns 0. noWait is passed through unchanged to era_Client_delete.
            IntPtr clientList = G1_Native.Client.era_ClientList_new();

            if (clientid.Length > 0)
            {
                foreach (uint client in clientid)
                {
                    G1_Native.Client.era_ClientList_AddClient(clientList, client);
                }

                uint errorCode = G1_Native.Client.era_Client_delete(clientList, noWait);

                G1_Native.Client.era_ClientList_delete(clientList);

                if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
                {
                    return errorCode;
                }
                else
                {
                    throw new Exception(GetErrorMessage(errorCode));
                }
            }

            return 0;
        }

        // Internal method used to return a pointer to a string indicating problems with other methods
        public string GetErrorMessage(uint errorCode)
        {
            // The StringBuilder starts with 256 characters of capacity, and bufSize is passed by
            // reference so the call can change it. If the lookup itself fails, a different
            // Exception naming both codes is thrown, and it replaces the caller's own error.
            // Example: code 7 with lookup failure 3 gives "Error: Unable to get error message for
            // code 7 (3)".
            uint bufSize = 256; // function will overwrite with actual buffer size
            StringBuilder errorMessage = new StringBuilder((int)bufSize);

            uint lookupErrorCode = G1_Native.Errors.era_GetErrorMessage(errorCode, errorMessage, ref bufSize);

            if (lookupErrorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return errorMessage.ToString();
            }
            else
            {
                throw new Exception("Error: Unable to get error message for code " + errorCode + " (" + lookupErrorCode + ")");
            }
        }
        #region Data Query

        // Return a copy of the config for Client, Policy, or the Server.  The config is written to a file and returned from an internal method, just about all these methods are this simple.
        public void getData(G1_Server.dataType dataType, UInt32 dataID, string Path)
        {
            // The public dataType value is cast by number into G1_Native's enum, so the two enums
            // must keep matching values. The result is written to the file at Path; nothing is
            // returned.
            uint errorCode = G1_Native.ServerInfo.era_GetData((G1_Native.ServerInfo.dataType)dataType, dataID, Path);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        // Various data types for `era_GetData`
        public enum dataType
        {
            ERA_DATA_CONFIGURATION = 0x00000001,
            ERA_DATA_FEATURES = 0x00000002,
            ERA_DATA_STATUS = 0x00000004,
            ERA_DATA_SYSTEM_INFORMATION = 0x00000008,
            ERA_DATA_SYSINSPECTOR = 0x00000010,
            ERA_DATA_POLICY = 0x00000020,
            ERA_DATA_POLICY_MERGED = 0x00000040,
            ERA_DATA_POLICY_OVERRIDE = 0x00000080,
            ERA_DATA_POLICY_NONOVERRIDE = 0x0000009C,
        }

        #endregion // Data Query

        #region Groups/Computers

        // This queries the ERA Server for groups.
        // Returns all groups or null
        public System.Data.DataTable queryERAGroups(G1_Native.Group.Era_GroupDisplayType displayType = G1_Native.Group.Era_GroupDisplayType.ERA_GROUP_DISPLAY_TYPE__TREE)
        {
            // Setup our query
            IntPtr tableReaderStruct = IntPtr.Zero;
            // Uses the same read loop as queryDatabaseTable with group-specific calls, but takes
            // no count first, so an empty result returns null rather than an empty table.
            // displayType defaults to the tree display.
            IntPtr groupRowStruct = IntPtr.Zero;
            G1_Native.Query.eraTableRow groupRow = default(G1_Native.Query.eraTableRow);

            System.Data.DataTable allGroups = new System.Data.DataTable();

            IntPtr queryParams = G1_Native.Group.era_GroupQuery_new();
            G1_Native.Group.era_GroupQuery_SetDisplayType(queryParams, displayType);

            uint errorCode = G1_Native.Group.era_OpenGroupQuery(queryParams, ref tableReaderStruct); //tableReaderStruct contains the pointer to our query results

            // Process our results
            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                // The group reader wraps a plain eraTableReader. Column names come from that inner
                // reader, while rows are read and the query closed through the outer
                // tableReaderStruct pointer.
                G1_Native.Group.Era_GroupTableReader readerStruct = (G1_Native.Group.Era_GroupTableReader)Marshal.PtrToStructure(tableReaderStruct, typeof(G1_Native.Group.Era_GroupTableReader));
                G1_Native.Query.eraTableReader queryTableReader = (G1_Native.Query.eraTableReader)Marshal.PtrToStructure(readerStruct.tableReader, typeof(G1_Native.Query.eraTableReader));

                for (int i = 0; i < queryTableReader.columns_count; i++)
                {
                    DataColumn c = new DataColumn(Marshal.PtrToStringAuto(Marshal.ReadIntPtr(Marshal.ReadIntPtr(queryTableReader.columns, i * IntPtr.Size))));
                    allGroups.Columns.Add(c);
                }

                try
                {
                    // A zero group row pointer ends reading in the same way as ReadRowPtr:
                    // unboxing the null result of PtrToStructure throws NullReferenceException.
                    groupRowStruct = ReadGroupRowPtr(tableReaderStruct);
                    groupRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(groupRowStruct, typeof(G1_Native.Query.eraTableRow));
                }
                catch (NullReferenceException)
                {
                    // No rows found for query
                    G1_Native.Group.era_GroupTableReader_delete(tableReaderStruct);
                    G1_Native.Group.era_CloseGroupQuery(tableReaderStruct);
                    G1_Native.Group.era_GroupQuery_delete(queryParams);

                    return null;
                }

                while (true)
                {
                    DataRow dr = allGroups.NewRow();

                    for (int i = 0; i < groupRow.fields_count; i++)
                    {
                        dr[i] = Marshal.PtrToStringAuto(Marshal.ReadIntPtr(groupRow.fields, i * IntPtr.Size));
                    }

                    allGroups.Rows.Add(dr);
                    G1_Native.Query.era_TableRow_delete(groupRowStruct);

                    try
                    {
                         groupRowStruct = ReadGroupRowPtr(tableReaderStruct);
                         groupRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(groupRowStruct, typeof(G1_Native.Query.eraTableRow));
                    }
                    catch (NullReferenceException) { break; }
                }

                // The group table reader, the open group query and the query parameters are
                // released in the same order as on the no-rows path above.
                G1_Native.Group.era_GroupTableReader_delete(tableReaderStruct);
                G1_Native.Group.era_CloseGroupQuery(tableReaderStruct);
                G1_Native.Group.era_GroupQuery_delete(queryParams);

                return allGroups;
            }
            else
            {
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        // Used to read row from our query result set.
        private G1_Native.Query.eraTableRow ReadGroupRow(IntPtr tableReader)
        {
            IntPtr groupRow = IntPtr.Zero; // do not need to free the returned pointer
            uint errorCode = G1_Native.Group.era_ReadGroupRow(tableReader, ref groupRow);
            // Like ReadRow, this marshals the row before the error check, so a zero pointer throws
            // NullReferenceException before the error code is examined.
            G1_Native.Query.eraTableRow queryRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(groupRow, typeof(G1_Native.Query.eraTableRow));

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return queryRow;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        /// <summary>
        /// Returns whatever pointer era_ReadGroupRow produced on success, including zero at the end
        /// of results; queryERAGroups relies on that to stop its loop.
        /// </summary>
        private IntPtr ReadGroupRowPtr(IntPtr tableReader)
        {
            IntPtr groupRow = IntPtr.Zero; // do not need to free the returned pointer
            uint errorCode = G1_Native.Group.era_ReadGroupRow(tableReader, ref groupRow);
            
            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return groupRow;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }
        #endregion // Groups/Computers

        #region License Management

        // Adds a license file from the file path
        public string AddLicenseFile(string file)
        {
            // Convert the strings to unmanaged strings
            var unmanagedStrings = ((IEnumerable<string>)new[] { file }).Select(Marshal.StringToCoTaskMemUni).ToArray();
            // then get pointers to them
            GCHandle gcHandle = GCHandle.Alloc(unmanagedStrings, GCHandleType.Pinned);
            // Marshal.StringToCoTaskMemUni makes a UTF-16 copy of the path. The managed array of
            // those pointers is pinned so its address can serve as a native array of one string
            // pointer in LicenseFiles.fileNames.
            IntPtr fileNames = gcHandle.AddrOfPinnedObject();

            G1_Native.Licenses.LicenseFiles files;
            files.fileNames = fileNames;
            files.fileNames_count = 1;

            // The LicenseFiles struct is copied into unmanaged memory of its marshaled size, and
            // era_AddLicense receives a pointer to that copy.
            IntPtr filesptr = Marshal.AllocHGlobal(Marshal.SizeOf(files));
            Marshal.StructureToPtr(files, filesptr, true);

            // Returns the message text for whatever code era_AddLicense gives back, including the
            // success code, instead of throwing. Only a failed message lookup throws, from
            // GetErrorMessage.
            return GetErrorMessage(G1_Native.Licenses.era_AddLicense(filesptr, false));
        }

        // Returns information about the client licenses activated on the Era Server and their properties
        public System.Data.DataTable GetLicenseInfo()
        {
            // Produces one row per License entry. The count and the array pointer come from a
            // LicenseInfo struct; the other LicenseInfo fields are read but not placed in the
            // table.
            IntPtr licenseInfoPointer = IntPtr.Zero;
            LicenseInfo licenseInfo = default(LicenseInfo);
            System.Data.DataTable resultsTable = new System.Data.DataTable();

            // Setup our return table
            resultsTable.Columns.Add("licensed_to");
            resultsTable.Columns.Add("license_clients");
            resultsTable.Columns.Add("license_expires");
            resultsTable.Columns.Add("product_name");
            resultsTable.Columns.Add("license_id");
            resultsTable.Columns.Add("license_partnerid");

            uint getLicense = G1_Native.Licenses.era_GetLicenseInfo(ref licenseInfoPointer);

            if (getLicense == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                licenseInfo = (LicenseInfo)Marshal.PtrToStructure(licenseInfoPointer, typeof(LicenseInfo));

                int licenses_count = Convert.ToInt32(licenseInfo.licenses_count);

                for (int i = 0; i < licenseInfo.licenses_count; i++)
                {
                    // Get the license structure
                    License license = default(License);
                    // licenses points to a contiguous array of License structs, so entry i is
                    // found at the base address plus i * Marshal.SizeOf(License). Example: with a
                    // struct size of S, entry 2 starts at base + 2S.
                    license = (License)Marshal.PtrToStructure(new IntPtr(licenseInfo.licenses.ToInt64() + (i * Marshal.SizeOf(typeof(License)))), typeof(License));

                    // Setup return data
                    resultsTable.Rows.Add();
                    resultsTable.Rows[i]["licensed_to"] = license.customerName;
                    resultsTable.Rows[i]["license_clients"] = license.userCount;
                    // expirationTime is a long. Convert.ToUInt64 throws OverflowException on a
                    // negative value. The "s" format gives a sortable text such as 86400 →
                    // "1970-01-02T00:00:00".
                    resultsTable.Rows[i]["license_expires"] = (ExpireDateConvert(Convert.ToUInt64(license.expirationTime)).ToString("s", CultureInfo.InvariantCulture));
                    resultsTable.Rows[i]["product_name"] = license.productName;
                    resultsTable.Rows[i]["license_id"] = license.id;
                    resultsTable.Rows[i]["license_partnerid"] = license.distGuid;
                }

                return resultsTable;
            }
            else
            {
                throw new Exception(GetErrorMessage(getLicense));
            }
        }

        /// <summary>
        /// Treats the value as whole seconds after 1970-01-01 00:00:00. The resulting DateTime has
        /// Kind Unspecified. Values past DateTime.MaxValue make AddSeconds throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected static DateTime ExpireDateConvert(ulong time)
        {
            DateTime e = new DateTime(1970, 1, 1);
            return e.AddSeconds(time);
        }

        /// <summary>
        /// Sequential layout with Unicode strings: the field order and the inline 256-character
        /// customerName define how PtrToStructure reads the native memory, so fields cannot be
        /// reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct LicenseInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string customerName;
            public uint totalCount;
            public long expirationTime;
            public short licenseExpired;
            public short evalVersion;
            public IntPtr licenses;
            public uint licenses_count;
        };

        /// <summary>
        /// Marshal.SizeOf of this struct is the stride GetLicenseInfo uses to step through the
        /// license array, so any change to a field or SizeConst here changes where every later
        /// entry is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct License
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string customerName;
            public uint userCount;
            public long expirationTime;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string productName;
            public uint id;
            public uint productId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string distGuid;
        };

        #endregion // License Management

        #region Policy Management

        // Encrypts the plaintext password according to the method provided.
        // Required to configure Agent and Server login passwords for Windows machines with config xml file
        public string encryptPassword(string password, G1_Server.PasswordEncryptionType type)
        {
            // On success, ciphertextPtr points to a location that holds a string pointer, so the
            // text is read through one ReadIntPtr. On failure nothing is read through the pointer
            // and an Exception is thrown instead.
            IntPtr ciphertextPtr = IntPtr.Zero;
            uint errorCode = G1_Native.Password.era_EncryptPassword((G1_Native.Password.PasswordEncryptionType)type, password, ref ciphertextPtr);
            string ciphertext = errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS ? Marshal.PtrToStringAuto(Marshal.ReadIntPtr(ciphertextPtr, 0)) : null;

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return ciphertext;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        /// <summary>
        /// Cast by number to G1_Native's PasswordEncryptionType in encryptPassword, so the values
        /// must match that enum.
        /// </summary>
        public enum PasswordEncryptionType
        {
            ERA_PASSWORD_ENCRYPTIONTYPE__SERVER = 0,
            ERA_PASSWORD_ENCRYPTIONTYPE__OTHER = 1
        }



        // Returns the unique policy id based on the policy name supplied
        public uint getPolicyIdByName(string policyName)
        {
            // Loads the policies in tree view and returns the id of the first row whose name, with
            // its last parenthesised part removed, equals the trimmed policyName. The comparison
            // is case-sensitive. Example: "Server Policy (1.2)" is cut at its last '(' to give
            // "Server Policy"; "A (x) (1.0)" gives "A (x)".
            DataTable allPolicies = queryPolicies(true);

            uint id = 0;

            if (allPolicies != null)
            {
                if (allPolicies.Rows.Count > 0)
                {
                    foreach (DataRow policy in allPolicies.Rows)
                    {
                        string fullpolicyname = policy["name"].ToString();

                        // Era policies pulled will contain version information like the following "N_Era_Agent_Built-in_Policy (1.1.0000)". 
                        // We must strip the version information when finding a matching policy by name.
                        int i = fullpolicyname.LastIndexOf('(');
                        string basepolicyname = fullpolicyname.Substring(0, i).Trim();

                        // Check to see if policy name is correct.
                        if (basepolicyname == policyName.Trim())
                        {
                            // If the id text does not parse, TryParse leaves id at 0 and the
                            // method still returns at this first match without checking later
                            // rows.
                            UInt32.TryParse(policy["id"].ToString(), out id);
                            return id;
                        }
                    }
                }
            }

            // 0 is returned when no policies came back, queryPolicies returned null, or no name
            // matched.
            return id;
        }

        // Gets the currently loaded policies with their policy versions
        public System.Data.DataTable queryPolicies(bool treeView = false)
        {
            // Uses the same read loop as queryERAGroups for policies: every column is created as a
            // string column, and no count is taken first, so an empty result returns null.
            // treeView picks the tree display type, otherwise the table display type.
            IntPtr policyQuery = IntPtr.Zero;
            IntPtr policyTableReaderPointer = IntPtr.Zero;
            G1_Native.Query.eraTableReader queryTableReader = default(G1_Native.Query.eraTableReader);
            G1_Native.Query.eraTableRow queryTableRow = default(G1_Native.Query.eraTableRow);
            IntPtr rowPtr = IntPtr.Zero;

            System.Data.DataTable resultsTable = new System.Data.DataTable();

            string columnname = "";
            string fieldvalue = "";

            policyQuery = G1_Native.Policy.era_PolicyQuery_new();

            G1_Native.Policy.Era_PolicyDisplayType sortOption = treeView ? G1_Native.Policy.Era_PolicyDisplayType.ERA_POLICY_DISPLAY_TYPE__TREE : G1_Native.Policy.Era_PolicyDisplayType.ERA_POLICY_DISPLAY_TYPE__TABLE;

            G1_Native.Policy.era_PolicyQuery_SetDisplayType(policyQuery, sortOption);

            uint errorCode = G1_Native.Policy.era_OpenPolicyQuery(policyQuery, ref policyTableReaderPointer);   //policyTableReaderPointer contains the pointer 

            // Process our results
            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                // The policy reader wraps an inner eraTableReader. Column names are read from the
                // inner one, while rows are read and the query closed through
                // policyTableReaderPointer.
                G1_Native.Policy.eraPolicyTableReader policyTableReader = (G1_Native.Policy.eraPolicyTableReader)Marshal.PtrToStructure(policyTableReaderPointer, typeof(G1_Native.Policy.eraPolicyTableReader));
                queryTableReader = (G1_Native.Query.eraTableReader)Marshal.PtrToStructure(policyTableReader.tableReader, typeof(G1_Native.Query.eraTableReader));

                for (int i = 0; i < queryTableReader.columns_count; i++)
                {
                    columnname = Marshal.PtrToStringAuto(Marshal.ReadIntPtr(Marshal.ReadIntPtr(queryTableReader.columns, i * IntPtr.Size)));
                    resultsTable.Columns.Add(columnname, typeof(string));
                }

                try
                {
                    rowPtr = ReadPolicyRowPtr(policyTableReaderPointer);
                    queryTableRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(rowPtr, typeof(G1_Native.Query.eraTableRow));
                }
                catch (System.NullReferenceException)
                {
                    // No rows found for query
                    G1_Native.Policy.era_PolicyTableReader_delete(policyTableReaderPointer);
                    G1_Native.Policy.era_ClosePolicyQuery(policyTableReaderPointer);
                    G1_Native.Policy.era_PolicyQuery_delete(policyQuery);

                    return null;
                }

                while (true)
                {
                    DataRow dr = resultsTable.NewRow();

                    for (int i = 0; i < queryTableRow.fields_count; i++)
                    {
                        fieldvalue = Marshal.PtrToStringAuto(Marshal.ReadIntPtr(queryTableRow.fields, i * IntPtr.Size));
                        dr[i] = fieldvalue.ToString();
                    }

                    resultsTable.Rows.Add(dr);
                    G1_Native.Query.era_TableRow_delete(rowPtr);

                    try
                    {
                        rowPtr = ReadPolicyRowPtr(policyTableReaderPointer);
                        queryTableRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(rowPtr, typeof(G1_Native.Query.eraTableRow));
                    }
                    catch (System.NullReferenceException) { break; }
                }

                // The reader, the open policy query and the query object are released in the same
                // order as on the no-rows path.
                G1_Native.Policy.era_PolicyTableReader_delete(policyTableReaderPointer);
                G1_Native.Policy.era_ClosePolicyQuery(policyTableReaderPointer);
                G1_Native.Policy.era_PolicyQuery_delete(policyQuery);

                return resultsTable;
            }
            else
            {
                throw new Exception(GetErrorMessage(errorCode));
            }
        }

        // Removes the policy but first assign a replacement policy since we can't have unassigned clients
        public void deletePolicy(uint policyid, uint parentpolicyid = 0, uint clientpolicyid = 0, uint defaultpolicyid = 0)
        {

            /*
                Create each replacement policy object
                PARENT = NOT SET OR INHERIT FROM DEFAULT SERVER POLICY
                CLIENT = NOT SET OR INHERIT FROM DEFAULT CLIENT POLICY
                DEFAULT = REPLACEMENT POLICY
            */
            IntPtr parentPolicy = G1_Native.Policy.era_PolicyReplacement_new();
            // Builds four replacement selections. The lower-servers slot is always "not
            // available". An id of 0 picks the default upper-server policy for the parent slot,
            // the default clients policy for the client slot, and "not available" for the default
            // slot; any other id selects that policy. Example: parentpolicyid 0 and clientpolicyid
            // 12 select the default upper-server policy and policy 12.
            IntPtr clientPolicy = G1_Native.Policy.era_PolicyReplacement_new();
            IntPtr defaultPolicy = G1_Native.Policy.era_PolicyReplacement_new();
            IntPtr lowerServersPolicy = G1_Native.Policy.era_PolicyReplacement_new();

            G1_Native.Policy.era_PolicyReplacement_SelectNotAvailable(lowerServersPolicy);

            // Check for user provided policy replacements
            if (parentpolicyid == 0)
            {
                G1_Native.Policy.era_PolicyReplacement_SelectDefaultUpperServerPolicy(parentPolicy);
            }
            else
            {
                G1_Native.Policy.era_PolicyReplacement_SelectPolicy(parentPolicy, parentpolicyid);
            }

            if (clientpolicyid == 0)
            {
                G1_Native.Policy.era_PolicyReplacement_SelectDefaultClientsPolicy(clientPolicy);
            }
            else
            {
                G1_Native.Policy.era_PolicyReplacement_SelectPolicy(clientPolicy, clientpolicyid);
            }

            if (defaultpolicyid == 0)
            {
                G1_Native.Policy.era_PolicyReplacement_SelectNotAvailable(defaultPolicy);
            }
            else
            {
                G1_Native.Policy.era_PolicyReplacement_SelectPolicy(defaultPolicy, defaultpolicyid);
            }

            // The replacement objects are passed in the order shown, with the last flag false. A
            // non-success code throws with the looked-up message.
            uint errorCode = G1_Native.Policy.era_Policy_delete(policyid, parentPolicy, clientPolicy, clientPolicy, defaultPolicy, lowerServersPolicy, false);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Attempts to remove a policy and automatically performs a replacement policy
        public void deletePolicy(uint policyid)
        {
            // One replacement that selects the default clients policy fills every replacement
            // slot, and the last flag is true, unlike the four-argument overload.
            IntPtr replacementPolicy = G1_Native.Policy.era_PolicyReplacement_new();

            G1_Native.Policy.era_PolicyReplacement_SelectDefaultClientsPolicy(replacementPolicy);

            uint errorCode = G1_Native.Policy.era_Policy_delete(policyid, replacementPolicy, replacementPolicy, replacementPolicy, replacementPolicy, replacementPolicy, true);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Assigns a policy to clients or groups of clietns
        public void assignClientsToPolicy(uint policyid, uint[] clientid, bool allclients = false)
        {
            // Unlike the task methods, era_Policy_assign is called even when clientid is empty and
            // allclients is false; the client list is then passed with nothing added.
            IntPtr clientList = G1_Native.Client.era_ClientList_new();

            if ((clientid.Length > 0) | allclients)
            {
                if (clientid.Length > 0)
                {
                    foreach (uint client in clientid)
                    {
                        G1_Native.Client.era_ClientList_AddClient(clientList, client);
                    }
                }
                else if (allclients)
                {
                    G1_Native.Client.era_ClientList_SetAllClients(clientList);
                }
            }

            uint errorCode = G1_Native.Policy.era_Policy_assign(policyid, clientList);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Updates the xml policy file
        public void updatePolicy(UInt32 policyid, string configxmlpath, bool isDefaultClientPolicy = false)
        {
            // A null configxmlpath sets no config XML on the parameters. isDefaultClientPolicy
            // false sets no default flag rather than clearing it. The three IntPtr.Zero arguments
            // pass no further objects to era_Policy_update.
            var policyParameters = G1_Native.Policy.era_PolicyParams_new();

            if (configxmlpath != null)
            {
                G1_Native.Policy.era_PolicyParams_SetConfigXml(policyParameters, configxmlpath);
            }

            if (isDefaultClientPolicy)
            {
                G1_Native.Policy.era_PolicyParams_SetSetAsDefaultForClients(policyParameters, G1_Native.Policy.Era_PolicyFlagState.ERA_POLICY_FLAG_STATE__SET);
            }

            uint errorCode = G1_Native.Policy.era_Policy_update(policyid, policyParameters, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Creates a new policy. Required, `policyname` and `configxmlpath` (which is the full path to your configuration file)
        public uint addPolicy(string policyname, string configxmlpath, string policydescription = "", uint parentid = 1, bool isDefaultClientPolicy = false)
        {
            // parentid defaults to 1. An id of 0 skips era_PolicyParams_SetParentId entirely, so
            // no parent is set on the parameters. On success the new policy id is returned through
            // the ref argument.
            IntPtr sPolicyParams = G1_Native.Policy.era_PolicyParams_new();

            G1_Native.Policy.era_PolicyParams_SetName(sPolicyParams, policyname);
            G1_Native.Policy.era_PolicyParams_SetDescription(sPolicyParams, policydescription);
            G1_Native.Policy.era_PolicyParams_SetConfigXml(sPolicyParams, configxmlpath);

            // Setting parentid to 0 for the ERA Agent policy.
            // ERA interpretes '0' to be NULL, and sets it automatically to '1' for our 2 out of 3 policy templates
            if (parentid != 0)
            {
                G1_Native.Policy.era_PolicyParams_SetParentId(sPolicyParams, parentid);
            }

            if (isDefaultClientPolicy)
            {
                G1_Native.Policy.era_PolicyParams_SetSetAsDefaultForClients(sPolicyParams, G1_Native.Policy.Era_PolicyFlagState.ERA_POLICY_FLAG_STATE__SET);
            }

            UInt32 result = 0;
            uint errorCode = G1_Native.Policy.era_Policy_create(ref result, sPolicyParams);

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return result;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Return a single `eraTableRow` from the result set
        private G1_Native.Query.eraTableRow ReadPolicyRow(IntPtr tableReader)
        {
            IntPtr policyRow = IntPtr.Zero;
            // Like ReadRow, this marshals the row before the error check, so a zero pointer throws
            // NullReferenceException before the error code is examined.
            uint errorCode = G1_Native.Policy.era_ReadPolicyRow(tableReader, ref policyRow);
            G1_Native.Query.eraTableRow queryRow = (G1_Native.Query.eraTableRow)Marshal.PtrToStructure(policyRow, typeof(G1_Native.Query.eraTableRow));

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return queryRow;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        // Return the raw pointer and we need to clean it up after using it. Null is expected after we reach end of results
        private IntPtr ReadPolicyRowPtr(IntPtr tableReader)
        {
            IntPtr policyRow = IntPtr.Zero;
            uint errorCode = G1_Native.Policy.era_ReadPolicyRow(tableReader, ref policyRow);

            if (errorCode == G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                return policyRow;
            }
            else
            {
                throw new Exception("Error: " + GetErrorMessage(errorCode));
            }
        }

        #endregion // Policy Management

        #region Utilities

        /// <summary>
        /// Each field goes unchanged to era_Query_AddCondition or
        /// era_Query_AddConditionAlternative. Example: columnname "Name", sign ERA_SIGN__EQUALS and
        /// value "PC1" add one comparison term. The value is always a string, whatever the column's
        /// type.
        /// </summary>
        public struct DatabaseQuery_Condition
        {
            public string columnname;
            public G1_Server.Era_Sign sign;
            public string value;
        }
        
        /// <summary>
        /// These numbers are passed as the sign of a query condition, so they must match the values
        /// the native query functions expect.
        /// </summary>
        public enum Era_Sign
        {
            ERA_SIGN__EQUALS = 0,
            ERA_SIGN__NOT_EQUALS = 1,
            ERA_SIGN__GREATER = 2,
            ERA_SIGN__LESS = 3,
            ERA_SIGN__GREATER_EQUAL = 4,
            ERA_SIGN__LESS_EQUAL = 5,
            ERA_SIGN__LIKE = 6,
            ERA_SIGN__NOTLIKE = 7
        }

        public int RowCount
        (
            string tablename,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            // Passes empty column and condition arrays through to the full RowCount overload.
            return RowCount(tablename, new string[] { }, new G1_Server.DatabaseQuery_Condition[] { }, new G1_Server.DatabaseQuery_Condition[] { }, limit,  orderBy,  descending,  skip);
        }

        public int RowCount
        (
            string tablename,
            string[] columnNames,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            return RowCount(tablename, columnNames, new DatabaseQuery_Condition[] { }, new DatabaseQuery_Condition[] { }, limit, orderBy, descending, skip);
        }

        public int RowCount
        (
            string tablename,
            string[] columnNames,
            DatabaseQuery_Condition[] andConditions,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            return RowCount(tablename, columnNames, andConditions, new DatabaseQuery_Condition[] { }, limit,  orderBy,  descending,  skip);
        }

        public int RowCount
        (
            string tablename,
            string[] columnNames,
            DatabaseQuery_Condition[] andConditions,
            DatabaseQuery_Condition[] orConditions,
            int limit = -1,             // limit results (-1 no limit, 0 return only count)
            string orderBy = "",        // sort by (e.g. "Name")
            bool descending = false,    // sort order (descending)
            int skip = -1               // skip num results
        )
        {
            // Builds the table, all columns, and the AND and OR terms the same way as
            // queryDatabaseTable, then calls only era_GetCount. No rows are read.
            IntPtr queryParams = G1_Native.Query.era_Query_new();

            G1_Native.Query.era_Query_SetTable(queryParams, tablename);
            G1_Native.Query.era_Query_SetAllColumns(queryParams);

            if (andConditions.Length > 0)
            {
                foreach (DatabaseQuery_Condition condition in andConditions)
                {
                    G1_Native.Query.era_Query_AddCondition(queryParams, condition.columnname, condition.sign, condition.value); // Where 
                }
            }

            if (orConditions.Length > 0)
            {
                foreach (DatabaseQuery_Condition condition in orConditions)
                {
                    G1_Native.Query.era_Query_AddConditionAlternative(queryParams, condition.columnname, condition.sign, condition.value);// OR
                }
            }

            uint total = 0;
            uint errorCode = G1_Native.Query.era_GetCount(queryParams, ref total); // Get the number of rows that the query will return

            // The query object is deleted before the error check, so it is released on both
            // success and failure.
            G1_Native.Query.era_Query_delete(queryParams);

            if (errorCode != G1_Native.Errors.ErrorCodes.ERAERROR_SUCCESS)
            {
                throw new Exception(GetErrorMessage(errorCode));
            }

            // Convert.ToInt32 throws OverflowException if the uint count exceeds int.MaxValue.
            return Convert.ToInt32(total);
        }

        #endregion // Utilities

        #region Created Classes

        /// <summary>
        /// Owns one native Windows scan parameter object, created in the constructor. value exposes
        /// its raw handle for createScanTask, and every setter changes the native object directly,
        /// with nothing stored on the managed side. The enum arguments are cast by number to
        /// G1_Native's enums.
        /// </summary>
        public class windowsScanParameters
        {
            IntPtr windowsScanTask;

            public IntPtr value
            {
                get { return windowsScanTask; }
            }

            public windowsScanParameters()
            {
                windowsScanTask = G1_Native.Task.scanParams.era_ScanParams_Windows_new();
            }

            /// <summary>
            /// The handle is deleted only when the garbage collector finalizes this object, at a
            /// time the program does not control.
            /// </summary>
            ~windowsScanParameters() {
                G1_Native.Task.scanParams.era_ScanParams_Windows_delete(windowsScanTask);
            }

            public void addTarget(string path)
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_AddTarget_userDefinedPath(windowsScanTask, path);
            }

            public void addTarget(Era_Target_Windows target)
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_AddTarget(windowsScanTask, (G1_Native.Task.Era_Target_Windows)target);
            }

            public void setProfile(string profilename)
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_SetProfile_userDefined(windowsScanTask, profilename);
            }

            public void setProfile(Era_ScanProfile profile)
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_SetProfile(windowsScanTask, (G1_Native.Task.Era_ScanProfile)profile);
            }

            public void setNoCleaning()
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_SetNoCleaning(windowsScanTask);
            }

            public void setShutdownComputerAfterScan()
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_SetShutdownComputerAfterScan(windowsScanTask);
            }

            public void setAllowShutdownCancel()
            {
                G1_Native.Task.scanParams.era_ScanParams_Windows_SetAllowShutdownCancel(windowsScanTask);
            }

            public enum Era_ScanProfile
            {
                ERA_SCAN_PROFILE__IN_DEPTH_SCAN = 0,      //result value correspondes to the internal
                ERA_SCAN_PROFILE__MY_PROFILE = 1,         //index where the profile is stored within
                ERA_SCAN_PROFILE__SMART_SCAN = 2,         //the library, to simplify possible future
                ERA_SCAN_PROFILE__CONTEXT_MENU_SCAN = 3,  //addition of new profiles
            };

            public enum Era_Target_Windows
            {
                ERA_TARGET_WINDOWS__MEMORY = 0,
                ERA_TARGET_WINDOWS__REMOVABLE_DRIVES_BOOT = 1,
                ERA_TARGET_WINDOWS__REMOVABLE_DRIVES = 2,
                ERA_TARGET_WINDOWS__LOCAL_DRIVES_BOOT = 3,
                ERA_TARGET_WINDOWS__LOCAL_DRIVES = 4,
                ERA_TARGET_WINDOWS__REMOTE_DRIVES = 5,
                ERA_TARGET_WINDOWS__ALL_DRIVES_BOOT = 6,
                ERA_TARGET_WINDOWS__ALL_DRIVES = 7
            };
        }

        /// <summary>
        /// Holds a native Linux3 scan parameter object with the same ownership as
        /// windowsScanParameters. get() and value return the same handle.
        /// </summary>
        public class linuxV3ScanParameters
        {
            IntPtr linuxV3ScanTask;

            public IntPtr value
            {
                get { return linuxV3ScanTask; }
            }

            public linuxV3ScanParameters()
            {
                linuxV3ScanTask = G1_Native.Task.scanParams.era_ScanParams_Linux3_new();
            }

            ~linuxV3ScanParameters() {
                G1_Native.Task.scanParams.era_ScanParams_Linux3_delete(linuxV3ScanTask);
            }

            public IntPtr get() {
                return linuxV3ScanTask;
            }

            public void addTarget(string path)
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux3_AddTarget_userDefinedPath(linuxV3ScanTask, path);
            }

            public void setNoCleaning()
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux3_SetNoCleaning(linuxV3ScanTask);
            }

        }

        /// <summary>
        /// Holds a native Linux scan parameter object with the same ownership pattern. Its
        /// Era_ScanProfile values are cast by number to G1_Native.Task.Era_ScanProfile in
        /// setProfile.
        /// </summary>
        public class linuxScanParameters
        {
            IntPtr linuxScanTask;

            public IntPtr value
            {
                get { return linuxScanTask; }
            }


            public linuxScanParameters()
            {
                linuxScanTask = G1_Native.Task.scanParams.era_ScanParams_Linux_new();
            }

            ~linuxScanParameters() {
                G1_Native.Task.scanParams.era_ScanParams_Linux_delete(linuxScanTask);
            }

            public IntPtr get() {
                return linuxScanTask;
            }

            public void addTarget(string path)
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux_AddTarget_userDefinedPath(linuxScanTask, path);
            }

            public void setNoCleaning()
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux_SetNoCleaning(linuxScanTask);
            }

            public void setProfile(string profilename)
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux_SetProfile_userDefined(linuxScanTask, profilename);
            }

            public void setProfile(Era_ScanProfile profile)
            {
                G1_Native.Task.scanParams.era_ScanParams_Linux_SetProfile(linuxScanTask, (G1_Native.Task.Era_ScanProfile)profile);
            }


            public enum Era_ScanProfile
            {
                ERA_SCAN_PROFILE__IN_DEPTH_SCAN = 0,      //result value correspondes to the internal
                ERA_SCAN_PROFILE__MY_PROFILE = 1,         //index where the profile is stored within
                ERA_SCAN_PROFILE__SMART_SCAN = 2,         //the library, to simplify possible future
                ERA_SCAN_PROFILE__CONTEXT_MENU_SCAN = 3,  //addition of new profiles
            };
        }

        /// <summary>
        /// Holds a native mobile scan parameter object with the same ownership pattern.
        /// Era_Target_Mobile is cast by number in addTarget.
        /// </summary>
        public class mobileScanParameters
        {
            IntPtr mobileScanTask;

            public IntPtr value
            {
                get { return mobileScanTask; }
            }

            public mobileScanParameters()
            {
                mobileScanTask = G1_Native.Task.scanParams.era_ScanParams_Mobile_new();
            }

            ~mobileScanParameters() {
                G1_Native.Task.scanParams.era_ScanParams_Mobile_delete(mobileScanTask);
            }

            public IntPtr get() {
                return mobileScanTask;
            }

            public void addTarget(string path)
            {
                G1_Native.Task.scanParams.era_ScanParams_Mobile_AddTarget_userDefinedPath(mobileScanTask, path);
            }

            public void addTarget(Era_Target_Mobile target)
            {
                G1_Native.Task.scanParams.era_ScanParams_Mobile_AddTarget(mobileScanTask, (G1_Native.Task.Era_Target_Mobile)target);
            }

            public void setNoCleaning()
            {
                G1_Native.Task.scanParams.era_ScanParams_Mobile_SetNoCleaning(mobileScanTask);
            }

            public enum Era_Target_Mobile
            {
                ERA_TARGET_MOBILE__ALL = 0
            };
        }

        /// <summary>
        /// Holds a native client list created in the constructor and deleted in the finalizer.
        /// AddClient and AddAllClients modify that list in place.
        /// </summary>
        public class ClientList
        {
            private IntPtr clientList = IntPtr.Zero;

            public ClientList()
            {
                clientList = G1_Native.Client.era_ClientList_new();
            }

            ~ClientList() {
                G1_Native.Client.era_ClientList_delete(clientList);
            }

            public void AddClient(uint clientId)
            {
                G1_Native.Client.era_ClientList_AddClient(clientList, clientId);
            }

            public void AddAllClients()
            {
                G1_Native.Client.era_ClientList_SetAllClients(clientList);
            }
            
        }

        #endregion // Created Classes
    }
}
