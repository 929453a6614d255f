-- The SOLVEREN Remote Administrator plug-in's own schema "solveren" in Kaseya's database (ksubscribers), in
-- PostgreSQL's dialect: tables, views, table functions, procedures and the rows the plug-in needs to start.
-- Loaded after stubs/Kaseya/kaseya.sql (reads dbo.vmachinecontext, dbo.fn_convertutctimefordisplay and writes Kaseya's
-- script tables). Every object is created unquoted (lower case); a few names that are key words in PostgreSQL
-- ("position", "user", "values") are quoted in lower case, which is the same name.
-- Procedures are functions called as SELECT * FROM solveren.sp...(param => value, ...) returning one row: a column
-- per output/input-output parameter (same name) and return_value (0 = success). A table-valued parameter @dt arrives
-- as a json array of row objects keyed by the DataTable's column names (any case; cells mostly strings).
-- Dates are kept in UTC (the plug-in compares them with GETUTCDATE()).

CREATE SCHEMA solveren;

-- T-SQL bit: reads back as "True"/"False" (the plug-in tests ToString() == "True"), takes 0/1 in assignments and
-- compares with 0/1 (pending_policy = 1, [pending_delete] > 0, Type = 1)
CREATE TYPE solveren.bit AS ENUM ('False', 'True');

CREATE FUNCTION solveren.bit_of(v integer) RETURNS solveren.bit LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE WHEN $1 IS NULL THEN NULL WHEN $1 = 0 THEN 'False' ELSE 'True' END::solveren.bit $$;
CREATE CAST (integer AS solveren.bit) WITH FUNCTION solveren.bit_of(integer) AS ASSIGNMENT;

CREATE FUNCTION solveren.bit_cmp(b solveren.bit, v integer) RETURNS integer LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE WHEN $1 = 'True'::solveren.bit THEN 1 ELSE 0 END - $2 $$;
CREATE FUNCTION solveren.bit_eq(b solveren.bit, v integer) RETURNS boolean LANGUAGE sql IMMUTABLE
AS $$ SELECT solveren.bit_cmp($1, $2) = 0 $$;
CREATE FUNCTION solveren.bit_ne(b solveren.bit, v integer) RETURNS boolean LANGUAGE sql IMMUTABLE
AS $$ SELECT solveren.bit_cmp($1, $2) <> 0 $$;
CREATE FUNCTION solveren.bit_gt(b solveren.bit, v integer) RETURNS boolean LANGUAGE sql IMMUTABLE
AS $$ SELECT solveren.bit_cmp($1, $2) > 0 $$;
-- in public, which is on the search path, so the plug-in's unqualified comparisons find them
CREATE OPERATOR public.= (LEFTARG = solveren.bit, RIGHTARG = integer, FUNCTION = solveren.bit_eq);
CREATE OPERATOR public.<> (LEFTARG = solveren.bit, RIGHTARG = integer, FUNCTION = solveren.bit_ne);
CREATE OPERATOR public.> (LEFTARG = solveren.bit, RIGHTARG = integer, FUNCTION = solveren.bit_gt);

-- Helpers for table-valued parameters ----------------------------------------------------------------------------

-- the rows of @dt with their keys in lower case
CREATE FUNCTION solveren.tvp(dt json) RETURNS TABLE (r jsonb) LANGUAGE sql IMMUTABLE
AS $$ SELECT (SELECT coalesce(jsonb_object_agg(lower(k), v::jsonb), '{}'::jsonb) FROM json_each(e) AS f(k, v))
      FROM json_array_elements(coalesce($1, '[]'::json)) AS e $$;

-- a cell as timestamp / number / bit; NULL when empty or not readable
CREATE FUNCTION solveren.to_ts(v text) RETURNS timestamp LANGUAGE plpgsql IMMUTABLE
AS $$ BEGIN RETURN nullif(btrim(v), '')::timestamp; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE FUNCTION solveren.to_num(v text) RETURNS bigint LANGUAGE plpgsql IMMUTABLE
AS $$ BEGIN RETURN nullif(btrim(v), '')::numeric::bigint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE FUNCTION solveren.to_bit(v text) RETURNS solveren.bit LANGUAGE sql IMMUTABLE
AS $$ SELECT CASE WHEN lower(btrim($1)) IN ('true', '1') THEN 'True' ELSE 'False' END::solveren.bit $$;

-- Tables ---------------------------------------------------------------------------------------------------------

-- ERA servers; Version 5, 6 or 7; RefreshInterval in minutes; Password encrypted (Crypto)
CREATE TABLE solveren.eraserver (
    id serial PRIMARY KEY,
    name text NOT NULL,
    address text NOT NULL,
    port integer NOT NULL,
    username text,
    password text,
    version integer NOT NULL,
    refreshinterval integer NOT NULL DEFAULT 60,
    lastrefresh timestamp,
    refreshinprogress integer,
    partitionid varchar(26) NOT NULL
);

-- one row per Kaseya agent: its matched ERA client (ClientID '-1' = matched by hand to none) and pending work
CREATE TABLE solveren.clientmetadata (
    agentguid numeric(26,0) PRIMARY KEY,
    clientid text,
    eraserverid bigint,
    client_name text,
    pending_delete solveren.bit NOT NULL DEFAULT 'False',
    pending_activation solveren.bit NOT NULL DEFAULT 'False',
    pending_policy solveren.bit NOT NULL DEFAULT 'False',
    deployment_id bigint,
    deployment_status text,
    deployment_date timestamp,
    deployment_admin text
);

-- ERA clients of a server (id = the ERA client id)
CREATE TABLE solveren.clientdata (
    eraserverid bigint NOT NULL,
    id text NOT NULL,
    client_name text,
    computer_name text,
    mac_address text,
    primary_server text,
    domain text,
    ip text,
    product_name text,
    product_version text,
    requested_policy_name text,
    requested_policy_id text,
    actual_policy_name text,
    last_connected timestamp,
    protection_status_text text,
    virus_signature_db text,
    last_files_scanned bigint,
    last_files_infected bigint,
    last_files_cleaned bigint,
    last_scan_date timestamp,
    os_name text,
    PRIMARY KEY (eraserverid, id)
);

-- threats, scans and task runs; ID grows with every new row (notifications remember the last one seen);
-- client_id = the ERA client (clientdata.id) the row belongs to
CREATE TABLE solveren.threatdata (
    id bigserial PRIMARY KEY,
    eraserverid bigint NOT NULL,
    threat_id text NOT NULL,
    client_id text,
    client_name text,
    computer_name text,
    mac_address text,
    primary_server text,
    date_received timestamp,
    date_occurred timestamp,
    level text,
    scanner text,
    object text,
    name text,
    threat text,
    action text,
    "user" text,
    information text,
    CONSTRAINT threatdata_key UNIQUE (eraserverid, threat_id)
);

