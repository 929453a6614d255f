/*
 * Declares the managed entry points into the native eraapi.dll library, grouped into nested static
 * classes by area: connection, clients, errors, groups, licenses, passwords, policies, queries,
 * server info, SysInspector, tasks and version. Every import uses CharSet.Unicode, so strings
 * cross as UTF-16, and most return a uint status whose success value is ERAERROR_SUCCESS (0).
 * Native objects are passed around as opaque IntPtr handles. A *_new call returns one, setter
 * calls configure it, a consuming call reads it, and a matching *_delete takes the same handle
 * back. Query-style areas add an open, read-row and close sequence whose results arrive through
 * ref IntPtr arguments, and sequential structs describe the memory behind some of those pointers.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace EraApiWrapper
{
    using era_ClientListPtr = System.IntPtr;
    using era_TableReaderPtr = System.IntPtr;
    using era_ServerConfigurationListPtr = System.IntPtr;
    using era_PolicyQueryPtr = System.IntPtr;
    using era_PolicyTableReaderPtr = System.IntPtr;
    using era_PolicyTableRowPtr = System.IntPtr;
    using era_PolicyReplacementPtr = System.IntPtr;
    using era_PolicyParamsPtr = System.IntPtr;

    /// <summary>
    /// The handle aliases above are all System.IntPtr, so they only document intent: the compiler
    /// accepts any one of them where another is expected, and the aliases are visible only in this
    /// file.
    /// </summary>
    public static class G1_Native
    {

        /// <summary>
        /// Takes and returns nothing, so any effect is on state the native library keeps for
        /// itself; it sits directly on G1_Native rather than inside one of the area classes.
        /// </summary>
        [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void era_ThreadDataCleanup();

        /// <summary>
        /// Client calls take either one numeric client id or a client-list handle built with
        /// era_ClientList_new and filled with AddClient or SetAllClients; Policy.era_Policy_assign
        /// takes the same list handle type.
        /// </summary>
        public static class Client
        {
            /// <summary>
            /// The name is marshalled as a pointer to UTF-16 text for the duration of the call, and
            /// a null string passes a null pointer. A failure comes back as a status code rather
            /// than an exception.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Client_rename(uint clientId, string name);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Client_comment(uint clientId, string comment);

            /// <summary>
            /// The bool flag is marshalled as a 4-byte Win32 BOOL (nonzero for true), the default
            /// for bool parameters without MarshalAs.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Client_new(era_ClientListPtr clients, bool set);

            /// <summary>
            /// noWait reaches the native side as a 4-byte BOOL like the other flags. The result is
            /// a status code, so a failure does not throw and must be checked by the caller.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Client_delete(era_ClientListPtr clients, bool noWait);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Client_roaming(era_ClientListPtr clients, bool set);

            /// <summary>
            /// Binds the same native export as ServerInfo.era_GetData, because the entry point
            /// defaults to the method name. Here dataType is a plain uint rather than the enum, and
            /// both forms marshal as the same 4-byte value.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetData(uint dataType, uint dataID, string localFile);

            /// <summary>
            /// Returns a new list handle that stays the caller's until it is passed to
            /// era_ClientList_delete; an IntPtr has no finalizer, so nothing on the managed side
            /// frees it.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern era_ClientListPtr era_ClientList_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_ClientList_delete(era_ClientListPtr listPtr);


            /// <summary>
            /// Takes only the handle and returns nothing, so it changes the list in place and
            /// reports no status.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_ClientList_SetAllClients(era_ClientListPtr listPtr);

            /// <summary>
            /// Appends one numeric id per call. Nothing is returned, so whether a duplicate id is
            /// accepted can't be seen from this side.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_ClientList_AddClient(era_ClientListPtr listPtr, uint clientId);
        }

        /// <summary>
        /// Neither call takes or returns a session handle, so any connection state lives on the
        /// native side rather than in a managed object.
        /// </summary>
        public static class Connection
        {
            /// <summary>
            /// port is a ushort, so only 0 to 65535 fit. host, user and password go out as UTF-16
            /// pointers, and the two flags go out as 4-byte BOOLs.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Connect(string host, ushort port, string user, string password, bool domainAuthentication, bool useSessionCredentials);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Disconnect();
        }

        public static class Errors
        {
            /// <summary>
            /// Declared static readonly rather than const, so these values are read at run time and
            /// can't be used as switch case labels or attribute arguments.
            /// </summary>
            public static class ErrorCodes
            {
                public readonly static uint ERAERROR_SUCCESS = 0;
                public readonly static uint ERAERROR_BASE = 2000;
            }

            /// <summary>
            /// The StringBuilder is marshalled as a UTF-16 buffer of its current Capacity, and
            /// bufferSize goes by reference so the native side can read the caller's size and write
            /// a value back. Keep Capacity at least bufferSize, for example new StringBuilder(256)
            /// with bufferSize 256, because that Capacity is all the buffer the marshaller
            /// provides.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetErrorMessage(uint errorCode, StringBuilder errorMessage, ref uint bufferSize);

            /// <summary>
            /// Only the buffer pointer crosses over, with no length, so the capacity chosen for the
            /// StringBuilder is the only bound the caller sets on the text written into it.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_GetCurrentThreadLastErrorMessage(StringBuilder message);
        }

        /// <summary>
        /// Group reading runs on chained handles: era_GroupQuery_new gives a query,
        /// era_OpenGroupQuery turns it into a group table reader, and era_ReadGroupRow gives rows
        /// from that reader. The handles are released through era_CloseGroupQuery,
        /// era_GroupTableReader_delete and era_GroupQuery_delete.
        /// </summary>
        public static class Group
        {
            #region structures/enums
            /// <summary>
            /// TABLE is 0 and TREE follows as 1. The enum is int-sized, so it crosses into native
            /// calls and into the struct below as a 4-byte value.
            /// </summary>
            public enum Era_GroupDisplayType
            {
                ERA_GROUP_DISPLAY_TYPE__TABLE = 0,
                ERA_GROUP_DISPLAY_TYPE__TREE
            }

            /// <summary>
            /// Sequential layout has to match the native struct field for field. With default
            /// packing on 64-bit, columns is at offset 0, columns_count at 8, limit at 16,
            /// limit_set at 24 and nextRowIndex at 32, for 40 bytes. Reordering or retyping any
            /// field shifts everything after it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct Era_TableReader
            {
                // Columns of result table
                public IntPtr columns;
                /// <summary>
                /// Number of entries behind the columns pointer; nothing else bounds that pointer,
                /// so read only up to this count.
                /// </summary>
                public uint columns_count;

                // Limit of query results
                public ulong limit;
                /// <summary>
                /// Tells whether limit holds a value. It is marshalled as a 4-byte BOOL, because
                /// bool struct fields default to that without MarshalAs.
                /// </summary>
                public bool limit_set;

                // Index of next row to read
                public ulong nextRowIndex;
            };

            /// <summary>
            /// tableReader is held as a bare IntPtr, so Marshal.PtrToStructure does not follow it;
            /// reaching the inner reader's fields takes a second read through that pointer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct Era_GroupTableReader
            {
                public IntPtr tableReader;
                public Era_GroupDisplayType displayType;
            };
            #endregion

            /// <summary>
            /// Returns a query handle owned by the caller; release it with era_GroupQuery_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_GroupQuery_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_GroupQuery_delete(IntPtr eraGroupQueryPtr);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_GroupTableReader_delete(IntPtr groupTableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_GroupQuery_SetDisplayType(IntPtr eraGroupQueryPtr, Era_GroupDisplayType displayType);

            /// <summary>
            /// On success the native side writes the new reader handle through the ref argument,
            /// replacing the variable's previous value; check the returned status before using it.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_OpenGroupQuery(IntPtr groupQuery, ref IntPtr groupTableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_CloseGroupQuery(IntPtr groupTableReader);

            /// <summary>
            /// The returned status decides whether tableRow now holds a row, so check it on every
            /// call before reading or releasing the row.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_ReadGroupRow(IntPtr groupTableReader, ref IntPtr tableRow);
        }

        public static class Licenses
        {
            #region structures/enums
            /// <summary>
            /// ByValTStr with CharSet.Unicode stores the text inline. customerName takes 256 UTF-16
            /// chars (512 bytes), and productName and distGuid take 129 chars (258 bytes) each,
            /// terminator included, so at most 255 and 128 visible characters fit. With default
            /// packing the struct is 1056 bytes: 512 + 4 + 4 padding + 8 + 258 + 2 padding + 4 + 4
            /// + 258, rounded up to a multiple of 8.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct License
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string customerName; // Customer the license was issued to

                public uint userCount; // Number of computers under license management that this license is allowed to cover

                /// <summary>
                /// A 64-bit number copied as is; no conversion to DateTime happens on this side.
                /// </summary>
                public Int64 expirationTime; // Date of the license expiration

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
                public string productName; // Name of the licensed product

                public uint id;

                public uint productId; // Product ID

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
                public string distGuid;
            };

            /// <summary>
            /// licenses is a raw pointer paired with licenses_count. Walking it as an array of
            /// License steps by Marshal.SizeOf(typeof(License)), which is 1056 bytes by the count
            /// above, once for each index below licenses_count.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct LicenseInfo
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string customerName; // Customer name

                public uint totalCount; // Total number of computers under license management that the licenses are allowed to cover combined

                public Int64 expirationTime; // Date when licenses expire
                /// <summary>
                /// These two are 2-byte integers, not bool, so they read as 0 or nonzero numbers.
                /// Changing them to bool would make the marshaller expect 4 bytes each and shift
                /// licenses and licenses_count.
                /// </summary>
                public Int16 licenseExpired; // Indicator of whether the license registered on the server is expired
                public Int16 evalVersion; // Indicator of whether the license registered on the server is an eval version

                public IntPtr licenses;
                public uint licenses_count; // Additional product licenses
            };

            /// <summary>
            /// Has no StructLayout attribute, but C# structs default to sequential layout, so this
            /// is still a pointer followed by a count. With no string fields, the default ANSI
            /// charset has no effect.
            /// </summary>
            public struct LicenseFiles
            {
                /// <summary>
                /// A raw pointer whose memory the caller allocates and frees; nothing here marshals
                /// the strings it refers to.
                /// </summary>
                public IntPtr fileNames;
                public uint fileNames_count; // License files as strings
            };
            #endregion structures/enums

            /// <summary>
            /// Writes a pointer to native memory through the ref argument. Reading it with
            /// Marshal.PtrToStructure copies the ByValTStr fields into managed strings, so the same
            /// pointer can then be handed to era_LicenseInfo_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetLicenseInfo(ref IntPtr licenseInfo);

            /// <summary>
            /// fileList is a raw pointer, so the caller builds the native memory behind it and
            /// keeps it alive until the call returns; replace crosses as a 4-byte BOOL.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_AddLicense(IntPtr fileList, bool replace);

            /// <summary>
            /// Declares no calling convention, so it uses the platform default, which on Windows is
            /// the same stdcall the other imports name explicitly.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode)]
            public static extern void era_LicenseInfo_delete(IntPtr licenseInfo);
        }

        public static class Password
        {
            /// <summary>
            /// SERVER is 0 and OTHER is 1, passed as a 4-byte int.
            /// </summary>
            public enum PasswordEncryptionType
            {
                ERA_PASSWORD_ENCRYPTIONTYPE__SERVER = 0,
                ERA_PASSWORD_ENCRYPTIONTYPE__OTHER
            };

            /// <summary>
            /// Values are positional from 0 (INSTALLER) to 3 (CURRENTUSER), so inserting a member
            /// renumbers the ones after it and changes what the native side receives.
            /// </summary>
            public enum PasswordType
            {
                ERA_PASSWORD_TYPE__INSTALLER = 0,
                ERA_PASSWORD_TYPE__REPLICATION,
                ERA_PASSWORD_TYPE__CLIENT,
                ERA_PASSWORD_TYPE__CURRENTUSER
            };

            /// <summary>
            /// The plaintext goes out as a UTF-16 pointer. The result comes back only as a pointer
            /// written through encryptedPassword, with no marshalling applied, so the caller
            /// decides how to read the memory behind it.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_EncryptPassword(PasswordEncryptionType encryptionType, string password, ref IntPtr encryptedPassword);
        }

        /// <summary>
        /// Policies are created and changed through a params handle and its setters, use
        /// replacement handles when policies are deleted or updated, and are listed through an
        /// open, read-row, close sequence like the other queries.
        /// </summary>
        public static class Policy
        {
            #region structures/enums
            /// <summary>
            /// TABLE is 0 and TREE is 1, passed as 4-byte ints.
            /// </summary>
            public enum Era_PolicyDisplayType
            {
                ERA_POLICY_DISPLAY_TYPE__TABLE,
                ERA_POLICY_DISPLAY_TYPE__TREE
            }

            /// <summary>
            /// Values come from position: TOP 0, BOTTOM 1, UP 2, DOWN 3 and NOUPDATE 4.
            /// </summary>
            public enum Era_PolicyRulePriority
            {
                ERA_POLICY_RULE_PRIORITY_TOP,
                ERA_POLICY_RULE_PRIORITY_BOTTOM,
                ERA_POLICY_RULE_PRIORITY_UP,
                ERA_POLICY_RULE_PRIORITY_DOWN,
                ERA_POLICY_RULE_PRIORITY_NOUPDATE
            };

            /// <summary>
            /// SET is 0, UNSET 1 and NOCHANGE 2, so a zero-initialised or default value means SET,
            /// not NOCHANGE; pass NOCHANGE explicitly when that member is meant.
            /// </summary>
            public enum Era_PolicyFlagState
            {
                ERA_POLICY_FLAG_STATE__SET,
                ERA_POLICY_FLAG_STATE__UNSET,
                ERA_POLICY_FLAG_STATE__NOCHANGE
            };

            /// <summary>
            /// NOT_SELECTED is 0, so default(Era_PolicyReplacementSelection) is NOT_SELECTED; the
            /// other members run from 1 to 4 in declared order.
            /// </summary>
            public enum Era_PolicyReplacementSelection
            {
                ERA_POLICY_REPLACEMENT_SELECTION__NOT_SELECTED,
                ERA_POLICY_REPLACEMENT_SELECTION__DEFAULT_CLIENTS_POLICY,
                ERA_POLICY_REPLACEMENT_SELECTION__DEFAULT_UPPER_SERVER_POLICY,
                ERA_POLICY_REPLACEMENT_SELECTION__NOT_AVAILABLE,
                ERA_POLICY_REPLACEMENT_SELECTION__POLICY_ID
            };

            /// <summary>
            /// serverName has no MarshalAs, so under CharSet.Unicode it is a pointer to UTF-16 text
            /// that PtrToStructure turns into a managed string. tableReader comes first and is
            /// pointer-sized, so on 64-bit serverName sits at offset 8 and displayType at 16.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct eraPolicyTableReader
            {
                public era_TableReaderPtr tableReader;
                public string serverName;
                public Era_PolicyDisplayType displayType;
            }
            #endregion

            /// <summary>
            /// Returns a query handle owned by the caller; release it with era_PolicyQuery_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern era_PolicyQueryPtr era_PolicyQuery_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyQuery_delete(era_PolicyQueryPtr policyQuery);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyQuery_SetDisplayType(era_PolicyQueryPtr policyQuery, Era_PolicyDisplayType displayType);

            /// <summary>
            /// Fills policyTableReader through the ref argument. The handle written there is the
            /// one era_ReadPolicyRow, era_ClosePolicyQuery and era_PolicyTableReader_delete take.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_OpenPolicyQuery(era_PolicyQueryPtr policyQuery, ref era_PolicyTableReaderPtr policyTableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_ClosePolicyQuery(era_PolicyTableReaderPtr policyTableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_ReadPolicyRow(era_PolicyTableReaderPtr policyTableReader, ref era_PolicyTableRowPtr tableRow);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyTableReader_delete(era_PolicyTableReaderPtr policyTableReader);

            /// <summary>
            /// A replacement handle is set up by the Select calls below and passed into the _orNull
            /// slots of era_Policy_delete or era_Policy_update; release it with
            /// era_PolicyReplacement_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern era_PolicyReplacementPtr era_PolicyReplacement_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyReplacement_delete(era_PolicyReplacementPtr replacement);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyReplacement_SelectDefaultClientsPolicy(era_PolicyReplacementPtr replacement);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyReplacement_SelectDefaultUpperServerPolicy(era_PolicyReplacementPtr replacement);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyReplacement_SelectNotAvailable(era_PolicyReplacementPtr replacement);

            /// <summary>
            /// The only select call that carries a value: the numeric id of the policy to use.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyReplacement_SelectPolicy(era_PolicyReplacementPtr replacement, uint policyId);

            /// <summary>
            /// Collects name, parent id, configuration XML, description and flag states before
            /// era_Policy_create or era_Policy_update reads them; release it with
            /// era_PolicyParams_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern era_PolicyParamsPtr era_PolicyParams_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_delete(era_PolicyParamsPtr policyParams);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetName(era_PolicyParamsPtr policyParams, string name);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetParentId(era_PolicyParamsPtr policyParams, uint parentId);

            /// <summary>
            /// The XML crosses as one UTF-16 string and is neither parsed nor checked on the
            /// managed side.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetConfigXml(era_PolicyParamsPtr policyParams, string configXml);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetDescription(era_PolicyParamsPtr policyParams, string description);

            /// <summary>
            /// The flag setters take Era_PolicyFlagState rather than bool, which allows a third
            /// value, NOCHANGE, besides SET and UNSET.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_OverrideAnyChild(era_PolicyParamsPtr policyParams, Era_PolicyFlagState state);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_DownReplicable(era_PolicyParamsPtr policyParams, Era_PolicyFlagState state);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetSetAsDefaultForClients(era_PolicyParamsPtr policyParams, Era_PolicyFlagState state);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_PolicyParams_SetSetAsDefaultForLowerServers(era_PolicyParamsPtr policyParams, Era_PolicyFlagState state);

            /// <summary>
            /// Writes the new policy's id through createdPolicyId; rely on that value only when the
            /// returned status is success.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Policy_create(ref uint createdPolicyId, era_PolicyParamsPtr policyParams);

            /// <summary>
            /// Each _orNull replacement is a raw pointer, so IntPtr.Zero passes null. All five are
            /// positional and of the same IntPtr type, so swapping two compiles without complaint.
            /// deleteWholeBranch crosses as a 4-byte BOOL.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Policy_delete(uint deletedPolicyId, era_PolicyReplacementPtr newParentPolicyForChildPolicies_orNull, era_PolicyReplacementPtr newPolicyForPrimaryClients_orNull, era_PolicyReplacementPtr newPolicyForReplicatedClients_orNull, era_PolicyReplacementPtr newDefaultPolicyForPrimaryClients_orNull, era_PolicyReplacementPtr newDefaultPolicyForLowerServers_orNull, bool deleteWholeBranch);

            /// <summary>
            /// The replacement slots come in a different order from era_Policy_delete: replicated
            /// clients, then lower servers, then primary clients. Match them by position, since the
            /// compiler can't tell them apart.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Policy_update(uint policyId, era_PolicyParamsPtr policyParams, era_PolicyReplacementPtr newPolicyForReplicatedClients_orNull, era_PolicyReplacementPtr newDefaultPolicyForLowerServers_orNull, era_PolicyReplacementPtr newDefaultPolicyForPrimaryClients_orNull);

            /// <summary>
            /// Takes the same list handle type as the Client calls, built with era_ClientList_new
            /// and filled with AddClient or SetAllClients.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Policy_assign(uint policyId, era_ClientListPtr clients);
        }

        /// <summary>
        /// A query handle from era_Query_new is given a table, columns, conditions, grouping,
        /// ordering, skip and limit. It is then either counted with era_GetCount or opened with
        /// era_OpenQuery into a reader whose rows are read one at a time.
        /// </summary>
        public static class Query
        {
            #region structures/enums
            /// <summary>
            /// Numbered by position from TEXT 0 to POLICY_OVERRIDE 19; for example, IP_ADDRESS is 3
            /// and MAC_ADDRESS is 17. Adding a member anywhere but the end renumbers the rest.
            /// </summary>
            public enum Era_Type
            {
                ERA_TYPE__TEXT = 0,
                ERA_TYPE__NUMBER,
                ERA_TYPE__BOOL,
                ERA_TYPE__IP_ADDRESS,
                ERA_TYPE__VERSION,
                ERA_TYPE__DATETIME,
                ERA_TYPE__DATA_STATE,
                ERA_TYPE__LOGLEVEL,
                ERA_TYPE__SCANTYPE,
                ERA_TYPE__BLOB_STATE,
                ERA_TYPE__SCHEDULER_FREQUENCY,
                ERA_TYPE__TASK_STATE,
                ERA_TYPE__TASK_TYPE,
                ERA_TYPE__TASK_CLIENT_STATE,
                ERA_TYPE__RITYPE,
                ERA_TYPE__RISTATE,
                ERA_TYPE__RIDIAG,
                ERA_TYPE__MAC_ADDRESS,
                ERA_TYPE__GROUP_TYPE,
                ERA_TYPE__POLICY_OVERRIDE
            };

            /// <summary>
            /// header, header_pretty and typeName are UTF-16 string pointers. type is private but
            /// still takes its 4-byte slot between header_pretty and typeName, so removing it would
            /// shift every later field. typeValues is a raw pointer paired with typeValues_count,
            /// and multipleValues is a 4-byte BOOL.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct Era_ColumnInfo
            {
                public string header;
                public string header_pretty;
                Era_Type type;

                public string typeName;
                public IntPtr typeValues;
                public uint typeValues_count;

                public bool multipleValues;
            };


            /// <summary>
            /// Has the same field order and types as Group.Era_TableReader, so the offsets worked
            /// out there apply here too; the two are still separate C# types and can't be used in
            /// place of each other.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct eraTableReader
            {
                // Columns of result table
                public IntPtr columns;
                public uint columns_count;

                // Limit of query results
                public ulong limit;
                public bool limit_set;

                // Index of next row to read
                public ulong nextRowIndex;
            };

            /// <summary>
            /// Each row carries two pointer-and-count pairs, fields and prettyFields. The counts
            /// are separate, so read each array only up to its own count.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct eraTableRow
            {
                public IntPtr fields;
                public uint fields_count;

                public IntPtr prettyFields;
                public uint prettyFields_count;
            };
            #endregion structures/enums

            /// <summary>
            /// Writes a pointer through tablesInfo; the declaration names no type for what it
            /// points to, so reading it is left to the caller.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetTablesInfo(ref IntPtr tablesInfo);

            /// <summary>
            /// Picks the table by name and returns its result as a reader pointer written through
            /// tableReader, in the same way era_OpenQuery returns a reader.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetColumnsInfo(string tableName, ref IntPtr tableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_Query_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_TableReader_delete(IntPtr tableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_TableRow_delete(IntPtr tableRow);

            /// <summary>
            /// Table and column names cross as plain text. Nothing on this side checks that they
            /// exist, and these setters return no status.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_SetTable(IntPtr eraQueryPtr, string tablename);

            /// <summary>
            /// Adds one column per call; era_Query_SetAllColumns is the variant that takes no
            /// names.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_AddColumn(IntPtr eraQueryPtr, string columnname);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_SetAllColumns(IntPtr eraQueryPtr);

            /// <summary>
            /// The sign parameter's type comes from G1_Server and is marshalled by value. value is
            /// always passed as a string, whatever the column's Era_Type.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_AddCondition(IntPtr eraQueryPtr, string columnname, G1_Server.Era_Sign sign, string value);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_AddConditionAlternative(IntPtr eraQueryPtr, string columnname, G1_Server.Era_Sign sign, string value);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_AddGroupBy(IntPtr eraQueryPtr, string columnname);

            /// <summary>
            /// descending crosses as a 4-byte BOOL; each call passes one ordering column.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_AddOrderBy(IntPtr eraQueryPtr, string columnname, bool descending);

            /// <summary>
            /// Skip and limit are signed 64-bit here, while the reader structs report limit as a
            /// ulong; both are 8 bytes wide.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_SetSkip(IntPtr eraQueryPtr, Int64 skip);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_SetLimit(IntPtr eraQueryPtr, Int64 limit);

            /// <summary>
            /// The count comes back through a uint, so it can't go beyond 4294967295; check the
            /// returned status before using it.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetCount(IntPtr eraQueryPtr, ref uint count);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_Query_delete(IntPtr eraQueryPtr);

            /// <summary>
            /// Takes the configured query handle and writes a reader handle through tableReader.
            /// That reader is what era_ReadRow reads from and what era_CloseQuery takes.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_OpenQuery(IntPtr query, ref IntPtr tableReader);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_CloseQuery(IntPtr tablereader);

            /// <summary>
            /// Each successful call writes a row handle that can be given to era_TableRow_delete.
            /// Reading its contents means copying it into eraTableRow and following the field
            /// pointers.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_ReadRow(IntPtr tableReader, ref IntPtr tableRow);
        }

        public static class ServerInfo
        {
            #region structures/enums
            /// <summary>
            /// serverName is marshalled explicitly as a UTF-16 pointer and is followed by three
            /// 4-byte version numbers. On 64-bit that puts version_major at 8, version_minor at 12
            /// and version_build at 16, for 24 bytes in all.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct serverInfo
            {
                // server name
                [MarshalAs(UnmanagedType.LPWStr)]
                public string serverName;
                // server version
                public uint version_major;
                public uint version_minor;
                public uint version_build;
            };

            /// <summary>
            /// Members from 0x01 to 0x80 are single bits, so they combine with bitwise OR; for
            /// example, CONFIGURATION | STATUS is 0x05. 0x9C is not a single bit: it is 0x80 | 0x10
            /// | 0x08 | 0x04, so an &amp; test against it also matches those four members. There is
            /// no [Flags] attribute, so ToString prints an undefined combination as a number.
            /// </summary>
            public enum dataType
            {
                ERA_DATA_CONFIGURATION = 0x01,
                ERA_DATA_FEATURES = 0x02,
                ERA_DATA_STATUS = 0x04,
                ERA_DATA_SYSTEM_INFORMATION = 0x08,
                ERA_DATA_SYSINSPECTOR = 0x10,
                ERA_DATA_POLICY = 0x20,
                ERA_DATA_POLICY_MERGED = 0x40,
                ERA_DATA_POLICY_OVERRIDE = 0x80,
                ERA_DATA_POLICY_NONOVERRIDE = 0x9C
            }

            /// <summary>
            /// INSTALL_DIR is 0 and APPLICATION_DATA_DIR is 1.
            /// </summary>
            public enum LocalPathType
            {
                ERA_LOCAL_PATH_TYPE__INSTALL_DIR = 0,
                ERA_LOCAL_PATH_TYPE__APPLICATION_DATA_DIR
            };
            #endregion structures/enums

            /// <summary>
            /// Writes a pointer to native memory through the ref argument. Marshal.PtrToStructure
            /// into serverInfo copies serverName into a managed string, so the pointer can then go
            /// to era_ServerInfo_delete.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetServerInfo(ref IntPtr serverInfo);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_ServerInfo_delete(IntPtr serverInfo);

            /// <summary>
            /// This call and era_UploadServerConfiguration take a local file name rather than
            /// content, so the configuration text itself never passes through managed code here.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetServerConfiguration(string fileName);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_UploadServerConfiguration(string fileName);

            /// <summary>
            /// Sets one setting by name with a text value; both are plain UTF-16 strings with no
            /// checking on this side.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_ServerConfigurationSetValue(string settingName, string settingValue);

            /// <summary>
            /// Writes a list handle through the ref argument; that handle is the one
            /// era_ServerConfigurationList_delete takes.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetServerConfigurationList(ref era_ServerConfigurationListPtr serverConfigurationList);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_ServerConfigurationList_delete(era_ServerConfigurationListPtr serverConfigurationList);

            /// <summary>
            /// bufferSize goes by value and should not exceed the StringBuilder's Capacity, for
            /// example new StringBuilder(260) with bufferSize 260, because the marshaller provides
            /// only Capacity characters for the native side to write into.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetLocalEraPath(LocalPathType pathType, StringBuilder path, uint bufferSize);

            /// <summary>
            /// Uses the same native export as Client.era_GetData but is typed with dataType, so the
            /// members above can be passed directly. A combination such as ERA_DATA_STATUS |
            /// ERA_DATA_FEATURES (0x06) still fits, because the int-backed enum marshals as 4
            /// bytes.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetData(dataType dataType, uint dataID, string localFile);
        }

        /// <summary>
        /// A params handle from era_SysinspectorParams_new is set up with its setters and then
        /// passed, with a client list, to era_RequestData.
        /// </summary>
        public static class SysInspector
        {
            /// <summary>
            /// requestedTypes is a plain uint, so enum values such as ServerInfo.dataType need a
            /// cast to pass here. clients and parameters are untyped handles.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_RequestData(uint requestedTypes, IntPtr clients, IntPtr parameters);

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr era_SysinspectorParams_new();

            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_SysinspectorParams_delete(IntPtr sipPtr);

            /// <summary>
            /// The time crosses as an unsigned 64-bit number with no DateTime conversion, so the
            /// caller has to produce whatever encoding the native side reads.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_SysinspectorParams_SetCompareToDate(IntPtr sipPtr, UInt64 time);

            /// <summary>
            /// Boolean crosses as a 4-byte BOOL like the other flags.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern void era_SysinspectorParams_SetSnapshot(IntPtr sipPtr, Boolean createSnapshot);
        }

        /// <summary>
        /// The three task calls each write the new task id through an out parameter and take a
        /// client list plus a parameters handle. scanParams and taskParams hold the builder calls
        /// for the handles those calls take.
        /// </summary>
        public static class Task
        {
            #region enums
            /// <summary>
            /// Values come from position: IN_DEPTH_SCAN 0, MY_PROFILE 1, SMART_SCAN 2 and
            /// CONTEXT_MENU_SCAN 3.
            /// </summary>
            public enum Era_ScanProfile
            {
                ERA_SCAN_PROFILE__IN_DEPTH_SCAN = 0,
                ERA_SCAN_PROFILE__MY_PROFILE,
                ERA_SCAN_PROFILE__SMART_SCAN,
                ERA_SCAN_PROFILE__CONTEXT_MENU_SCAN
            };

            /// <summary>
            /// MEMORY is 0 through ALL_DRIVES 7 in declared order. These are sequential numbers,
            /// not bits: REMOVABLE_DRIVES_BOOT (1) | REMOVABLE_DRIVES (2) gives 3, which is
            /// LOCAL_DRIVES_BOOT, so add targets one per call instead of combining them.
            /// </summary>
            public enum Era_Target_Windows
            {
                ERA_TARGET_WINDOWS__MEMORY = 0,
                ERA_TARGET_WINDOWS__REMOVABLE_DRIVES_BOOT,
                ERA_TARGET_WINDOWS__REMOVABLE_DRIVES,
                ERA_TARGET_WINDOWS__LOCAL_DRIVES_BOOT,
                ERA_TARGET_WINDOWS__LOCAL_DRIVES,
                ERA_TARGET_WINDOWS__REMOTE_DRIVES,
                ERA_TARGET_WINDOWS__ALL_DRIVES_BOOT,
                ERA_TARGET_WINDOWS__ALL_DRIVES
            };

            /// <summary>
            /// ALL is the only member and is 0, so it is also the default value.
            /// </summary>
            public enum Era_Target_Mobile
            {
                ERA_TARGET_MOBILE__ALL = 0
            };
            #endregion

            /// <summary>
            /// The out id can be read after any call, so check the returned status before treating
            /// it as a task id.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Task_config(out uint createTaskId, string configFilePath, IntPtr clients, IntPtr parameters);

            /// <summary>
            /// windowsProfileName_orNull is a string, so passing null sends a null pointer. The
            /// four platform flags cross as 4-byte BOOLs, and randomDelay_maxSeconds is an unsigned
            /// 32-bit value.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Task_update(out uint createTaskId, bool windows, string windowsProfileName_orNull, bool linux3, bool linux, bool mobile, uint randomDelay_maxSeconds, IntPtr clients, IntPtr parameters);

            /// <summary>
            /// Unlike era_Task_update, the profile slot and the three platform parameter slots are
            /// raw pointers. IntPtr.Zero passes null, and any other value must point at memory kept
            /// alive until the call returns.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_Task_scan(out uint createdTaskId, IntPtr windowsProfileName_orNull, IntPtr linux3Params_orNull, IntPtr linuxParams_orNull, IntPtr mobileParams_orNull, uint randomDelay_maxSeconds, IntPtr clients, IntPtr parameters);

            #region Scanparams

            /// <summary>
            /// Each platform has its own handle with a _new call, setters and a _delete. Windows
            /// has seven setters, Linux four, Mobile three and Linux3 two, with no profile setter.
            /// </summary>
            public static class scanParams
            {
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern IntPtr era_ScanParams_Windows_new();

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_delete(IntPtr wspPtr);

                /// <summary>
                /// Two ways to pick a profile: a built-in Era_ScanProfile value, or a profile name
                /// given as text by SetProfile_userDefined.
                /// </summary>
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_SetProfile(IntPtr wspPtr, Era_ScanProfile profile);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_SetProfile_userDefined(IntPtr wspPtr, string profileName);

                /// <summary>
                /// Adds one Era_Target_Windows per call; custom paths go through
                /// AddTarget_userDefinedPath instead.
                /// </summary>
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_AddTarget(IntPtr wspPtr, Era_Target_Windows target);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_AddTarget_userDefinedPath(IntPtr wspPtr, string path);

                /// <summary>
                /// This setter and the two after it take only the handle and carry no value, so
                /// nothing here passes a false or off state.
                /// </summary>
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_SetNoCleaning(IntPtr wspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_SetShutdownComputerAfterScan(IntPtr wspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Windows_SetAllowShutdownCancel(IntPtr wspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern IntPtr era_ScanParams_Linux3_new();

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux3_delete(IntPtr lspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux3_AddTarget_userDefinedPath(IntPtr lspPtr, string path);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux3_SetNoCleaning(IntPtr lspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern IntPtr era_ScanParams_Linux_new();

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux_delete(IntPtr lspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux_SetProfile(IntPtr lspPtr, Era_ScanProfile profile);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux_SetProfile_userDefined(IntPtr lspPtr, string profileName);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux_AddTarget_userDefinedPath(IntPtr lspPtr, string path);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Linux_SetNoCleaning(IntPtr lspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern IntPtr era_ScanParams_Mobile_new();

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Mobile_delete(IntPtr mspPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Mobile_AddTarget(IntPtr mspPtr, Era_Target_Mobile target);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Mobile_AddTarget_userDefinedPath(IntPtr mspPtr, string path);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_ScanParams_Mobile_SetNoCleaning(IntPtr mspPtr);
            }
            #endregion

            #region TaskParams
            /// <summary>
            /// Name, description, apply-after time and delete-if-completed are set on one handle,
            /// which the task calls take as their parameters argument; release it with
            /// era_TaskParams_delete.
            /// </summary>
            public static class taskParams
            {
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern IntPtr era_TaskParams_new();

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_TaskParams_delete(IntPtr tpPtr);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_TaskParams_SetName(IntPtr tpPtr, string name);

                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_TaskParams_SetDescription(IntPtr tpPtr, string description);

                /// <summary>
                /// time crosses unchanged as an unsigned 64-bit value; its unit and starting point
                /// are whatever the native side reads it as.
                /// </summary>
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_TaskParams_SetApplyAfter(IntPtr tpPtr, ulong time);

                /// <summary>
                /// Takes only the handle and carries no value, like the scan switches.
                /// </summary>
                [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
                public static extern void era_TaskParams_SetDeleteIfCompleted(IntPtr tpPtr);
            }
            #endregion
        }

        public static class Version
        {
            /// <summary>
            /// Each part of the version arrives through its own out uint. Check the returned status
            /// first, then compare major, minor and build in that order when ordering versions.
            /// </summary>
            [DllImport("eraapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
            public static extern uint era_GetApiVersion(out uint major, out uint minor, out uint build);
        }
    }
}
