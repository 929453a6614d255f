-- Stand-in for the part of Kaseya VSA's own database (ksubscribers) that the SOLVEREN plug-in reads and writes,
-- in PostgreSQL: schemas dbo, AgentProcedures and Tree with only the columns the plug-in (and this stand-in's
-- gateway) use, Kaseya's procedures as functions returning one row (output parameters and return_value as columns),
-- the T-SQL built-ins PostgreSQL lacks (getutcdate, dateadd, datediff, charindex, text + text), and seed rows.
-- Loaded by stubs/Kaseya/db.sh into a new database. Every object is created unquoted (lower case).

CREATE SCHEMA dbo;
CREATE SCHEMA agentprocedures;
CREATE SCHEMA tree;
-- SQL Server resolves unqualified names in dbo (funcList, appSession, machGroup, ...)
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

-- T-SQL built-ins ------------------------------------------------------------------------------------------------

CREATE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql STABLE
AS $$ SELECT (statement_timestamp() AT TIME ZONE 'UTC')::timestamp $$;

-- DATEADD/DATEDIFF units (the rewriter quotes them: DATEADD('day', -30, GETUTCDATE()))
CREATE FUNCTION tsql_datepart(unit text) RETURNS text LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE lower(unit)
    WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
    WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
    WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
    WHEN 'ss' THEN 'second' WHEN 's' THEN 'second' WHEN 'ms' THEN 'millisecond'
    ELSE lower(unit) END $$;

CREATE FUNCTION dateadd(unit text, number numeric, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE tsql_datepart(unit)
    WHEN 'quarter' THEN d + trunc(number) * interval '3 months'
    ELSE d + trunc(number) * ('1 ' || tsql_datepart(unit))::interval END $$;

-- counts the unit boundaries crossed between a and b, as T-SQL does
CREATE FUNCTION datediff(unit text, a timestamp, b timestamp) RETURNS bigint LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE tsql_datepart(unit)
    WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))::bigint
    WHEN 'quarter' THEN ((extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a)))::bigint
    WHEN 'month' THEN ((extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a)))::bigint
    WHEN 'week' THEN ((date_trunc('week', b + interval '1 day')::date - date_trunc('week', a + interval '1 day')::date) / 7)::bigint
    WHEN 'day' THEN (b::date - a::date)::bigint
    ELSE floor((extract(epoch FROM date_trunc(tsql_datepart(unit), b)) - extract(epoch FROM date_trunc(tsql_datepart(unit), a)))
               / extract(epoch FROM ('1 ' || tsql_datepart(unit))::interval))::bigint END $$;

CREATE FUNCTION charindex(search text, s text) RETURNS integer LANGUAGE sql IMMUTABLE
AS $$ SELECT strpos(s, search) $$;

CREATE FUNCTION charindex(search text, s text, start integer) RETURNS integer LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE WHEN strpos(substr(s, greatest(start, 1)), search) = 0 THEN 0
                  ELSE strpos(substr(s, greatest(start, 1)), search) + greatest(start, 1) - 1 END $$;

CREATE FUNCTION tsql_concat(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE
AS $$ SELECT a || b $$;

CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);

-- Administrators, sessions, rights -------------------------------------------------------------------------------