CREATE TABLE solveren.scandata (
    id bigserial PRIMARY KEY,
    eraserverid bigint NOT NULL,
    scan_id text NOT NULL,
    client_id text,
    client_name text,
    computer_name text,
    mac_address text,
    primary_server text,
    date_received timestamp,
    date_occurred timestamp,
    scanned_targets text,
    scanned bigint,
    infected bigint,
    cleaned bigint,
    status text,
    "user" text,
    type text,
    scanner text,
    details text,
    CONSTRAINT scandata_key UNIQUE (eraserverid, scan_id)
);

-- client_state: 10 waiting, 20 started, 30 finished, 40 failed
CREATE TABLE solveren.taskdetailsdata (
    id bigserial PRIMARY KEY,
    eraserverid bigint NOT NULL,
    task_id text NOT NULL,
    client_id text NOT NULL DEFAULT '',
    client_name text,
    state text,
    type text,
    name text,
    description text,
    date_to_deploy text,
    date_received timestamp,
    details text,
    comment text,
    created_by text,
    primary_server text,
    creation_date timestamp,
    client_computer_name text,
    client_mac_address text,
    client_state_date timestamp,
    client_state text,
    client_state_text text,
    CONSTRAINT taskdetailsdata_key UNIQUE (eraserverid, task_id, client_id)
);

-- ERA policies (policy_id = the ERA id, a GUID from v6/7); enabled and priority are the plug-in's own;
-- parent_policy 'N/A' = a root policy (v5)
CREATE TABLE solveren.policydata (
    id serial PRIMARY KEY,
    eraserverid bigint NOT NULL,
    policy_id text NOT NULL,
    name text,
    primary_server text,
    flags text,
    description text,
    parent_policy text,
    product text,
    data text,
    enabled integer NOT NULL DEFAULT 1,
    priority integer
);

-- policy assignments (policy_id = policydata.id) to agents and to machine groups (GroupName = machGroupGuid)
CREATE TABLE solveren.policymachine (
    policy_id bigint NOT NULL,
    agentguid numeric(26,0) NOT NULL,
    machineid text
);
CREATE TABLE solveren.policymachinegroup (
    policy_id bigint NOT NULL,
    groupname numeric(26,0) NOT NULL
);

CREATE TABLE solveren.licensedata (
    eraserverid bigint NOT NULL,
    license_id text,
    product_name text,
    licensed_to text,
    license_partnerid text,
    license_expires text,
    license_clients text
);

CREATE TABLE solveren.certificatedata (
    certificateid serial PRIMARY KEY,
    eraserverid bigint NOT NULL,
    description text,
    uuid text,
    valid_from text,
    valid_till text,
    product text,
    issuer text,
    issuer_uuid text
);

-- Product 0/1 latest product downloaded at deployment, 2 uploaded installers; AdminID = owner (NULL = everybody)
CREATE TABLE solveren.deploymentpackages (
    id serial PRIMARY KEY,
    name text NOT NULL,
    eraserverid bigint NOT NULL,
    product integer,
    license text,
    peercert text,
    cacert text,
    certpassphrase text,
    eavuser text,
    eavpass text,
    language varchar(5),
    eraserveraddress text,
    eraagentport integer,
    adminid numeric(26,0)
);

-- Type True = an admin group, False = an administrator; Permission 1 edit and execute, 0 execute
CREATE TABLE solveren.deploymentpermissions (
    deploymentid bigint NOT NULL,
    type solveren.bit NOT NULL,
    roleuserid numeric(26,0) NOT NULL,
    permission integer NOT NULL DEFAULT 0
);

-- column sets of the lists; TypeID 1 endpoints, 2 threats, 3 scans, 4 tasks; AdminID 0 = global
CREATE TABLE solveren.columnset (
    id serial PRIMARY KEY,
    setname text NOT NULL,
    adminid numeric(26,0) NOT NULL,
    typeid integer NOT NULL,
    lastselected solveren.bit NOT NULL DEFAULT 'False'
);
CREATE TABLE solveren.columnsetitems (
    id serial PRIMARY KEY,
    itemname text NOT NULL,
    typeid integer NOT NULL
);
CREATE TABLE solveren.columnsetmap (
    setid integer NOT NULL,
    itemid integer NOT NULL,
    index integer NOT NULL DEFAULT 0
);

CREATE TABLE solveren.dashboard (
    id bigserial PRIMARY KEY,
    name text NOT NULL,
    adminid numeric(26,0) NOT NULL
);
-- Type pie/line/bar/table; Position 1-4; Data "xItemID|yItemID|limit|orderBy|direction|includeNull"
CREATE TABLE solveren.dashboardpart (
    id bigserial PRIMARY KEY,
    dashboardid bigint NOT NULL,
    name text NOT NULL,
    type text NOT NULL,
    "position" integer NOT NULL,
    data text
);
-- chart axes: ViewValue = the table function read as FROM <ViewValue>(<AdminId>), ItemValue = its column
CREATE TABLE solveren.dashboardpartitems (
    id serial PRIMARY KEY,
    viewname text NOT NULL,
    viewvalue text NOT NULL,
    itemname text NOT NULL,
    itemvalue text NOT NULL
);

-- notifications of an admin scope; LastThreatId/LastScanId = the last threatdata/scandata ID already handled
CREATE TABLE solveren.notification (
    id bigserial PRIMARY KEY,
    name text NOT NULL,
    scopeid numeric(26,0) NOT NULL,
    lasttriggered timestamp,
    lastthreatid bigint,
    lastscanid bigint
);
-- Type EMAIL (Parameters = address), ALARM, RUNSCRIPT (Parameters = script id), UPDATE, SCAN
CREATE TABLE solveren.notificationactionset (
    id bigserial PRIMARY KEY,
    notificationid bigint NOT NULL,
    type varchar(50) NOT NULL,
    parameters text,
    subject text,
    body text
);
-- Cooldown in seconds
CREATE TABLE solveren.notificationtriggerset (
    id bigserial PRIMARY KEY,
    notificationid bigint NOT NULL,
    name text,
    cooldown integer NOT NULL DEFAULT 0
);
CREATE TABLE solveren.notificationtriggercondition (
    id bigserial PRIMARY KEY,
    notificationtriggersetid bigint NOT NULL,
    symbolid bigint NOT NULL,
    operator varchar(25),
    value text
);
-- what a trigger can test: TableName (queried as such), ColumnName (used in SQL), DataType text / number / date
-- (older than Value days) / virusdb (signature date older than Value days) / agentonline; Operators and Values
-- are "|"-separated choices (no Values = free text)
CREATE TABLE solveren.notificationsymbols (
    id serial PRIMARY KEY,
    tableid integer NOT NULL,
    tablename text NOT NULL,
    tablefriendlyname text NOT NULL,
    columnname text NOT NULL,
    columnfriendlyname text NOT NULL,
    datatype text NOT NULL,
    operators text NOT NULL,
    "values" text
);
CREATE TABLE solveren.notificationmachine (
    notificationid bigint NOT NULL,
    agentguid numeric(26,0) NOT NULL,
    machineid text
);
CREATE TABLE solveren.notificationlog (
    id bigserial PRIMARY KEY,
    notificationactionsetid bigint NOT NULL,
    agentguid numeric(26,0) NOT NULL,
    type varchar(50),
    date timestamp NOT NULL DEFAULT timezone('utc', now())
);

