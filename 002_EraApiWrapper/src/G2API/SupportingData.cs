/*
 * Members take implicit values 0 to 26 in declared order (Clients is 0, Tester is 26), so
 * inserting or reordering members changes the numbers of those after them.
 */
namespace EraApiWrapper
{
    // the report queries of G2_Server.getSupportingData (ERA.cs)
    public enum SupportingData
    {
        Clients,
        ClientsByConnected,
        MacAddress,
        ProtectionStatus,
        Domain,
        Hostname,
        VirusDefinition,
        ScansByClient,
        ClientAppliedPolicy,
        Policies,
        ClientRequestedPolicy,
        Groups,
        DynamicGroups,
        License,
        TaskExecutionDetails,
        TaskTriggerTargets,
        TaskTriggerGroups,
        AgentCertificates,
        Certificates,
        SysloggerCerts,
        Threats,
        GroupRelations,
        Scans,
        Tasks,
        Quarantine,
        StoredConfiguration,
        Tester
    }
}