CREATE TABLE dbo.adminidtab (
    adminid numeric(26,0) PRIMARY KEY,
    adminname varchar(100) NOT NULL,
    utcoffsetminutes integer NOT NULL DEFAULT 0          -- display time zone (fn_ConvertUTCTimeForDisplay)
);
CREATE TABLE dbo.administrators (
    adminname varchar(100) PRIMARY KEY,
    partitionstr varchar(26) NOT NULL
);
-- admingrouptype: 2 = master role, 0 = ordinary role
CREATE TABLE dbo.admingroup (
    admingroupid numeric(26,0) PRIMARY KEY,
    admingroupname varchar(100) NOT NULL,
    admingrouptype integer NOT NULL,
    partitionid numeric(26,0) NOT NULL
);
CREATE TABLE dbo.partneruser (
    adminid numeric(26,0) NOT NULL,
    partitionid numeric(26,0) NOT NULL
);
CREATE TABLE dbo.appsession (
    appsessionid integer PRIMARY KEY,
    adminid numeric(26,0) NOT NULL,
    admingroupid numeric(26,0) NOT NULL,
    partitionid numeric(26,0) NOT NULL,
    adminscopeid numeric(26,0) NOT NULL,
    machineidfil varchar(100) NOT NULL DEFAULT '',
    groupidfil varchar(100) NOT NULL DEFAULT '',
    activeviewid integer NOT NULL DEFAULT 0
);
CREATE TABLE dbo.adminmachfil (
    adminid numeric(26,0) PRIMARY KEY,
    machineidfil varchar(100) NOT NULL DEFAULT '',
    groupidfil varchar(100) NOT NULL DEFAULT '',
    activeviewid integer NOT NULL DEFAULT 0
);
CREATE TABLE dbo.viewdef (
    viewid integer PRIMARY KEY,
    viewname varchar(100) NOT NULL,
    shareall integer NOT NULL DEFAULT 0,
    adminid numeric(26,0) NOT NULL,
    ostypefil varchar(50) NOT NULL DEFAULT '',           -- the view's criteria: operating system, machine group
    groupidfil varchar(100) NOT NULL DEFAULT ''
);
CREATE TABLE dbo.viewacl (
    viewid integer NOT NULL,
    adminid numeric(26,0) NOT NULL                       -- an administrator or an admin group
);
-- functions of a module tab; funcAccess lists what an admin group is denied (Plugin.checkFuncAccess: access when
-- no funcAccess row of the group names the tab or the function)
CREATE TABLE dbo.funclist (
    id integer PRIMARY KEY,
    tabnum integer NOT NULL,
    admintype integer NOT NULL
);
CREATE TABLE dbo.funcaccess (
    id integer NOT NULL,
    admingroupid numeric(26,0) NOT NULL
);

-- Organisations, machine groups, agents --------------------------------------------------------------------------

CREATE TABLE dbo.org (
    id numeric(26,0) PRIMARY KEY,
    ref varchar(100) NOT NULL,
    partitionid numeric(26,0) NOT NULL
);
CREATE TABLE dbo.machgroup (
    machgroupguid numeric(26,0) PRIMARY KEY,
    groupname varchar(100) NOT NULL,
    partitionid numeric(26,0) NOT NULL,
    orgfk numeric(26,0) NOT NULL
);
-- machine groups of an admin scope; groupid '*' = every group of the partition
CREATE TABLE dbo.groupidmap (
    groupid varchar(100) NOT NULL,
    partitionid numeric(26,0) NOT NULL,
    adminscopefk numeric(26,0) NOT NULL,
    machgroupguid numeric(26,0)
);
CREATE TABLE dbo.machnametab (
    agentguid numeric(26,0) PRIMARY KEY,
    machname varchar(100) NOT NULL,
    partitionid numeric(26,0) NOT NULL,
    machgroupguid numeric(26,0) NOT NULL
);
-- online: 0 offline, 1 online, 2 idle, 198 suspended (KaseyaConnect.getIcon)
CREATE TABLE dbo.users (
    agentguid numeric(26,0) PRIMARY KEY,
    workgroupdomainname varchar(100) NOT NULL DEFAULT '',
    currentlogin varchar(100) NOT NULL DEFAULT '',
    online integer NOT NULL DEFAULT 0
);
CREATE TABLE dbo.useripinfo (
    agentguid numeric(26,0) PRIMARY KEY,
    computername varchar(100) NOT NULL,
    macaddr varchar(50) NOT NULL DEFAULT '',
    ostype varchar(50) NOT NULL DEFAULT '',
    connectiongatewayip varchar(50) NOT NULL DEFAULT ''
);