CREATE TABLE solveren.pluginlog (
    id bigserial PRIMARY KEY,
    date timestamp NOT NULL DEFAULT timezone('utc', now()),
    message text
);
-- Admin = adminId
CREATE TABLE solveren.auditlog (
    id bigserial PRIMARY KEY,
    admin numeric(26,0),
    action text,
    date timestamp NOT NULL DEFAULT timezone('utc', now())
);

CREATE TABLE solveren.pluginoptions (
    option text NOT NULL,
    value text
);
CREATE TABLE solveren.pluginoptionsdisplay (
    option text NOT NULL,
    adminid numeric(26,0) NOT NULL,
    value text
);

-- Views and table functions --------------------------------------------------------------------------------------

-- every Kaseya agent with its matched ERA client (id NULL when unmatched), agent status and last scan
CREATE VIEW solveren.vclients AS
SELECT k.agentguid, m.eraserverid, c.id, k.machineid, k.computername, k.groupname, k.reversegroupname,
       k.online, k.currentlogin, c.client_name, coalesce(nullif(c.primary_server, ''), s.name) AS primary_server,
       c.product_name, c.product_version, c.protection_status_text, c.virus_signature_db, c.last_files_scanned,
       c.last_files_infected, c.last_files_cleaned, c.last_scan_date, c.last_connected, c.computer_name, c.domain,
       c.ip, c.mac_address, c.os_name, c.actual_policy_name, c.requested_policy_name
FROM dbo.vmachinecontext k
LEFT JOIN solveren.clientmetadata m ON m.agentguid = k.agentguid
LEFT JOIN solveren.clientdata c ON c.eraserverid = m.eraserverid AND c.id = m.clientid
LEFT JOIN solveren.eraserver s ON s.id = c.eraserverid;

-- threats and scans of matched clients, with their agent (ClientID = the ERA client)
CREATE VIEW solveren.vthreats AS
SELECT t.id, t.eraserverid, m.clientid, m.agentguid, k.machineid, t.threat_id,
       coalesce(c.client_name, t.client_name) AS client_name, coalesce(nullif(t.computer_name, ''), c.computer_name) AS computer_name,
       coalesce(nullif(t.mac_address, ''), c.mac_address) AS mac_address, coalesce(nullif(t.primary_server, ''), s.name) AS primary_server,
       t.date_received, t.date_occurred, t.level, t.scanner, t.object, t.name, t.threat, t.action, t."user", t.information
FROM solveren.threatdata t
JOIN solveren.clientmetadata m ON m.eraserverid = t.eraserverid AND m.clientid = t.client_id
LEFT JOIN dbo.vmachinecontext k ON k.agentguid = m.agentguid
LEFT JOIN solveren.clientdata c ON c.eraserverid = t.eraserverid AND c.id = t.client_id
LEFT JOIN solveren.eraserver s ON s.id = t.eraserverid;

CREATE VIEW solveren.vscans AS
SELECT t.id, t.eraserverid, m.clientid, m.agentguid, k.machineid, t.scan_id,
       coalesce(c.client_name, t.client_name) AS client_name, coalesce(nullif(t.computer_name, ''), c.computer_name) AS computer_name,
       coalesce(nullif(t.mac_address, ''), c.mac_address) AS mac_address, coalesce(nullif(t.primary_server, ''), s.name) AS primary_server,
       t.date_received, t.date_occurred, t.scanned_targets, t.scanned, t.infected, t.cleaned, t.status, t."user", t.type,
       t.scanner, t.details
FROM solveren.scandata t
JOIN solveren.clientmetadata m ON m.eraserverid = t.eraserverid AND m.clientid = t.client_id
LEFT JOIN dbo.vmachinecontext k ON k.agentguid = m.agentguid
LEFT JOIN solveren.clientdata c ON c.eraserverid = t.eraserverid AND c.id = t.client_id
LEFT JOIN solveren.eraserver s ON s.id = t.eraserverid;

-- licences per product with the number of the server's clients running it
CREATE VIEW solveren.vlicense AS
SELECT DISTINCT l.product_name, l.eraserverid,
       (SELECT count(*) FROM solveren.clientdata c WHERE c.eraserverid = l.eraserverid AND c.product_name = l.product_name) AS usagecount
FROM solveren.licensedata l;

CREATE VIEW solveren.vdeploymentpackages AS
SELECT p.id, p.name, p.eraserverid, p.product, p.adminid, s.name AS primary_server
FROM solveren.deploymentpackages p JOIN solveren.eraserver s ON s.id = p.eraserverid;

-- the lists of the pages, with the administrator's local times (_local)
CREATE FUNCTION solveren.fn_vclients(adminid numeric)
RETURNS TABLE (agentguid numeric, eraserverid bigint, id text, machineid text, computername varchar, groupname varchar,
    reversegroupname text, online integer, currentlogin varchar, client_name text, primary_server text, product_name text,
    product_version text, protection_status_text text, virus_signature_db text, last_files_scanned bigint,
    last_files_infected bigint, last_files_cleaned bigint, last_scan_date timestamp, last_connected timestamp,
    computer_name text, domain text, ip text, mac_address text, os_name text, actual_policy_name text,
    requested_policy_name text, last_connected_local timestamp, last_scan_date_local timestamp)
LANGUAGE sql STABLE
AS $$ SELECT v.*, dbo.fn_convertutctimefordisplay(v.last_connected, $1), dbo.fn_convertutctimefordisplay(v.last_scan_date, $1)
      FROM solveren.vclients v $$;

CREATE FUNCTION solveren.fn_vthreats(adminid numeric)
RETURNS TABLE (id bigint, eraserverid bigint, clientid text, agentguid numeric, machineid text, threat_id text,
    client_name text, computer_name text, mac_address text, primary_server text, date_received timestamp,
    date_occurred timestamp, level text, scanner text, object text, name text, threat text, action text, "user" text,
    information text, date_occurred_local timestamp, date_received_local timestamp, online integer, currentlogin varchar)
LANGUAGE sql STABLE
AS $$ SELECT v.*, dbo.fn_convertutctimefordisplay(v.date_occurred, $1), dbo.fn_convertutctimefordisplay(v.date_received, $1),
             k.online, k.currentlogin
      FROM solveren.vthreats v LEFT JOIN dbo.vmachinecontext k ON k.agentguid = v.agentguid $$;

CREATE FUNCTION solveren.fn_vscans(adminid numeric)
RETURNS TABLE (id bigint, eraserverid bigint, clientid text, agentguid numeric, machineid text, scan_id text,
    client_name text, computer_name text, mac_address text, primary_server text, date_received timestamp,
    date_occurred timestamp, scanned_targets text, scanned bigint, infected bigint, cleaned bigint, status text,
    "user" text, type text, scanner text, details text, date_occurred_local timestamp, date_received_local timestamp,
    online integer, currentlogin varchar)
LANGUAGE sql STABLE
AS $$ SELECT v.*, dbo.fn_convertutctimefordisplay(v.date_occurred, $1), dbo.fn_convertutctimefordisplay(v.date_received, $1),
             k.online, k.currentlogin
      FROM solveren.vscans v LEFT JOIN dbo.vmachinecontext k ON k.agentguid = v.agentguid $$;

CREATE FUNCTION solveren.fn_vtaskdetails(adminid numeric)
RETURNS TABLE (id bigint, eraserverid bigint, clientid text, agentguid numeric, machineid text, task_id text, state text,
    type text, name text, description text, details text, comment text, created_by text, primary_server text,
    creation_date timestamp, client_name text, client_computer_name text, client_state text, client_state_text text,
    client_state_date timestamp, client_state_date_local timestamp, online integer, currentlogin varchar)
LANGUAGE sql STABLE
AS $$ SELECT t.id, t.eraserverid, m.clientid, m.agentguid, k.machineid, t.task_id, t.state, t.type, t.name, t.description,
             t.details, t.comment, t.created_by, coalesce(nullif(t.primary_server, ''), s.name), t.creation_date,
             coalesce(c.client_name, t.client_name), coalesce(nullif(t.client_computer_name, ''), c.computer_name),
             t.client_state, t.client_state_text, t.client_state_date,
             dbo.fn_convertutctimefordisplay(t.client_state_date, $1), k.online, k.currentlogin
      FROM solveren.taskdetailsdata t
      JOIN solveren.clientmetadata m ON m.eraserverid = t.eraserverid AND m.clientid = t.client_id
      LEFT JOIN dbo.vmachinecontext k ON k.agentguid = m.agentguid
      LEFT JOIN solveren.clientdata c ON c.eraserverid = t.eraserverid AND c.id = t.client_id
      LEFT JOIN solveren.eraserver s ON s.id = t.eraserverid $$;

-- Procedures: refresh of a server's data (Plugin.refresh*Data) -----------------------------------------------------

-- the ERA client a threat/scan/task row names: its client_id (v5), else client_name holding the client's id (v6/7)
-- or name
CREATE FUNCTION solveren.client_of(eraserverid bigint, r jsonb) RETURNS text LANGUAGE sql STABLE
AS $$ SELECT coalesce(nullif($2->>'client_id', ''),
                      (SELECT c.id FROM solveren.clientdata c WHERE c.eraserverid = $1 AND c.id = $2->>'client_name'),
                      (SELECT min(c.id) FROM solveren.clientdata c WHERE c.eraserverid = $1 AND c.client_name = $2->>'client_name')) $$;

-- the server's clients become the rows of @dt
CREATE FUNCTION solveren.spclientdataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.clientdata c WHERE c.eraserverid = $1;
INSERT INTO solveren.clientdata (eraserverid, id, client_name, computer_name, mac_address, primary_server, domain, ip,
    product_name, product_version, requested_policy_name, requested_policy_id, actual_policy_name, last_connected,
    protection_status_text, virus_signature_db, last_files_scanned, last_files_infected, last_files_cleaned,
    last_scan_date, os_name)
SELECT DISTINCT ON (r->>'id') $1, r->>'id', r->>'client_name', r->>'computer_name', r->>'mac_address', r->>'primary_server',
    r->>'domain', r->>'ip', r->>'product_name', r->>'product_version', r->>'requested_policy_name',
    r->>'requested_policy_id', r->>'actual_policy_name', solveren.to_ts(r->>'last_connected'),
    r->>'protection_status_text', r->>'virus_signature_db', solveren.to_num(r->>'last_files_scanned'),
    solveren.to_num(r->>'last_files_infected'), solveren.to_num(r->>'last_files_cleaned'),
    solveren.to_ts(r->>'last_scan_date'), r->>'os_name'
FROM solveren.tvp($2) WHERE coalesce(r->>'id', '') <> '';
SELECT 0;
$$;

-- threats, scans and task runs arrive for the last day only: a row of @dt replaces the stored row of the same id,
-- older history stays until spCleanupData
CREATE FUNCTION solveren.spthreatdataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.threatdata (eraserverid, threat_id, client_id, client_name, computer_name, mac_address, primary_server,
    date_received, date_occurred, level, scanner, object, name, threat, action, "user", information)
SELECT DISTINCT ON (coalesce(r->>'threat_id', r->>'id')) $1, coalesce(r->>'threat_id', r->>'id'), solveren.client_of($1, r),
    r->>'client_name', r->>'computer_name', r->>'mac_address', r->>'primary_server', solveren.to_ts(r->>'date_received'),
    solveren.to_ts(r->>'date_occurred'), r->>'level', r->>'scanner', r->>'object', r->>'name', r->>'threat', r->>'action',
    r->>'user', r->>'information'
FROM solveren.tvp($2) WHERE coalesce(r->>'threat_id', r->>'id', '') <> ''
ON CONFLICT ON CONSTRAINT threatdata_key DO UPDATE SET client_id = excluded.client_id, client_name = excluded.client_name,
    computer_name = excluded.computer_name, mac_address = excluded.mac_address, primary_server = excluded.primary_server,
    date_received = excluded.date_received, date_occurred = excluded.date_occurred, level = excluded.level,
    scanner = excluded.scanner, object = excluded.object, name = excluded.name, threat = excluded.threat,
    action = excluded.action, "user" = excluded."user", information = excluded.information;
SELECT 0;
$$;

CREATE FUNCTION solveren.spscandataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.scandata (eraserverid, scan_id, client_id, client_name, computer_name, mac_address, primary_server,
    date_received, date_occurred, scanned_targets, scanned, infected, cleaned, status, "user", type, scanner, details)
SELECT DISTINCT ON (coalesce(r->>'scan_id', r->>'id')) $1, coalesce(r->>'scan_id', r->>'id'), solveren.client_of($1, r),
    r->>'client_name', r->>'computer_name', r->>'mac_address', r->>'primary_server', solveren.to_ts(r->>'date_received'),
    solveren.to_ts(r->>'date_occurred'), r->>'scanned_targets', solveren.to_num(r->>'scanned'),
    solveren.to_num(r->>'infected'), solveren.to_num(r->>'cleaned'), r->>'status', r->>'user', r->>'type', r->>'scanner',
    r->>'details'
FROM solveren.tvp($2) WHERE coalesce(r->>'scan_id', r->>'id', '') <> ''
ON CONFLICT ON CONSTRAINT scandata_key DO UPDATE SET client_id = excluded.client_id, client_name = excluded.client_name,
    computer_name = excluded.computer_name, mac_address = excluded.mac_address, primary_server = excluded.primary_server,
    date_received = excluded.date_received, date_occurred = excluded.date_occurred,
    scanned_targets = excluded.scanned_targets, scanned = excluded.scanned, infected = excluded.infected,
    cleaned = excluded.cleaned, status = excluded.status, "user" = excluded."user", type = excluded.type,
    scanner = excluded.scanner, details = excluded.details;