-- machine ID = machName.groupName; ReverseGroupName = the group name's parts reversed (root.workstations)
CREATE VIEW dbo.vmachinecontext AS
SELECT m.agentguid, m.machname || '.' || g.groupname AS machineid, m.machname, i.computername, g.groupname,
       (SELECT string_agg(p, '.' ORDER BY o DESC) FROM unnest(string_to_array(g.groupname, '.')) WITH ORDINALITY AS t(p, o)) AS reversegroupname,
       m.machgroupguid, m.partitionid, u.online, u.currentlogin
FROM dbo.machnametab m
JOIN dbo.machgroup g ON g.machgroupguid = m.machgroupguid
LEFT JOIN dbo.users u ON u.agentguid = m.agentguid
LEFT JOIN dbo.useripinfo i ON i.agentguid = m.agentguid;

CREATE VIEW dbo.vagents_agentstatus AS
SELECT c.machineid AS displayname, c.computername, u.workgroupdomainname AS domainworkgroup, i.connectiongatewayip,
       c.agentguid::text AS agentguidstr
FROM dbo.vmachinecontext c
LEFT JOIN dbo.users u ON u.agentguid = c.agentguid
LEFT JOIN dbo.useripinfo i ON i.agentguid = c.agentguid;

-- Site, partner apps, e-mail, system preferences ------------------------------------------------------------------

CREATE TABLE dbo.siteparams (servername varchar(100) NOT NULL);
CREATE TABLE dbo.partnerapp (version varchar(50) NOT NULL, ref varchar(50) NOT NULL);
CREATE TABLE dbo.emailconfigure (senderemail varchar(255) NOT NULL, partitionid numeric(26,0) NOT NULL);
CREATE TABLE dbo.systempreference (partitionid numeric(26,0) NOT NULL, id integer NOT NULL, value varchar(255));

CREATE TABLE dbo.outboundemail (
    id serial PRIMARY KEY,
    partitionid numeric(26,0),
    fromaddr text, toaddr text, subject text, bodycontent text, bodytype varchar(5),
    queued timestamp NOT NULL DEFAULT getutcdate()
);
CREATE TABLE dbo.monitoralarm (
    id serial PRIMARY KEY,
    monitortype integer, legacyalarmtype integer, agentguid numeric(26,0), alertsubject text, message text,
    alertregistrationid integer, ticrequestid integer, monitorcollectionid integer, logtype integer, toemailaddr text,
    eventdatetime timestamp NOT NULL DEFAULT getutcdate()
);

-- Agent procedures -------------------------------------------------------------------------------------------------

CREATE TABLE dbo.scriptidtab (
    scriptid integer PRIMARY KEY,
    scriptname varchar(255) NOT NULL,
    treefullpath varchar(500) NOT NULL,
    partitionid numeric(26,0) NOT NULL
);
CREATE TABLE dbo.scriptapproval (scriptid integer PRIMARY KEY);
-- scheduled procedures: agentguid 123456789 = the server-side refresh service (execPeriod minutes)
CREATE TABLE dbo.scriptassignment (
    scriptassignmentid serial PRIMARY KEY,
    scriptname varchar(255),
    scriptid integer NOT NULL,
    agentguid numeric(26,0) NOT NULL,
    runcount integer,
    loglevel integer,
    execperiod integer,
    adminname varchar(100)
);
-- execCondition 3: when done, the server requests localWebPage
CREATE TABLE dbo.scriptdoneaction (
    scriptid integer NOT NULL,
    execcondition integer NOT NULL,
    localwebpage varchar(500)
);
CREATE TABLE agentprocedures.scriptpromptvar (
    scriptassignmentid integer NOT NULL,
    varname varchar(100) NOT NULL,
    varvalue text
);

-- Functions ---------------------------------------------------------------------------------------------------------