SELECT 0;
$$;

CREATE FUNCTION solveren.sptaskdetailsdataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.taskdetailsdata (eraserverid, task_id, client_id, client_name, state, type, name, description,
    date_to_deploy, date_received, details, comment, created_by, primary_server, creation_date, client_computer_name,
    client_mac_address, client_state_date, client_state, client_state_text)
SELECT DISTINCT ON (x.task_id, x.client_id) $1, x.task_id, x.client_id, r->>'client_name', r->>'state', r->>'type',
    r->>'name', r->>'description', r->>'date_to_deploy', solveren.to_ts(r->>'date_received'), r->>'details',
    r->>'comment', r->>'created_by', r->>'primary_server', solveren.to_ts(r->>'creation_date'),
    coalesce(r->>'client_computer_name', r->>'computer_name'), coalesce(r->>'client_mac_address', r->>'mac_address'),
    solveren.to_ts(r->>'client_state_date'), r->>'client_state', r->>'client_state_text'
FROM solveren.tvp($2), LATERAL (SELECT coalesce(r->>'task_id', r->>'id') AS task_id,
                                       coalesce(solveren.client_of($1, r), '') AS client_id) x
WHERE coalesce(x.task_id, '') <> ''
ON CONFLICT ON CONSTRAINT taskdetailsdata_key DO UPDATE SET client_name = excluded.client_name, state = excluded.state,
    type = excluded.type, name = excluded.name, description = excluded.description,
    date_to_deploy = excluded.date_to_deploy, date_received = excluded.date_received, details = excluded.details,
    comment = excluded.comment, created_by = excluded.created_by, primary_server = excluded.primary_server,
    creation_date = excluded.creation_date, client_computer_name = excluded.client_computer_name,
    client_mac_address = excluded.client_mac_address, client_state_date = excluded.client_state_date,
    client_state = excluded.client_state, client_state_text = excluded.client_state_text;
SELECT 0;
$$;

-- the server's policies become the rows of @dt (id, name, primary_server, flags, description, parent_policy, product,
-- data); a policy keeps its row (ID), enabled and priority; policies gone from the server lose their assignments
CREATE FUNCTION solveren.sppolicydataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.policymachine a WHERE a.policy_id IN (SELECT p.id FROM solveren.policydata p
    WHERE p.eraserverid = $1 AND p.policy_id NOT IN (SELECT coalesce(r->>'id', '') FROM solveren.tvp($2)));
DELETE FROM solveren.policymachinegroup a WHERE a.policy_id IN (SELECT p.id FROM solveren.policydata p
    WHERE p.eraserverid = $1 AND p.policy_id NOT IN (SELECT coalesce(r->>'id', '') FROM solveren.tvp($2)));
DELETE FROM solveren.policydata p
WHERE p.eraserverid = $1 AND p.policy_id NOT IN (SELECT coalesce(r->>'id', '') FROM solveren.tvp($2));
UPDATE solveren.policydata p SET name = r->>'name', primary_server = r->>'primary_server', flags = r->>'flags',
    description = r->>'description', parent_policy = r->>'parent_policy', product = r->>'product', data = r->>'data'
FROM solveren.tvp($2) WHERE p.eraserverid = $1 AND p.policy_id = r->>'id';
INSERT INTO solveren.policydata (eraserverid, policy_id, name, primary_server, flags, description, parent_policy, product, data)
SELECT DISTINCT ON (r->>'id') $1, r->>'id', r->>'name', r->>'primary_server', r->>'flags', r->>'description',
    r->>'parent_policy', r->>'product', r->>'data'
FROM solveren.tvp($2)
WHERE coalesce(r->>'id', '') <> ''
  AND NOT EXISTS (SELECT 1 FROM solveren.policydata p WHERE p.eraserverid = $1 AND p.policy_id = r->>'id');
SELECT 0;
$$;

CREATE FUNCTION solveren.splicensedataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.licensedata l WHERE l.eraserverid = $1;
INSERT INTO solveren.licensedata (eraserverid, license_id, product_name, licensed_to, license_partnerid, license_expires, license_clients)
SELECT $1, r->>'license_id', r->>'product_name', r->>'licensed_to', r->>'license_partnerid', r->>'license_expires', r->>'license_clients'
FROM solveren.tvp($2);
SELECT 0;
$$;

-- certificates keep their CertificateID (deployment packages refer to it) while the server still has them
CREATE FUNCTION solveren.spcertificatedataupdate(eraserverid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.certificatedata c WHERE c.eraserverid = $1
    AND c.uuid NOT IN (SELECT coalesce(r->>'uuid', '') FROM solveren.tvp($2));
UPDATE solveren.certificatedata c SET description = r->>'description', valid_from = r->>'valid_from',
    valid_till = r->>'valid_till', product = r->>'product', issuer = r->>'issuer', issuer_uuid = r->>'issuer_uuid'
FROM solveren.tvp($2) WHERE c.eraserverid = $1 AND c.uuid = r->>'uuid';
INSERT INTO solveren.certificatedata (eraserverid, description, uuid, valid_from, valid_till, product, issuer, issuer_uuid)
SELECT DISTINCT ON (r->>'uuid') $1, r->>'description', r->>'uuid', r->>'valid_from', r->>'valid_till', r->>'product',
    r->>'issuer', r->>'issuer_uuid'
FROM solveren.tvp($2)
WHERE NOT EXISTS (SELECT 1 FROM solveren.certificatedata c WHERE c.eraserverid = $1 AND c.uuid = r->>'uuid');
SELECT 0;
$$;

-- drops threats, scans, task runs and notification log entries older than @Days
CREATE FUNCTION solveren.spcleanupdata(days integer, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.threatdata t WHERE t.date_occurred < timezone('utc', now()) - $1 * interval '1 day';
DELETE FROM solveren.scandata t WHERE t.date_occurred < timezone('utc', now()) - $1 * interval '1 day';
DELETE FROM solveren.taskdetailsdata t WHERE t.client_state_date < timezone('utc', now()) - $1 * interval '1 day';
DELETE FROM solveren.notificationlog l WHERE l.date < timezone('utc', now()) - $1 * interval '1 day';
SELECT 0;
$$;

-- policies of the server assigned to the agent directly ("(Machine)") or through its machine group, lowest
-- priority first (ERA v5 applies the last one); policy_id = the ERA id, policyID = policydata.id
CREATE FUNCTION solveren.spgetpolicyassignmentforagent(agentguid numeric, serverid bigint)
RETURNS TABLE (policy_id text, policyassignment text, policyid integer) LANGUAGE sql STABLE
AS $$
SELECT x.policy_id, x.policyassignment, x.id FROM (
    SELECT p.policy_id, p.name || ' (Machine)' AS policyassignment, p.id, p.priority, p.name
    FROM solveren.policydata p JOIN solveren.policymachine a ON a.policy_id = p.id
    WHERE a.agentguid = $1 AND p.eraserverid = $2
    UNION
    SELECT p.policy_id, p.name || ' (Group: ' || g.groupname || ')', p.id, p.priority, p.name
    FROM solveren.policydata p
    JOIN solveren.policymachinegroup a ON a.policy_id = p.id
    JOIN dbo.machnametab n ON n.machgroupguid = a.groupname
    JOIN dbo.machgroup g ON g.machgroupguid = a.groupname
    WHERE n.agentguid = $1 AND p.eraserverid = $2
      AND NOT EXISTS (SELECT 1 FROM solveren.policymachine d WHERE d.policy_id = p.id AND d.agentguid = $1)) x
ORDER BY x.priority NULLS FIRST, x.name, x.policyassignment
$$;

-- Procedures: pages -------------------------------------------------------------------------------------------------

-- adds a server when @ID is 0, else changes it
CREATE FUNCTION solveren.speraserveradd(id integer, name text, address text, port integer, username text, password text,
    refreshinterval integer, version integer, partitionid text, OUT return_value integer) LANGUAGE sql
AS $$
UPDATE solveren.eraserver s SET name = $2, address = $3, port = $4, username = $5, password = $6, refreshinterval = $7,
    version = $8
WHERE s.id = $1 AND s.partitionid = $9;
INSERT INTO solveren.eraserver (name, address, port, username, password, refreshinterval, version, partitionid)
SELECT $2, $3, $4, $5, $6, $7, $8, $9 WHERE coalesce($1, 0) = 0;
SELECT 0;
$$;

-- removes a server of the partition with everything fetched from it
CREATE FUNCTION solveren.speraserverdelete(eraid bigint, partitionid text, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.policymachine a WHERE a.policy_id IN (SELECT p.id FROM solveren.policydata p
    WHERE p.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2));
DELETE FROM solveren.policymachinegroup a WHERE a.policy_id IN (SELECT p.id FROM solveren.policydata p
    WHERE p.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2));
DELETE FROM solveren.deploymentpermissions a WHERE a.deploymentid IN (SELECT p.id FROM solveren.deploymentpackages p
    WHERE p.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2));
DELETE FROM solveren.policydata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.clientdata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.threatdata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.scandata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.taskdetailsdata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.licensedata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.certificatedata t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.deploymentpackages t WHERE t.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
UPDATE solveren.clientmetadata m SET clientid = NULL, eraserverid = NULL, client_name = NULL, pending_delete = 0,
    pending_activation = 0, pending_policy = 0
WHERE m.eraserverid IN (SELECT s.id FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2);
DELETE FROM solveren.eraserver s WHERE s.id = $1 AND s.partitionid = $2;
SELECT 0;
$$;

CREATE FUNCTION solveren.spcreatedeploymentpackage(packagename text, eraserverid bigint, product integer, license text,
    peercert text, cacert text, certpassphrase text, eavuser text, eavpass text, language text, eraserveraddress text,
    eraagentport integer, adminid numeric, INOUT insertedid bigint DEFAULT NULL, OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.deploymentpackages (name, eraserverid, product, license, peercert, cacert, certpassphrase, eavuser,
    eavpass, language, eraserveraddress, eraagentport, adminid)
VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13)
RETURNING id::bigint, 0;
$$;

CREATE FUNCTION solveren.spupdatedeploymentpackage(packageid bigint, packagename text, eraserverid bigint, product integer,
    license text, peercert text, cacert text, certpassphrase text, eavuser text, eavpass text, language text,
    eraserveraddress text, eraagentport integer, OUT return_value integer) LANGUAGE sql
AS $$
UPDATE solveren.deploymentpackages p SET name = $2, eraserverid = $3, product = $4, license = $5, peercert = $6,
    cacert = $7, certpassphrase = $8, eavuser = $9, eavpass = $10, language = $11, eraserveraddress = $12,
    eraagentport = $13
WHERE p.id = $1;
SELECT 0;
$$;