CREATE FUNCTION dbo.fn_getsystempreferencevaluebyid(partitionid numeric, prefid integer) RETURNS varchar
LANGUAGE sql STABLE
AS $$ SELECT p.value FROM dbo.systempreference p WHERE p.partitionid = $1 AND p.id = $2 $$;

CREATE FUNCTION dbo.fn_convertutctimefordisplay(d timestamp, adminid numeric) RETURNS timestamp
LANGUAGE sql STABLE
AS $$ SELECT $1 + coalesce((SELECT a.utcoffsetminutes FROM dbo.adminidtab a WHERE a.adminid = $2), 0) * interval '1 minute' $$;

-- agents the session may see: its partition and admin scope ('*' = all groups)
CREATE FUNCTION dbo.fn_scopedagents(appsessionid integer)
RETURNS TABLE (agentguid numeric, machineid text, groupname varchar, machgroupguid numeric, orgfk numeric)
LANGUAGE sql STABLE
AS $$
SELECT c.agentguid, c.machineid, c.groupname, c.machgroupguid, g.orgfk
FROM dbo.appsession s
JOIN dbo.vmachinecontext c ON c.partitionid = s.partitionid
JOIN dbo.machgroup g ON g.machgroupguid = c.machgroupguid
WHERE s.appsessionid = $1
  AND EXISTS (SELECT 1 FROM dbo.groupidmap m WHERE m.partitionid = s.partitionid AND m.adminscopefk = s.adminscopeid
                 AND (m.groupid = '*' OR m.machgroupguid = c.machgroupguid))
$$;

CREATE FUNCTION dbo.fn_scopedorganizations(appsessionid integer) RETURNS TABLE (id numeric, ref varchar)
LANGUAGE sql STABLE
AS $$
SELECT o.id, o.ref FROM dbo.org o WHERE o.id IN (SELECT a.orgfk FROM dbo.fn_scopedagents($1) a)
   OR o.id IN (SELECT g.orgfk FROM dbo.appsession s JOIN dbo.groupidmap m ON m.partitionid = s.partitionid AND m.adminscopefk = s.adminscopeid
               JOIN dbo.machgroup g ON g.partitionid = s.partitionid AND (m.groupid = '*' OR m.machgroupguid = g.machgroupguid)
               WHERE s.appsessionid = $1)
$$;

-- procedure tree of the module (3) for an administrator; 15101 = agent procedure
CREATE FUNCTION tree.getexpandedtreecontents(moduleid integer, adminid numeric, treeid integer, partitionid numeric)
RETURNS TABLE (treenodetypefk integer, canexecute integer, treefullpath varchar, ref varchar, treenodeobjectfk integer)
LANGUAGE sql STABLE
AS $$
SELECT 15101, 1, s.treefullpath, s.scriptname, s.scriptid FROM dbo.scriptidtab s
WHERE $1 = 3 AND s.partitionid = $4 AND EXISTS (SELECT 1 FROM dbo.adminidtab a WHERE a.adminid = $2)
$$;

-- Procedures (one row: output parameters and return_value) --------------------------------------------------------

-- fills dbo.filteredmachines_<session> with the agents of the session's scope that pass its machine ID filter
-- (substring, * = any) and machine group filter (the group, its subgroups, or an organisation)
-- and its active view (viewdef criteria)
CREATE FUNCTION dbo.sp_getfilteredmachinelist(sessionid integer, INOUT tablename varchar, OUT return_value integer)
LANGUAGE plpgsql
AS $$
DECLARE
    s dbo.appsession;