-- the package's permissions become the rows of @dt (ref, Type, Permission, RoleUserID)
CREATE FUNCTION solveren.spdeploymentpermissionsupdate(deploymentid bigint, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.deploymentpermissions p WHERE p.deploymentid = $1;
INSERT INTO solveren.deploymentpermissions (deploymentid, type, roleuserid, permission)
SELECT $1, solveren.to_bit(r->>'type'), (r->>'roleuserid')::numeric, coalesce(solveren.to_num(r->>'permission'), 0)
FROM solveren.tvp($2) WHERE coalesce(r->>'roleuserid', '') <> '';
SELECT 0;
$$;

CREATE FUNCTION solveren.spupdatepolicypriority(policyname text, eraserverid bigint, priority integer,
    OUT return_value integer) LANGUAGE sql
AS $$
UPDATE solveren.policydata p SET priority = $3 WHERE p.name = $1 AND p.eraserverid = $2;
SELECT 0;
$$;

-- column sets: 0 = done
CREATE FUNCTION solveren.spcolumnsetnew(setname text, adminid numeric, typeid integer, INOUT insertedid integer DEFAULT NULL,
    OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.columnset (setname, adminid, typeid) VALUES ($1, $2, $3) RETURNING id, 0;
$$;

-- an administrator deletes only sets of his own; 1 = no such set
CREATE FUNCTION solveren.spcolumnsetdelete(setid integer, adminid numeric, typeid integer, OUT return_value integer)
LANGUAGE sql
AS $$
DELETE FROM solveren.columnsetmap m WHERE m.setid IN
    (SELECT c.id FROM solveren.columnset c WHERE c.id = $1 AND c.adminid = $2 AND c.typeid = $3);
WITH d AS (DELETE FROM solveren.columnset c WHERE c.id = $1 AND c.adminid = $2 AND c.typeid = $3 RETURNING 1)
SELECT CASE WHEN EXISTS (SELECT 1 FROM d) THEN 0 ELSE 1 END;
$$;

-- the set's columns become the items named in @dt (ItemName as shown, any case, "_" for blanks; Index)
CREATE FUNCTION solveren.spcolumnsetsave(setid integer, typeid integer, dt json, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.columnsetmap m WHERE m.setid = $1;
INSERT INTO solveren.columnsetmap (setid, itemid, index)
SELECT $1, i.id, coalesce(solveren.to_num(r->>'index'), 0)
FROM solveren.tvp($3) JOIN solveren.columnsetitems i ON lower(i.itemname) = lower(r->>'itemname') AND i.typeid = $2;
SELECT 0;
$$;

-- notifications
CREATE FUNCTION solveren.spnotificationadd(name text, scopeid numeric, INOUT insertedid bigint DEFAULT NULL,
    OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.notification (name, scopeid) VALUES ($1, $2) RETURNING id, 0;
$$;

CREATE FUNCTION solveren.spnotificationupdate(notificationid bigint, name text, OUT return_value integer) LANGUAGE sql
AS $$
UPDATE solveren.notification n SET name = $2 WHERE n.id = $1;
SELECT 0;
$$;

-- the editor saves the whole trigger set each time: it replaces the notification's trigger set and conditions
CREATE FUNCTION solveren.spnotificationtriggersetadd(notificationid bigint, name text, cooldown integer,
    INOUT insertedid bigint DEFAULT NULL, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.notificationtriggercondition c WHERE c.notificationtriggersetid IN
    (SELECT t.id FROM solveren.notificationtriggerset t WHERE t.notificationid = $1);
DELETE FROM solveren.notificationtriggerset t WHERE t.notificationid = $1;
INSERT INTO solveren.notificationtriggerset (notificationid, name, cooldown) VALUES ($1, $2, coalesce($3, 0)) RETURNING id, 0;
$$;

CREATE FUNCTION solveren.spnotificationtriggerconditionadd(notificationtriggersetid bigint, symbolid bigint, operator text,
    value text, OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.notificationtriggercondition (notificationtriggersetid, symbolid, operator, value) VALUES ($1, $2, $3, $4);
SELECT 0;
$$;

CREATE FUNCTION solveren.spnotificationactionsetadd(notificationid bigint, type text, parameters text, subject text, body text,
    OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.notificationactionset (notificationid, type, parameters, subject, body) VALUES ($1, $2, $3, $4, $5);
SELECT 0;
$$;

-- the notification's machines become the rows of @dt (value = agentGuid, name = machine ID)
CREATE FUNCTION solveren.spnotificationtargetadd(notificationid bigint, type text, dt json, OUT return_value integer)
LANGUAGE sql
AS $$
DELETE FROM solveren.notificationmachine m WHERE m.notificationid = $1;
INSERT INTO solveren.notificationmachine (notificationid, agentguid, machineid)
SELECT DISTINCT ON (r->>'value') $1, (r->>'value')::numeric, r->>'name' FROM solveren.tvp($3) WHERE coalesce(r->>'value', '') <> '';
SELECT 0;
$$;

CREATE FUNCTION solveren.spnotificationdelete(notificationid bigint, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.notificationlog l WHERE l.notificationactionsetid IN
    (SELECT a.id FROM solveren.notificationactionset a WHERE a.notificationid = $1);
DELETE FROM solveren.notificationactionset a WHERE a.notificationid = $1;
DELETE FROM solveren.notificationtriggercondition c WHERE c.notificationtriggersetid IN
    (SELECT t.id FROM solveren.notificationtriggerset t WHERE t.notificationid = $1);
DELETE FROM solveren.notificationtriggerset t WHERE t.notificationid = $1;
DELETE FROM solveren.notificationmachine m WHERE m.notificationid = $1;
DELETE FROM solveren.notification n WHERE n.id = $1;
SELECT 0;
$$;

-- dashboards; a part takes the place of the part at its position
CREATE FUNCTION solveren.spdashboardadd(name text, adminid numeric, INOUT insertedid bigint DEFAULT NULL,
    OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO solveren.dashboard (name, adminid) VALUES ($1, $2) RETURNING id, 0;
$$;

CREATE FUNCTION solveren.spdashboarddelete(dashboardid bigint, OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.dashboardpart p WHERE p.dashboardid = $1;
DELETE FROM solveren.dashboard d WHERE d.id = $1;
SELECT 0;
$$;

CREATE FUNCTION solveren.spdashboardpartadd(dashboardid bigint, name text, type text, "position" integer, data text,
    OUT return_value integer) LANGUAGE sql
AS $$
DELETE FROM solveren.dashboardpart p WHERE p.dashboardid = $1 AND p."position" = $4;
INSERT INTO solveren.dashboardpart (dashboardid, name, type, "position", data) VALUES ($1, $2, $3, $4, $5);
SELECT 0;
$$;

-- puts back the plug-in's refresh service (agent procedure 1380000001 run by the server every 60 minutes, calling
-- the refresh page when done)
CREATE FUNCTION solveren.sprepairservices(OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO dbo.scriptidtab (scriptid, scriptname, treefullpath, partitionid)
SELECT 1380000001, 'SOLVEREN Refresh Data', 'System\SOLVEREN', 1
WHERE NOT EXISTS (SELECT 1 FROM dbo.scriptidtab s WHERE s.scriptid = 1380000001);
INSERT INTO dbo.scriptapproval (scriptid) SELECT 1380000001
WHERE NOT EXISTS (SELECT 1 FROM dbo.scriptapproval s WHERE s.scriptid = 1380000001);
DELETE FROM dbo.scriptassignment s WHERE s.scriptid = 1380000001;
INSERT INTO dbo.scriptassignment (scriptname, scriptid, agentguid, runcount, loglevel, execperiod)
VALUES ('SOLVEREN Refresh Data', 1380000001, 123456789, -1, 0, 60);
DELETE FROM dbo.scriptdoneaction s WHERE s.scriptid = 1380000001;
INSERT INTO dbo.scriptdoneaction (scriptid, execcondition, localwebpage)
VALUES (1380000001, 3, '/SOLVEREN/services/SVC_RefreshData.ashx');
SELECT 0;
$$;

-- puts back the install (1380000002) and uninstall (1380000003) agent procedures of deployment
CREATE FUNCTION solveren.sprepairdeploymentscripts(OUT return_value integer) LANGUAGE sql
AS $$
INSERT INTO dbo.scriptidtab (scriptid, scriptname, treefullpath, partitionid)
SELECT s.id, s.name, 'System\SOLVEREN', 1
FROM (VALUES (1380000002, 'SOLVEREN Install'), (1380000003, 'SOLVEREN Uninstall')) AS s(id, name)
WHERE NOT EXISTS (SELECT 1 FROM dbo.scriptidtab t WHERE t.scriptid = s.id);
INSERT INTO dbo.scriptapproval (scriptid)
SELECT s.id FROM (VALUES (1380000002), (1380000003)) AS s(id)
WHERE NOT EXISTS (SELECT 1 FROM dbo.scriptapproval t WHERE t.scriptid = s.id);
SELECT 0;
$$;

-- Rows the plug-in needs to start ----------------------------------------------------------------------------------

-- list columns the column sets can show (columns of fn_vClients, fn_vThreats, fn_vScans, fn_vTaskDetails)
INSERT INTO solveren.columnsetitems (typeid, itemname)
SELECT 1, unnest(ARRAY['client_name', 'computer_name', 'domain', 'ip', 'mac_address', 'os_name', 'GroupName',
    'currentLogin', 'product_name', 'product_version', 'protection_status_text', 'virus_signature_db', 'primary_server',
    'actual_policy_name', 'requested_policy_name', 'last_connected', 'last_connected_local', 'last_scan_date_local',
    'last_files_scanned', 'last_files_infected', 'last_files_cleaned'])
UNION ALL
SELECT 2, unnest(ARRAY['date_occurred_local', 'date_received_local', 'computer_name', 'client_name', 'mac_address',
    'primary_server', 'name', 'threat', 'object', 'level', 'scanner', 'action', 'user', 'information'])
UNION ALL
SELECT 3, unnest(ARRAY['date_occurred_local', 'date_received_local', 'computer_name', 'client_name', 'mac_address',
    'primary_server', 'scanner', 'scanned_targets', 'scanned', 'infected', 'cleaned', 'status', 'user'])
UNION ALL
SELECT 4, unnest(ARRAY['name', 'type', 'description', 'client_state', 'client_state_text', 'client_state_date_local',
    'details', 'client_computer_name', 'primary_server']);

-- one global default set per list
INSERT INTO solveren.columnset (setname, adminid, typeid) VALUES ('Default', 0, 1), ('Default', 0, 2), ('Default', 0, 3), ('Default', 0, 4);
INSERT INTO solveren.columnsetmap (setid, itemid, index)
SELECT c.id, i.id, d.ord - 1
FROM (SELECT 1 AS typeid, unnest(ARRAY['computer_name', 'product_name', 'product_version', 'protection_status_text',
          'virus_signature_db', 'last_connected']) AS itemname, generate_series(1, 6) AS ord
      UNION ALL SELECT 2, unnest(ARRAY['date_occurred_local', 'name', 'threat', 'object', 'action', 'level']), generate_series(1, 6)
      UNION ALL SELECT 3, unnest(ARRAY['date_occurred_local', 'scanner', 'scanned_targets', 'scanned', 'infected', 'cleaned', 'status']), generate_series(1, 7)
      UNION ALL SELECT 4, unnest(ARRAY['name', 'type', 'client_state', 'client_state_date_local']), generate_series(1, 4)) d
JOIN solveren.columnset c ON c.typeid = d.typeid AND c.adminid = 0
JOIN solveren.columnsetitems i ON i.typeid = d.typeid AND i.itemname = d.itemname;

-- what notification triggers can test (ColumnName in lower case: it is also the macro [name] of the result row)
INSERT INTO solveren.notificationsymbols (tableid, tablename, tablefriendlyname, columnname, columnfriendlyname, datatype, operators, "values")
VALUES
    (1, 'solveren.vClients', 'Endpoints', 'machineid', 'Machine ID', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'groupname', 'Machine Group', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'computername', 'Computer Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'client_name', 'Client Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'primary_server', 'Primary Server', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'product_name', 'Product Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'product_version', 'Product Version', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'protection_status_text', 'Protection Status', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'virus_signature_db', 'Virus Signature DB Age (days)', 'virusdb', '>', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'last_files_scanned', 'Last Scan: Files Scanned', 'number', '=|!=|>|<|>=|<=', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'last_files_infected', 'Last Scan: Files Infected', 'number', '=|!=|>|<|>=|<=', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'last_files_cleaned', 'Last Scan: Files Cleaned', 'number', '=|!=|>|<|>=|<=', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'last_scan_date', 'Days Since Last Scan', 'date', '>', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'last_connected', 'Days Since Last Connected', 'date', '>', NULL),
    (1, 'solveren.vClients', 'Endpoints', 'online', 'Agent Status', 'agentonline', '=', 'Online|Offline'),
    (2, 'solveren.vThreats', 'Threats', 'machineid', 'Machine ID', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'computer_name', 'Computer Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'name', 'Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'threat', 'Threat', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'object', 'Object', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'level', 'Level', 'text', '=|!=', 'warning|error'),
    (2, 'solveren.vThreats', 'Threats', 'scanner', 'Scanner', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'action', 'Action', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (2, 'solveren.vThreats', 'Threats', 'information', 'Information', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'machineid', 'Machine ID', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'computer_name', 'Computer Name', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'scanner', 'Scanner', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'scanned_targets', 'Scanned Targets', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'status', 'Status', 'text', '=|!=|LIKE|NOT LIKE', NULL),
    (3, 'solveren.vScans', 'Scans', 'scanned', 'Files Scanned', 'number', '=|!=|>|<|>=|<=', NULL),
    (3, 'solveren.vScans', 'Scans', 'infected', 'Files Infected', 'number', '=|!=|>|<|>=|<=', NULL),
    (3, 'solveren.vScans', 'Scans', 'cleaned', 'Files Cleaned', 'number', '=|!=|>|<|>=|<=', NULL);

-- dashboard chart axes per list
INSERT INTO solveren.dashboardpartitems (viewname, viewvalue, itemname, itemvalue)
VALUES
    ('Endpoints', 'solveren.fn_vClients', 'Machine ID', 'machineid'),
    ('Endpoints', 'solveren.fn_vClients', 'Machine Group', 'groupname'),
    ('Endpoints', 'solveren.fn_vClients', 'Operating System', 'os_name'),
    ('Endpoints', 'solveren.fn_vClients', 'Primary Server', 'primary_server'),
    ('Endpoints', 'solveren.fn_vClients', 'Product Name', 'product_name'),
    ('Endpoints', 'solveren.fn_vClients', 'Product Version', 'product_version'),
    ('Endpoints', 'solveren.fn_vClients', 'Protection Status', 'protection_status_text'),
    ('Endpoints', 'solveren.fn_vClients', 'Virus Signature DB', 'virus_signature_db'),
    ('Endpoints', 'solveren.fn_vClients', 'Actual Policy', 'actual_policy_name'),
    ('Threats', 'solveren.fn_vThreats', 'Machine ID', 'machineid'),
    ('Threats', 'solveren.fn_vThreats', 'Date Occurred (day)', 'to_char(date_occurred_local, ''YYYY-MM-DD'')'),
    ('Threats', 'solveren.fn_vThreats', 'Name', 'name'),
    ('Threats', 'solveren.fn_vThreats', 'Threat', 'threat'),
    ('Threats', 'solveren.fn_vThreats', 'Level', 'level'),
    ('Threats', 'solveren.fn_vThreats', 'Scanner', 'scanner'),
    ('Threats', 'solveren.fn_vThreats', 'Action', 'action'),
    ('Scans', 'solveren.fn_vScans', 'Machine ID', 'machineid'),
    ('Scans', 'solveren.fn_vScans', 'Date Occurred (day)', 'to_char(date_occurred_local, ''YYYY-MM-DD'')'),
    ('Scans', 'solveren.fn_vScans', 'Scanner', 'scanner'),
    ('Scans', 'solveren.fn_vScans', 'Status', 'status'),
    ('Tasks', 'solveren.fn_vTaskDetails', 'Machine ID', 'machineid'),
    ('Tasks', 'solveren.fn_vTaskDetails', 'Task Name', 'name'),
    ('Tasks', 'solveren.fn_vTaskDetails', 'Task Type', 'type'),
    ('Tasks', 'solveren.fn_vTaskDetails', 'Client State', 'client_state');