BEGIN
    SELECT * INTO s FROM dbo.appsession a WHERE a.appsessionid = sessionid;
    IF NOT FOUND THEN
        tablename := '';
        return_value := 1;
        RETURN;
    END IF;
    tablename := 'dbo.filteredmachines_' || sessionid;
    BEGIN
        EXECUTE 'CREATE TABLE IF NOT EXISTS ' || tablename || ' (agentguid numeric(26,0))';
    EXCEPTION WHEN unique_violation OR duplicate_table THEN NULL;
    END;
    EXECUTE 'DELETE FROM ' || tablename;
    EXECUTE 'INSERT INTO ' || tablename || ' SELECT a.agentguid FROM dbo.fn_scopedagents($1) a
        WHERE ($2 = '''' OR a.machineid ILIKE ''%'' || replace($2, ''*'', ''%'') || ''%'')
          AND ($3 = '''' OR a.groupname = $3 OR a.groupname LIKE ''%.'' || $3
               OR a.orgfk IN (SELECT o.id FROM dbo.org o WHERE o.ref = $3))
          AND ($4 = 0 OR EXISTS (SELECT 1 FROM dbo.viewdef v LEFT JOIN dbo.useripinfo i ON i.agentguid = a.agentguid
               WHERE v.viewid = $4 AND (v.ostypefil = '''' OR i.ostype = v.ostypefil) AND (v.groupidfil = '''' OR a.groupname = v.groupidfil)))'
        USING sessionid, s.machineidfil, s.groupidfil, s.activeviewid;
    return_value := 0;
END $$;

CREATE FUNCTION agentprocedures.sp_scriptrunnow(scriptid integer, agentguid numeric, adminname varchar,
    INOUT scriptassignmentid integer, OUT return_value integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO dbo.scriptassignment (scriptname, scriptid, agentguid, runcount, loglevel, execperiod, adminname)
    VALUES ((SELECT t.scriptname FROM dbo.scriptidtab t WHERE t.scriptid = sp_scriptrunnow.scriptid),
            sp_scriptrunnow.scriptid, sp_scriptrunnow.agentguid, 1, 0, 0, sp_scriptrunnow.adminname)
    RETURNING dbo.scriptassignment.scriptassignmentid INTO sp_scriptrunnow.scriptassignmentid;
    return_value := 0;
END $$;

CREATE FUNCTION agentprocedures.sp_scriptrunnowaddpromptvar(scriptassignmentid integer, varname varchar, varvalue text,
    OUT return_value integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO agentprocedures.scriptpromptvar VALUES ($1, $2, $3);
    return_value := 0;
END $$;

CREATE FUNCTION dbo.sp_addemail(partitionid numeric, "from" text, "to" text, subject text, bodycontent text,
    bodytype varchar, OUT return_value integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO dbo.outboundemail (partitionid, fromaddr, toaddr, subject, bodycontent, bodytype)
    VALUES ($1, $2, $3, $4, $5, $6);
    return_value := 0;
END $$;

CREATE FUNCTION dbo.spaddmonitoralarmentry(monitortype integer, legacyalarmtype integer, agentguidstr text,
    alertsubject text, message text, alertregistrationid integer, ticrequestid integer, monitorcollectionid integer,
    logtype integer, toemailaddr text, OUT return_value integer)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO dbo.monitoralarm (monitortype, legacyalarmtype, agentguid, alertsubject, message, alertregistrationid,
                                  ticrequestid, monitorcollectionid, logtype, toemailaddr)
    VALUES ($1, $2, $3::numeric, $4, $5, $6, $7, $8, $9, $10);
    return_value := 0;
END $$;

-- Seed --------------------------------------------------------------------------------------------------------------

INSERT INTO dbo.adminidtab VALUES (101, 'master', 0), (102, 'operator', 60);
INSERT INTO dbo.administrators VALUES ('master', '1'), ('operator', '1');
INSERT INTO dbo.admingroup VALUES (2, 'Master', 2, 1), (3, 'Operators', 0, 1);
INSERT INTO dbo.partneruser VALUES (101, 1), (102, 1);
-- admin scopes: 2 = master scope (all groups), 3 = workstations only
INSERT INTO dbo.appsession (appsessionid, adminid, admingroupid, partitionid, adminscopeid)
VALUES (11111, 101, 2, 1, 2), (22222, 102, 3, 1, 3);
INSERT INTO dbo.adminmachfil (adminid) VALUES (101), (102);
INSERT INTO dbo.viewdef VALUES (1, 'Windows machines', 1, 101, 'Windows', ''), (2, 'My servers', 0, 101, '', 'servers.root');
INSERT INTO dbo.viewacl VALUES (2, 3);

-- tab 138 (SOLVEREN): refresh, feedback, endpoints, policies, notifications, ERA servers, debug log, deployment
INSERT INTO dbo.funclist (id, tabnum, admintype)
SELECT f, 138, 1 FROM unnest(ARRAY[1380001, 1380002,
    1380102, 1380103, 1380104, 1380105, 1380106, 1380107, 1380112,
    1380202, 1380203, 1380204, 1380205, 1380206, 1380207, 1380212,
    1380209, 1380210, 1380211,
    1380302, 1380303, 1380304, 1380305,
    1380402, 1380403, 1380404]) AS f;
-- the master group (2) is denied nothing; the operators (3) may not change policies, ERA servers, the debug log or
-- deployment packages
INSERT INTO dbo.funcaccess (id, admingroupid)
SELECT f, 3 FROM unnest(ARRAY[1380202, 1380203, 1380204, 1380205, 1380206, 1380207, 1380212,
    1380302, 1380303, 1380304, 1380305, 1380402, 1380403, 1380404]) AS f;

INSERT INTO dbo.org VALUES (1, 'root', 1);
INSERT INTO dbo.machgroup VALUES (200000000000000001, 'servers.root', 1, 1), (200000000000000002, 'workstations.root', 1, 1);
INSERT INTO dbo.groupidmap VALUES ('*', 1, 2, NULL), ('workstations.root', 1, 3, 200000000000000002);
INSERT INTO dbo.machnametab VALUES
    (100000000000000001, 'ws-alpha', 1, 200000000000000002),
    (100000000000000002, 'ws-beta', 1, 200000000000000002),
    (100000000000000003, 'srv-gamma', 1, 200000000000000001);
INSERT INTO dbo.users VALUES
    (100000000000000001, 'EXAMPLE', 'alice', 1),
    (100000000000000002, 'WORKGROUP', '', 2),
    (100000000000000003, 'EXAMPLE', '', 0);
INSERT INTO dbo.useripinfo VALUES
    (100000000000000001, 'WS-ALPHA', '00-11-22-33-44-01', 'Windows', '10.0.0.11'),
    (100000000000000002, 'WS-BETA', '00-11-22-33-44-02', 'Linux', '10.0.0.12'),
    (100000000000000003, 'SRV-GAMMA', '00-11-22-33-44-03', 'Windows', '10.0.0.13');

INSERT INTO dbo.siteparams VALUES ('kaseya-vsa.example.local');
INSERT INTO dbo.partnerapp VALUES ('2.7.0.0', 'SOLVEREN');
INSERT INTO dbo.emailconfigure VALUES ('vsa@example.local', 1);
INSERT INTO dbo.systempreference VALUES (1, 9, 'N');

INSERT INTO dbo.scriptidtab VALUES
    (1380000001, 'SOLVEREN Refresh Data', 'System\SOLVEREN', 1),
    (1380000002, 'SOLVEREN Install', 'System\SOLVEREN', 1),
    (1380000003, 'SOLVEREN Uninstall', 'System\SOLVEREN', 1),
    (2001, 'Reboot', 'Shared\Maintenance', 1),
    (2002, 'Clear Temp Files', 'Shared\Maintenance', 1);
INSERT INTO dbo.scriptapproval VALUES (1380000001), (1380000002), (1380000003);
INSERT INTO dbo.scriptassignment (scriptname, scriptid, agentguid, runcount, loglevel, execperiod)
VALUES ('SOLVEREN Refresh Data', 1380000001, 123456789, -1, 0, 60);
INSERT INTO dbo.scriptdoneaction VALUES (1380000001, 3, '/SOLVEREN/services/SVC_RefreshData.ashx');
