/*
 * Stores ready-made route definitions as private string constants, one for each route TYPE. Each
 * constant is a DEFINE ROUTE script whose fillable values are #...# fields holding a name, a value
 * type, a description, an optional regular-expression pattern and a true/false flag. Every script
 * opens with DEFINE ROUTE #RouteName...# WITH TYPE and continues with one or more type-specific
 * ..._CONFIG blocks, then blocks such as EVENT, MAPPING, METRIC or DEVICE, then the shared
 * ROUTE_CONFIG block, and ends with METADATA. The class keeps no mutable state: every member is a
 * compile-time constant, so each concatenated literal is folded into one string when compiled.
 */
namespace TalroTix.Routes;

public static partial class RouteTemplates
{
    /// <summary>
    /// Dotted resource-style prefix ending in a slash, so a file name appended directly after it
    /// needs no extra separator. Being internal, it is visible only to code in the same assembly.
    /// </summary>
    internal const string IconResourcePrefix = "TalroTix.Routes.Templates.Icons/";
    /// <summary>
    /// Lowercase license tag text. Being a public const, its value is copied into each caller at
    /// compile time, so callers in other assemblies must be rebuilt after a change. Ordinal
    /// comparisons against it are case-sensitive, so Community would not equal it.
    /// </summary>
    public const string LicenseCommunity = "community";
    /// <summary>
    /// Counterpart of LicenseCommunity with a different value, so a plain equality test tells the
    /// two tags apart. It shares the same compile-time inlining and case-sensitivity as
    /// LicenseCommunity.
    /// </summary>
    public const string LicenseLicensed = "licensed";

    private const string POSTGRESQL_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the PostgreSQL route,^[A-Za-z0-9_]+$,false# WITH TYPE POSTGRESQL\n" +
        "    ADD SQL_CONFIG\n" +
        "        WITH SERVER #Host,string,PostgreSQL server hostname or IP address,^[a-zA-Z0-9.-]+$,true#\n" +
        "        WITH PORT #Port,int,PostgreSQL server port (default: 5432),^[0-9]+$,false#\n" +
        "        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#\n" +
        "        WITH USERNAME #Username,string,Database username,,true#\n" +
        "        WITH PASSWORD #Password,string,Database password,,true#\n" +
        "        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#\n" +
        "        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,Trust server certificate without validation (true/false),^(true|false)$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"PostgreSQL database connector for storing and querying data in PostgreSQL databases.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/postgresql\"";

    /// <summary>
    /// Has the same SQL_CONFIG keys as the POSTGRESQL script, except that it has no
    /// TRUST_SERVER_CERTIFICATE line and the port default is 3306. In ROUTE_CONFIG, which every
    /// script here carries, OVERLOAD_POLICY sets what happens when the route channel is full:
    /// lossless waits without limit, realtime sheds at once, and balanced waits OVERLOAD_TIMEOUT
    /// milliseconds, 50 by default, before shedding the newest message. OVERLOAD_CAPACITY caps this
    /// route's messages in flight, and an empty CLUSTER_NODE leaves node choice to the cluster.
    /// Each script is an independent literal, so changing a shared block means editing every copy.
    /// </summary>
    private const string MARIADB_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MariaDB route,^[A-Za-z0-9_]+$,false# WITH TYPE MARIADB\n" +
        "    ADD SQL_CONFIG\n" +
        "        WITH SERVER #Host,string,MariaDB server hostname or IP address,^[a-zA-Z0-9.-]+$,true#\n" +
        "        WITH PORT #Port,int,MariaDB server port (default: 3306),^[0-9]+$,false#\n" +
        "        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#\n" +
        "        WITH USERNAME #Username,string,Database username,,true#\n" +
        "        WITH PASSWORD #Password,string,Database password,,true#\n" +
        "        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MariaDB database connector for storing and querying data in MariaDB databases.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/mariadb\"";

    /// <summary>
    /// Has the same keys as the MARIADB script, differing only in the TYPE keyword, the product
    /// name in the texts and the DOCLINK entry. DATABASE uses ^[A-Za-z0-9_]+$, so sales_db matches
    /// but sales-db or a dotted name does not. The same pattern guards RouteName and EventName in
    /// every script, so route and event names may only use letters, digits and underscores. Per the
    /// field texts, a message on SOURCE_TOPIC triggers QUERY, results are published to
    /// DESTINATION_TOPIC, and the query text supports parameter replacement.
    /// </summary>
    private const string MYSQL_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MySQL route,^[A-Za-z0-9_]+$,false# WITH TYPE MYSQL\n" +
        "    ADD SQL_CONFIG\n" +
        "        WITH SERVER #Host,string,MySQL server hostname or IP address,^[a-zA-Z0-9.-]+$,true#\n" +
        "        WITH PORT #Port,int,MySQL server port (default: 3306),^[0-9]+$,false#\n" +
        "        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#\n" +
        "        WITH USERNAME #Username,string,Database username,,true#\n" +
        "        WITH PASSWORD #Password,string,Database password,,true#\n" +
        "        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MySQL database connector for storing and querying data in MySQL databases.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/mysql\"";

    /// <summary>
    /// Like the POSTGRESQL script, it carries TRUST_SERVER_CERTIFICATE; its port default is 1433,
    /// and the USE_SSL text speaks of SSL/TLS encryption. The four SQL scripts, POSTGRESQL,
    /// MARIADB, MYSQL and SQLSERVER, share the connection, pool, lifetime and write-queue keys.
    /// Here the fields flagged true are Host, Database, Username and Password, and the MQTT_CLUSTER
    /// summary reads that flag as required. Per its text, CONNECTION_LIFETIME 0 means unlimited,
    /// while MAX_POOL_SIZE and MIN_POOL_SIZE fall back to the driver default when omitted.
    /// WRITE_CONCURRENCY left out means unlimited in-flight events.
    /// </summary>
    private const string SQLSERVER_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the SQL Server route,^[A-Za-z0-9_]+$,false# WITH TYPE SQLSERVER\n" +
        "    ADD SQL_CONFIG\n" +
        "        WITH SERVER #Host,string,SQL Server hostname or IP address,^[a-zA-Z0-9.-]+$,true#\n" +
        "        WITH PORT #Port,int,SQL Server port (default: 1433),^[0-9]+$,false#\n" +
        "        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#\n" +
        "        WITH USERNAME #Username,string,Database username,,true#\n" +
        "        WITH PASSWORD #Password,string,Database password,,true#\n" +
        "        WITH USE_SSL #UseSSL,bool,Enable SSL/TLS encryption (true/false),^(true|false)$,false#\n" +
        "        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,Trust server certificate without validation (true/false),^(true|false)$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#\n" +
        "        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#\n" +
        "        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"SQL Server database connector for storing and querying data in Microsoft SQL Server.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/sqlserver\"";

    /// <summary>
    /// Uses its own MONGODB_CONFIG block with two fields, both flagged true. The connection string
    /// has no pattern, so any text passes, while the database name is held to letters, digits and
    /// underscores. The QUERY example CLEAN:{collection: users; document: {value.json}} separates
    /// keys with semicolons. The {value.json} part is not a #...# field, so it stays as literal
    /// text in this constant. Unlike the SQL scripts, there are no timeout, pool or write-queue
    /// keys in this block.
    /// </summary>
    private const string MONGODB_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MongoDB route,^[A-Za-z0-9_]+$,false# WITH TYPE MONGODB\n" +
        "    ADD MONGODB_CONFIG\n" +
        "        WITH CONNECTION_STRING #ConnString,string,MongoDB connection string (e.g. mongodb://localhost:27017),,true#\n" +
        "        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,MongoDB query in JSON format (e.g. CLEAN:{collection: users; document: {value.json}}),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MongoDB NoSQL database connector for storing and querying documents in MongoDB.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/mongodb\"";

    /// <summary>
    /// Only BASE_URL is flagged true. USERNAME and PASSWORD are optional, and per their text both
    /// stay empty for a cluster without security. USE_SSL supplies only the scheme when BASE_URL
    /// has none: with BASE_URL search01:9200 and USE_SSL true, the text implies https, and it must
    /// agree with any scheme the URL already has. REQUEST_TIMEOUT covers a whole request, default
    /// 30 s, while CONNECTION_TIMEOUT covers opening a connection, default 5 s. QUERY takes either
    /// an index form with index and body keys or a search form with query and size keys.
    /// </summary>
    private const string OPENSEARCH_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the OpenSearch route,^[A-Za-z0-9_]+$,false# WITH TYPE OPENSEARCH\n" +
        "    ADD OPENSEARCH_CONFIG\n" +
        "        WITH BASE_URL #BaseUrl,string,OpenSearch server URL (e.g. https://localhost:9200),,true#\n" +
        "        WITH USERNAME #Username,string,OpenSearch user (basic authentication; leave empty with PASSWORD for a cluster without security),,false#\n" +
        "        WITH PASSWORD #Password,string,OpenSearch password,,false#\n" +
        "        WITH USE_SSL #UseSSL,bool,Scheme for a BASE_URL without one (true = https; must agree with the URL),^(true|false)$,false#\n" +
        "        WITH IGNORE_CERT_ERRORS #IgnoreCert,bool,Accept any server certificate - self-signed test setups only (true/false),^(true|false)$,false#\n" +
        "        WITH REQUEST_TIMEOUT #RequestTimeout,int,Seconds one request may take (default: 30),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnectionTimeout,int,Seconds to open a connection (default: 5),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for indexing/search operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,Index (CLEAN:{index: logs; body: {value.json}}) or search (CLEAN:{index: logs; query: {match_all: {}}; size: 10}),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"OpenSearch connector for indexing and searching data in OpenSearch clusters.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/opensearch\"";

    /// <summary>
    /// HOST, USERNAME and PASSWORD are flagged true, PORT defaults to 587, and USE_TLS takes
    /// lowercase true or false. EMBED_RESOURCES is a list: its WITH line has no value, and each ADD
    /// line beneath it, one level deeper, names one #ResourcePath# image or attachment. SUBJECT and
    /// RECIPIENT accept {value.json.field} placeholders, which stay literal in this constant and
    /// are separate from the #...# fields. TEMPLATE_PATH names an HTML file. Per its text,
    /// DESTINATION_TOPIC receives the send status, not the message content.
    /// </summary>
    private const string EMAIL_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Email route,^[A-Za-z0-9_]+$,false# WITH TYPE EMAIL\n" +
        "    ADD SMTP_CONFIG\n" +
        "        WITH HOST #Host,string,SMTP server hostname (e.g. smtp.gmail.com),,true#\n" +
        "        WITH PORT #Port,int,SMTP server port (default: 587),^[0-9]+$,false#\n" +
        "        WITH USERNAME #Username,string,SMTP username/email address,,true#\n" +
        "        WITH PASSWORD #Password,string,SMTP password or app password,,true#\n" +
        "        WITH USE_TLS #UseTLS,bool,Enable TLS encryption (true/false),^(true|false)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for sending emails,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger email sending,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish send status,,false#\n" +
        "        WITH TEMPLATE_PATH #TemplatePath,string,Path to HTML email template file,,false#\n" +
        "        WITH SUBJECT #Subject,string,Email subject line (supports {value.json.field} placeholders),,false#\n" +
        "        WITH RECIPIENT #Recipient,string,Email recipient address (supports placeholders),,false#\n" +
        "        WITH EMBED_RESOURCES\n" +
        "            ADD #ResourcePath,string,Path to embedded resource (image/attachment),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Email connector for sending HTML emails via SMTP with template support and embedded resources.\"\n" +
        "        WITH CATEGORY \"Notification Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/notifications/email\"";

    /// <summary>
    /// SOURCE_CONFIG and DESTINATION_CONFIG list the same keys but use distinct field names, such
    /// as SourcePort and DestPort, so each side is filled on its own. BROKER's pattern ^SELF$
    /// accepts exactly SELF; with it, that side uses this broker and its other settings are
    /// ignored, and without it BROKER_ADDRESS is needed. In MAPPING, DIRECTION out copies
    /// SOURCE_TOPIC on the source broker to DESTINATION_TOPIC on the destination, in copies the
    /// other way, and both, the default, does both. Topics may use + and # wildcards, and
    /// RECONNECTION_RETRIES defaults to 5 here.
    /// </summary>
    private const string MQTT_BRIDGE_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MQTT Bridge route,^[A-Za-z0-9_]+$,false# WITH TYPE MQTT_BRIDGE\n" +
        "    ADD SOURCE_CONFIG\n" +
        "        WITH BROKER #SourceBrokerMode,string,Set to SELF to use this broker as the source; the other source settings are then ignored,^SELF$,false#\n" +
        "        WITH BROKER_ADDRESS #SourceBroker,string,Source MQTT broker hostname/IP (required unless BROKER is SELF); the source client subscribes to SOURCE_TOPIC there,,false#\n" +
        "        WITH BROKER_PORT #SourcePort,int,Source broker port (default: 1883),^[0-9]+$,false#\n" +
        "        WITH CLIENT_ID #SourceClientId,string,Source client ID,^[A-Za-z0-9_-]+$,false#\n" +
        "        WITH USERNAME #SourceUsername,string,Source broker username; leave empty if the broker needs no login,,false#\n" +
        "        WITH PASSWORD #SourcePassword,string,Source broker password; leave empty if the broker needs no login,,false#\n" +
        "        WITH USE_TLS #SourceUseTLS,bool,Enable TLS for source connection (true/false),^(true|false)$,false#\n" +
        "        WITH ALLOW_UNTRUSTED_CERTS #SourceAllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#\n" +
        "        WITH SERVER_CA_CERT_PATH #SourceCACert,string,Path to CA certificate file,,false#\n" +
        "        WITH CLIENT_CERT_PATH #SourceClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#\n" +
        "        WITH CLIENT_KEY_PATH #SourceClientKey,string,Path to separate private key file (omit if combined PEM),,false#\n" +
        "        WITH CLIENT_CERT_PASS #SourceClientCertPass,string,Password of an encrypted client key; leave empty if the key is not encrypted,,false#\n" +
        "        WITH RECONNECTION_RETRIES #SourceRetries,int,Number of reconnection attempts (default: 5),^[0-9]+$,false#\n" +
        "    ADD DESTINATION_CONFIG\n" +
        "        WITH BROKER #DestBrokerMode,string,Set to SELF to use this broker as the destination; the other destination settings are then ignored,^SELF$,false#\n" +
        "        WITH BROKER_ADDRESS #DestBroker,string,Destination MQTT broker hostname/IP (required unless BROKER is SELF); the destination client subscribes to DESTINATION_TOPIC there,,false#\n" +
        "        WITH BROKER_PORT #DestPort,int,Destination broker port (default: 1883),^[0-9]+$,false#\n" +
        "        WITH CLIENT_ID #DestClientId,string,Destination client ID,^[A-Za-z0-9_-]+$,false#\n" +
        "        WITH USERNAME #DestUsername,string,Destination broker username; leave empty if the broker needs no login,,false#\n" +
        "        WITH PASSWORD #DestPassword,string,Destination broker password; leave empty if the broker needs no login,,false#\n" +
        "        WITH USE_TLS #DestUseTLS,bool,Enable TLS for destination connection (true/false),^(true|false)$,false#\n" +
        "        WITH ALLOW_UNTRUSTED_CERTS #DestAllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#\n" +
        "        WITH SERVER_CA_CERT_PATH #DestCACert,string,Path to CA certificate file,,false#\n" +
        "        WITH CLIENT_CERT_PATH #DestClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#\n" +
        "        WITH CLIENT_KEY_PATH #DestClientKey,string,Path to separate private key file (omit if combined PEM),,false#\n" +
        "        WITH CLIENT_CERT_PASS #DestClientCertPass,string,Password of an encrypted client key; leave empty if the key is not encrypted,,false#\n" +
        "        WITH RECONNECTION_RETRIES #DestRetries,int,Number of reconnection attempts (default: 5),^[0-9]+$,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping name for topic bridging,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Topic on the source broker (supports + and # wildcards); read from for DIRECTION out and written to for in,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,Topic on the destination broker (supports + and # wildcards); written to for DIRECTION out and read from for in,,false#\n" +
        "        WITH DIRECTION #Direction,string,out forwards source to destination; in forwards destination to source; both does both (default: both),^(in|out|both)$,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MQTT Bridge connector for bi-directional message forwarding between two MQTT brokers with TLS/mTLS support.\"\n" +
        "        WITH CATEGORY \"System Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/system/mqtt-bridge\"";

    /// <summary>
    /// USERNAME, PASSWORD and SECRET_KEY are all marked required. A fill that leaves any of them
    /// empty is incomplete. CLIENT_CERT_PASS is optional and may stay empty when the key is not
    /// encrypted. The default for
    /// RECONNECTION_RETRIES is 20 here, against 5 for MQTT_BRIDGE_TEMPLATE. MESSAGE_VALIDITY_SEC
    /// defaults to 30 s.
    /// </summary>
    private const string MQTT_CLUSTER_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MQTT Cluster route,^[A-Za-z0-9_]+$,false# WITH TYPE MQTT_CLUSTER\n" +
        "    ADD CLUSTER_CONFIG\n" +
        "        WITH BROKER_ADDRESS #BrokerAddress,string,Cluster MQTT broker hostname/IP,,true#\n" +
        "        WITH BROKER_PORT #BrokerPort,int,Cluster broker port (default: 1883),^[0-9]+$,false#\n" +
        "        WITH CLIENT_ID #ClientId,string,Unique client ID for this cluster node,^[A-Za-z0-9_-]+$,false#\n" +
        "        WITH USERNAME #Username,string,Cluster broker username,,true#\n" +
        "        WITH PASSWORD #Password,string,Cluster broker password,,true#\n" +
        "        WITH SECRET_KEY #SecretKey,string,Shared secret key for cluster authentication,,true#\n" +
        "        WITH MESSAGE_VALIDITY_SEC #ValiditySec,int,Message validity in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH USE_TLS #UseTLS,bool,Enable TLS encryption (true/false),^(true|false)$,false#\n" +
        "        WITH ALLOW_UNTRUSTED_CERTS #AllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#\n" +
        "        WITH SERVER_CA_CERT_PATH #CACert,string,Path to CA certificate file,,false#\n" +
        "        WITH CLIENT_CERT_PATH #ClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#\n" +
        "        WITH CLIENT_KEY_PATH #ClientKey,string,Path to separate private key file (omit if combined PEM),,false#\n" +
        "        WITH CLIENT_CERT_PASS #ClientCertPass,string,Client certificate password (for encrypted key),,false#\n" +
        "        WITH RECONNECTION_RETRIES #Retries,int,Number of reconnection attempts (default: 20),^[0-9]+$,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MQTT Cluster connector for multi-broker clustering with message replication and high availability.\"\n" +
        "        WITH CATEGORY \"System Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/system/mqtt-cluster\"";

    /// <summary>
    /// BASE_ADDRESS is the only field flagged true. Inbound and outbound auth are separate.
    /// AUTH_MODE (NONE, API_KEY, BASIC, BEARER or JWT) governs requests to the server side, while
    /// CLIENT_AUTH picks how outgoing calls authenticate; its pattern admits only the listed
    /// upper-case names, so bearer fails. For LOGIN_TOKEN, LOGIN_BODY has {USERNAME}, {PASSWORD},
    /// {secret.NAME} and {env.NAME} replaced. TOKEN_PATH says where the token is found, default
    /// access_token, and TOKEN_TTL gives an 1800 s reuse window. Each HEADERS ADD line holds two
    /// fields, name then value. REPLY_TIMEOUT, default 30 s, ends in HTTP 504.
    /// </summary>
    private const string REST_API_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the REST API route,^[A-Za-z0-9_]+$,false# WITH TYPE REST_API\n" +
        "    ADD REST_API_CONFIG\n" +
        "        WITH BASE_ADDRESS #BaseUrl,string,Base URL for HTTP requests (e.g. https://api.example.com),,true#\n" +
        "        WITH ENABLE_CLIENT #EnableClient,bool,Enable HTTP client functionality (true/false),^(true|false)$,false#\n" +
        "        WITH ENABLE_SERVER #EnableServer,bool,Enable HTTP server functionality (true/false),^(true|false)$,false#\n" +
        "        WITH SERVER_PORT #ServerPort,int,HTTP server port (default: 8080),^[0-9]+$,false#\n" +
        "        WITH USERNAME #Username,string,Username for BASIC CLIENT_AUTH LOGIN_TOKEN or OAUTH2_PASSWORD (use GET SECRET),,false#\n" +
        "        WITH PASSWORD #Password,string,Password for BASIC CLIENT_AUTH LOGIN_TOKEN or OAUTH2_PASSWORD (use GET SECRET),,false#\n" +
        "        WITH USE_SSL #UseSSL,bool,Enable SSL/TLS (true/false),^(true|false)$,false#\n" +
        "        WITH IGNORE_CERT_ERRORS #IgnoreCert,bool,Ignore certificate errors (true/false),^(true|false)$,false#\n" +
        "        WITH REQUEST_TIMEOUT #Timeout,int,Request timeout in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH DEFAULT_CONTENT_TYPE #ContentType,string,Default content type (default: application/json),,false#\n" +
        "        WITH ENABLE_CORS #EnableCORS,bool,Enable CORS headers (true/false),^(true|false)$,false#\n" +
        "        WITH CORS_ORIGINS #CORSOrigins,string,Allowed CORS origins (default: *),,false#\n" +
        "        WITH AUTH_MODE #AuthMode,string,Authentication mode: NONE API_KEY BASIC BEARER JWT (default: NONE),^(NONE|API_KEY|BASIC|BEARER|JWT)$,false#\n" +
        "        WITH AUTH_SECRET #AuthSecret,string,Secret value for API_KEY/BEARER auth (use GET SECRET),,false#\n" +
        "        WITH AUTH_HEADER #AuthHeader,string,Header name for API_KEY auth (default: X-API-Key),,false#\n" +
        "        WITH JWT_SECRET #JwtSecret,string,HMAC signing key for JWT auth/issuance (use GET SECRET),,false#\n" +
        "        WITH JWT_ISSUER #JwtIssuer,string,Expected JWT issuer claim (default: calrorel),,false#\n" +
        "        WITH JWT_AUDIENCE #JwtAudience,string,Expected JWT audience claim,,false#\n" +
        "        WITH JWT_EXPIRY #JwtExpiry,int,Token lifetime in seconds for issued tokens (default: 3600),^[0-9]+$,false#\n" +
        "        WITH JWKS_URL #JwksUrl,string,External IdP JWKS endpoint URL for RSA/ECDSA token validation,,false#\n" +
        "        WITH ENABLE_OAUTH #EnableOAuth,bool,Enable built-in /oauth/token endpoint (true/false),^(true|false)$,false#\n" +
        "        WITH OAUTH_CLIENTS #OAuthClients,string,JSON array of OAuth clients (use GET SECRET),,false#\n" +
        "        WITH CLIENT_AUTH #ClientAuth,string,Outbound client auth: NONE API_KEY BEARER BASIC AWS_SIGV4 OAUTH2_CLIENT_CREDENTIALS OAUTH2_REFRESH_TOKEN OAUTH2_JWT_BEARER GOOGLE_METADATA LOGIN_TOKEN OAUTH2_PASSWORD OAUTH2_SAML_BEARER,^(NONE|API_KEY|BEARER|BASIC|AWS_SIGV4|OAUTH2_CLIENT_CREDENTIALS|OAUTH2_REFRESH_TOKEN|OAUTH2_JWT_BEARER|GOOGLE_METADATA|LOGIN_TOKEN|OAUTH2_PASSWORD|OAUTH2_SAML_BEARER)$,false#\n" +
        "        WITH TOKEN_AUTH #TokenAuth,string,Token endpoint auth: CLIENT_SECRET_BASIC CLIENT_SECRET_POST PRIVATE_KEY_JWT,^(CLIENT_SECRET_BASIC|CLIENT_SECRET_POST|PRIVATE_KEY_JWT)$,false#\n" +
        "        WITH ISSUER #Issuer,string,OIDC issuer URL used to discover token_endpoint for outbound calls,,false#\n" +
        "        WITH TOKEN_URL #TokenUrl,string,Outbound token endpoint URL (skips OIDC discovery),,false#\n" +
        "        WITH TOKEN_METHOD #TokenMethod,string,HTTP method for the token request: POST (default) or GET,^(POST|GET)$,false#\n" +
        "        WITH TOKEN_PARAMS #TokenParams,string,Extra form fields on every OAuth token request (name=value&name2=value2),,false#\n" +
        "        WITH CLIENT_ID #ClientId,string,OAuth client id for outbound token fetch (use GET ENV/GET SECRET),,false#\n" +
        "        WITH CLIENT_SECRET #ClientSecret,string,OAuth client secret for outbound token fetch (use GET SECRET),,false#\n" +
        "        WITH REFRESH_TOKEN #RefreshToken,string,OAuth refresh token for outbound calls (use GET SECRET),,false#\n" +
        "        WITH SCOPE #Scope,string,OAuth scope string for outbound token fetch,,false#\n" +
        "        WITH AUDIENCE #Audience,string,OAuth audience sent on client_credentials / password token requests (Auth0-style),,false#\n" +
        "        WITH SERVICE_ACCOUNT #ServiceAccount,string,Google service-account JSON for OAUTH2_JWT_BEARER (use GET SECRET),,false#\n" +
        "        WITH CLIENT_ASSERTION_KEY #ClientAssertionKey,string,PEM or JWK for PRIVATE_KEY_JWT / OAUTH2_JWT_BEARER / OAUTH2_SAML_BEARER (use GET SECRET),,false#\n" +
        "        WITH ASSERTION_SUBJECT #AssertionSubject,string,JWT sub (OAUTH2_JWT_BEARER) or SAML user id (OAUTH2_SAML_BEARER),,false#\n" +
        "        WITH ASSERTION_AUDIENCE #AssertionAudience,string,JWT aud for OAUTH2_JWT_BEARER (defaults to TOKEN_URL),,false#\n" +
        "        WITH SAML_IDP_URL #SamlIdpUrl,string,IdP that issues a SAML assertion for OAUTH2_SAML_BEARER,,false#\n" +
        "        WITH LOGIN_URL #LoginUrl,string,Login URL for LOGIN_TOKEN (absolute or path under BASE_ADDRESS),,false#\n" +
        "        WITH LOGIN_METHOD #LoginMethod,string,HTTP method for LOGIN_TOKEN: POST (default) or GET,^(POST|GET)$,false#\n" +
        "        WITH LOGIN_BODY #LoginBody,string,LOGIN_TOKEN body; {USERNAME} {PASSWORD} {secret.NAME} {env.NAME} are replaced,,false#\n" +
        "        WITH LOGIN_CONTENT_TYPE #LoginContentType,string,LOGIN_TOKEN body Content-Type (default application/json),,false#\n" +
        "        WITH LOGIN_ACCEPT #LoginAccept,string,LOGIN_TOKEN Accept header (default application/json),,false#\n" +
        "        WITH LOGIN_BASIC #LoginBasic,bool,Send USERNAME/PASSWORD as HTTP Basic on the LOGIN_TOKEN request,^(true|false)$,false#\n" +
        "        WITH TOKEN_PATH #TokenPath,string,Where LOGIN_TOKEN finds the token: JSON path header:NAME or body (default access_token),,false#\n" +
        "        WITH TOKEN_HEADERS #TokenHeaders,string,Extra headers from the LOGIN_TOKEN response (Header=json.path; Other=path),,false#\n" +
        "        WITH TOKEN_TTL #TokenTtl,int,LOGIN_TOKEN reuse window in seconds (default 1800),^[0-9]+$,false#\n" +
        "        WITH BEARER_TOKEN #BearerToken,string,Static Bearer token when CLIENT_AUTH is BEARER (use GET SECRET),,false#\n" +
        "        WITH API_KEY #ApiKey,string,API key value when CLIENT_AUTH is API_KEY (use GET SECRET),,false#\n" +
        "        WITH AUTH_PREFIX #AuthPrefix,string,Text before the API key / LOGIN_TOKEN token in its header (LOGIN_TOKEN defaults to Bearer ),,false#\n" +
        "        WITH AUTH_QUERY_PARAM #AuthQueryParam,string,Send the API key as this query parameter instead of a header,,false#\n" +
        "        WITH AWS_ACCESS_KEY_ID #AwsAccessKeyId,string,AWS access key id for AWS_SIGV4 (use GET SECRET),,false#\n" +
        "        WITH AWS_SECRET_ACCESS_KEY #AwsSecretAccessKey,string,AWS secret access key for AWS_SIGV4 (use GET SECRET),,false#\n" +
        "        WITH AWS_SESSION_TOKEN #AwsSessionToken,string,Optional AWS session token for AWS_SIGV4 (use GET SECRET),,false#\n" +
        "        WITH AWS_REGION #AwsRegion,string,AWS region for AWS_SIGV4 (e.g. eu-west-1),,false#\n" +
        "        WITH AWS_SERVICE #AwsService,string,AWS service name for AWS_SIGV4 (e.g. execute-api),,false#\n" +
        "    ADD EVENT #EventName,string,Event name for HTTP requests,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger HTTP request,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish HTTP response,,false#\n" +
        "        WITH METHOD #Method,string,HTTP method (GET/POST/PUT/DELETE/PATCH),^(GET|POST|PUT|DELETE|PATCH)$,false#\n" +
        "        WITH ENDPOINT #Endpoint,string,API endpoint path (supports {value.json.field} placeholders),,false#\n" +
        "        WITH REPLY_TOPIC #ReplyTopic,string,Base MQTT topic for reply-wait (server replies on REPLY_TOPIC/request_id),,false#\n" +
        "        WITH REPLY_TIMEOUT #ReplyTimeout,int,Seconds to wait for reply before HTTP 504 (default: 30),^[0-9]+$,false#\n" +
        "        WITH RESPONSE_ACTION #ResponseAction,string,LOT action to trigger when request arrives,,false#\n" +
        "        WITH HEADERS\n" +
        "            ADD #HeaderName,string,HTTP header name,,false# #HeaderValue,string,HTTP header value (supports placeholders),,false#\n" +
        "        WITH BODY #Body,string,Request body for POST/PUT (supports {payload} placeholders),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"REST API connector for HTTP client/server functionality with parameter replacement and CORS support.\"\n" +
        "        WITH CATEGORY \"HTTP\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/rest-api-routes\"";

    /// <summary>
    /// FORMAT's pattern contains escaped quotes, so the stored pattern is ^("CSV"|"JSON")$. The
    /// value must therefore include the double quotes: "CSV" with quotes matches, and bare CSV does
    /// not. STORAGE_DIR is unflagged. Per its text, a relative value such as machine_history
    /// resolves under &lt;data path&gt;/storage, while an absolute one is specific to one host.
    /// QUERY picks its mode by content: with a data key it stores, and without one it reads,
    /// applying filter, sort, skip, limit and projection and sending the matching rows as a JSON
    /// array to DESTINATION_TOPIC. MAX_RECORDS defaults to 10000 per file.
    /// </summary>
    private const string FILE_STORAGE_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the File Storage route,^[A-Za-z0-9_]+$,false# WITH TYPE FILE_STORAGE\n" +
        "    ADD FILE_STORAGE_CONFIG\n" +
        "        WITH STORAGE_DIR #StorageDir,string,Directory for the files. Use a relative path (e.g. machine_history): it resolves under the broker storage root (<data path>/storage) on every host. Absolute paths are host-specific; get_storage_locations reports where the broker can write,,false#\n" +
        "        WITH FORMAT #Format,string,File format: \"CSV\" or \"JSON\",^(\"CSV\"|\"JSON\")$,false#\n" +
        "        WITH FILE_PATTERN #FilePattern,string,File name pattern (e.g. {0}.json where {0} is table name),,false#\n" +
        "        WITH APPEND #Append,bool,Append to existing files (true/false),^(true|false)$,false#\n" +
        "        WITH DATE_FORMAT #DateFormat,string,Timestamp format (default: yyyy-MM-dd HH:mm:ss),,false#\n" +
        "        WITH CSV_DELIMITER #CSVDelimiter,string,CSV delimiter character (default: comma),,false#\n" +
        "        WITH INCLUDE_TIMESTAMP #IncludeTimestamp,bool,Auto-add timestamp field (true/false),^(true|false)$,false#\n" +
        "        WITH MAX_RECORDS #MaxRecords,int,Maximum records per file (default: 10000),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for file operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger file operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic for the result: the store status or (for a read) the matching rows as a JSON array,,false#\n" +
        "        WITH QUERY #Query,string,Store: CLEAN:{table: sensor_data; data: {value.json}}. Read on demand (no data key): CLEAN:{table: sensor_data; filter: {}; sort: {timestamp: -1}; limit: 100} - rows go to DESTINATION_TOPIC. filter takes a value or $eq $ne $gt $gte $lt $lte $in $nin $regex; also skip and projection: [field],,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"File Storage connector for persisting data to CSV or JSON files with automatic rotation.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/file-storage\"";

    /// <summary>
    /// Has no EVENT or MAPPING section, so a filled script holds only MCP_CONFIG, ROUTE_CONFIG and
    /// METADATA. All three config fields are flagged false and none has a pattern, so any text
    /// passes the format check. SERVER_COMMAND names the command to start, as in npx.
    /// SERVER_ARGUMENTS holds its arguments as a separated list with one token per item, so -y, a
    /// package name and a data path form three arguments. CLIENT_NAME falls back to the default
    /// identifier given in its text.
    /// </summary>
    private const string MCP_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MCP route,^[A-Za-z0-9_]+$,false# WITH TYPE MCP\n" +
        "    ADD MCP_CONFIG\n" +
        "        WITH SERVER_COMMAND #ServerCommand,string,MCP server command (e.g. npx),,false#\n" +
        "        WITH SERVER_ARGUMENTS #ServerArgs,string,Comma-separated arguments — each arg is a token (e.g. -y, @modelcontextprotocol/server-filesystem, /data),,false#\n" +
        "        WITH CLIENT_NAME #ClientName,string,MCP client identifier (default: CalrorelBroker),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MCP (Model Context Protocol) connector for AI tool integration and function calling.\"\n" +
        "        WITH CATEGORY \"AI Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/mcp-routes\"";

    /// <summary>
    /// MODEL is the only field flagged true. PROVIDER defaults to ollama and accepts ollama,
    /// openai, anthropic, gemini or compatible in lower case, and API_SURFACE auto resolves to
    /// responses for openai and to chat_completions for compatible. These are regular C# literals,
    /// so a pattern written with \\. becomes \. in the string, and any edit to a pattern must
    /// double its backslashes. TEMPERATURE's ^[0-2](\.[0-9]+)?$ matches 0.7 and 1.25 but not 3 or
    /// -0.5. Prices are per million tokens, so a price of 3 over 20000 input tokens costs 0.06. In
    /// the Ollama-only timeouts, 0 means off.
    /// </summary>
    private const string LLM_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the LLM route,^[A-Za-z0-9_]+$,false# WITH TYPE LLM\n" +
        "    ADD LLM_CONFIG\n" +
        "        WITH PROVIDER #Provider,string,LLM provider: ollama; openai; anthropic; gemini; compatible (default: ollama),^(ollama|openai|anthropic|gemini|compatible)$,false#\n" +
        "        WITH MODEL #Model,string,AI model name (e.g. llama3.2; gpt-4.1-mini; claude-sonnet-4-5; gemini-2.5-flash),,true#\n" +
        "        WITH BASE_URL #BaseUrl,string,Provider URL. Ollama defaults to http://localhost:11434; cloud providers use their own endpoint when omitted,,false#\n" +
        "        WITH API_KEY #ApiKey,string,API key for cloud providers. Use GET SECRET,,false#\n" +
        "        WITH API_SURFACE #ApiSurface,string,OpenAI API: auto; responses; chat_completions (default: auto = responses for openai; chat_completions for compatible),^(auto|responses|chat_completions)$,false#\n" +
        "        WITH REASONING_EFFORT #ReasoningEffort,string,Reasoning effort: none; low; medium; high; extra_high (default: medium for openai on responses; otherwise not sent),^(none|low|medium|high|extra_high)$,false#\n" +
        "        WITH TEMPERATURE #Temperature,double,Sampling temperature 0-2 (default: 0.7 on Ollama; unset on cloud providers),^[0-2](\\.[0-9]+)?$,false#\n" +
        "        WITH MAX_TOKENS #MaxTokens,int,Maximum tokens per completion (default: 2048),^[0-9]+$,false#\n" +
        "        WITH PRICE_INPUT #PriceInput,double,Price per million input tokens; enables cost reporting,^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "        WITH PRICE_OUTPUT #PriceOutput,double,Price per million output tokens; enables cost reporting,^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "        WITH SYSTEM_PROMPT #SystemPrompt,string,System prompt for CALL LLM (agents supply their own),,false#\n" +
        "        WITH CONTEXT_WINDOW #ContextWindow,int,Ollama only: fixed num_ctx in tokens (default: sized from each prompt),^[0-9]+$,false#\n" +
        "        WITH MAX_CONTEXT_WINDOW #MaxContextWindow,int,Ollama only: largest num_ctx the broker picks (default: 32768),^[0-9]+$,false#\n" +
        "        WITH FIRST_OUTPUT_TIMEOUT #FirstOutputTimeout,int,Ollama only: seconds to the first streamed output; 0 = off (default: 120),^[0-9]+$,false#\n" +
        "        WITH IDLE_TIMEOUT #IdleTimeout,int,Ollama only: longest gap in seconds between streamed chunks; 0 = off (default: 60),^[0-9]+$,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"LLM (Large Language Model) connector for Ollama; OpenAI; Anthropic; Gemini or an OpenAI-compatible endpoint. Used by CALL LLM and by DEFINE AGENT … USES LLM ROUTE.\"\n" +
        "        WITH CATEGORY \"AI Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/overview\"";

    /// <summary>
    /// MODE is flagged true, and like FORMAT in the FILE_STORAGE script its pattern includes double
    /// quotes. The value must be written "ENCODE" or "DECODE" with the quotes, so plain DECODE does
    /// not match. The config holds only SUPPORTED_FORMATS, which has no pattern. Per its text,
    /// SOURCE_TOPIC carries a base64 image or data. ANNOTATED_IMAGE_TOPIC applies to DECODE, where
    /// ENABLE_ANNOTATION asks for the decoded barcode to be drawn on the image, and event results
    /// go to DESTINATION_TOPIC.
    /// </summary>
    private const string BARCODE_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Barcode route,^[A-Za-z0-9_]+$,false# WITH TYPE BARCODE\n" +
        "    ADD BARCODE_CONFIG\n" +
        "        WITH SUPPORTED_FORMATS #SupportedFormats,string,Comma-separated barcode formats (e.g. QR_CODE; CODE_128; EAN_13),,false#\n" +
        "    ADD EVENT #EventName,string,Event name for barcode operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic with barcode image (base64) or data,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish barcode results,,false#\n" +
        "        WITH MODE #Mode,string,Operation mode: \"ENCODE\" or \"DECODE\",^(\"ENCODE\"|\"DECODE\")$,true#\n" +
        "        WITH ENABLE_ANNOTATION #EnableAnnotation,bool,Annotate decoded barcode on image (true/false),^(true|false)$,false#\n" +
        "        WITH ANNOTATED_IMAGE_TOPIC #AnnotatedTopic,string,Topic to publish annotated image (for DECODE mode),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Barcode connector for encoding/decoding barcodes (QR; Code128; EAN; etc.) with image annotation support.\"\n" +
        "        WITH CATEGORY \"Media Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/media-routes\"";

    /// <summary>
    /// DESTINATION_TOPIC sits in VIDEO_INPUT_CONFIG and receives the frames. The EVENT has no
    /// destination and only takes control commands on its SOURCE_TOPIC: START, STOP or CAPTURE with
    /// a duration. SOURCE accepts an RTSP or HTTP URL, webcam:N, a Windows device after video=, or
    /// a file path. Its text warns against WITH FORMAT, a reserved keyword, since frames are always
    /// JPEG. FRAME_RATE's pattern checks only for digits, with the 1-60 range stated in text, and
    /// WIDTH, HEIGHT and QUALITY have no pattern. QUALITY is an MJPEG quantizer from 1 to 31, where
    /// lower values mean more detail and larger frames.
    /// </summary>
    private const string VIDEO_INPUT_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Video Input route,^[A-Za-z0-9_]+$,false# WITH TYPE VIDEO_INPUT\n" +
        "    ADD VIDEO_INPUT_CONFIG\n" +
        "        WITH SOURCE #Source,string,Video source: RTSP/HTTP URL; webcam:N (macOS/Linux); video=Device Name (Windows); or file path. Frames are always JPEG — do not use WITH FORMAT (reserved keyword).,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish video frames,,false#\n" +
        "        WITH FRAME_RATE #FrameRate,int,Frame rate for capture (1-60 fps),^[0-9]+$,false#\n" +
        "        WITH WIDTH #Width,int,Frame width in pixels,,false#\n" +
        "        WITH HEIGHT #Height,int,Frame height in pixels,,false#\n" +
        "        WITH QUALITY #Quality,int,FFmpeg MJPEG quantizer (1-31): lower values retain more detail but create larger MQTT frames; start with 5,,false#\n" +
        "    ADD EVENT #EventName,string,Event name for video control,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to control video capture,,false#\n" +
        "        WITH QUERY #Query,string,Control command: START; STOP; or CAPTURE <duration>,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Video Input connector for capturing video frames from RTSP streams; webcams; or files using FFmpeg.\"\n" +
        "        WITH CATEGORY \"Media Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/media-routes\"";

    /// <summary>
    /// Chunks are raw 16-bit PCM, so chunk size follows from three fields. With the defaults of
    /// 16000 Hz, one channel and 100 ms, each chunk holds 16000 × 0.1 = 1600 samples, or 3200
    /// bytes. Two channels at 48000 Hz and 20 ms give 960 samples × 2 channels × 2 bytes = 3840
    /// bytes. CHANNELS' pattern ^[12]$ admits only 1 or 2. SOURCE forms include mic:N, audio= on
    /// Windows, anullsrc, tone:440 or a file path, and WITH FORMAT must not be used. The event
    /// takes only START, STOP or CAPTURE commands.
    /// </summary>
    private const string AUDIO_INPUT_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Audio Input route,^[A-Za-z0-9_]+$,false# WITH TYPE AUDIO_INPUT\n" +
        "    ADD AUDIO_INPUT_CONFIG\n" +
        "        WITH SOURCE #Source,string,Audio source: mic:N (macOS/Linux); audio=Device Name (Windows); anullsrc; tone:440; or file path. Chunks are always 16-bit PCM — do not use WITH FORMAT (reserved keyword).,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish raw PCM chunks,,false#\n" +
        "        WITH SAMPLE_RATE #SampleRate,int,Capture sample rate in Hz (default: 16000),^[0-9]+$,false#\n" +
        "        WITH CHANNELS #Channels,int,Channel count: 1 (mono) or 2 (stereo) (default: 1),^[12]$,false#\n" +
        "        WITH CHUNK_MS #ChunkMs,int,PCM chunk duration in milliseconds (default: 100),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for audio control,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to control audio capture,,false#\n" +
        "        WITH QUERY #Query,string,Control command: START; STOP; or CAPTURE <duration>,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Audio Input connector for capturing microphone or file PCM with FFmpeg and publishing raw 16-bit chunks to MQTT.\"\n" +
        "        WITH CATEGORY \"Media Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/media-routes\"";

    /// <summary>
    /// Reverses the video input layout. SOURCE_TOPIC, where base64 frames arrive, sits in
    /// VIDEO_OUTPUT_CONFIG, and the EVENT has only a QUERY of START or STOP and no topics of its
    /// own. OUTPUT_PATH is the one field flagged true and, per its text, holds a path or a port for
    /// streaming. OUTPUT_PROTOCOL's pattern takes only upper-case HTTP, RTSP, UDP or TCP, so
    /// lowercase http fails. No field here states a default in its text, so a fill that leaves
    /// OUTPUT_PROTOCOL empty gets no hint from this script.
    /// </summary>
    private const string VIDEO_OUTPUT_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Video Output route,^[A-Za-z0-9_]+$,false# WITH TYPE VIDEO_OUTPUT\n" +
        "    ADD VIDEO_OUTPUT_CONFIG\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic with video frames (base64),,false#\n" +
        "        WITH OUTPUT_PROTOCOL #Protocol,string,Output protocol: HTTP; RTSP; UDP; TCP,^(HTTP|RTSP|UDP|TCP)$,false#\n" +
        "        WITH OUTPUT_PATH #OutputPath,string,Output path or port for streaming,,true#\n" +
        "    ADD EVENT #EventName,string,Event name for video streaming control,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH QUERY #Query,string,Control command: START or STOP,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Video Output connector for streaming video frames from MQTT to HTTP/RTSP endpoints.\"\n" +
        "        WITH CATEGORY \"Media Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/media-routes\"";

    /// <summary>
    /// Nesting has three levels: MAPPING at four spaces, its ADD TAG at eight, and the tag's WITH
    /// lines at twelve. Per the text, a mapping with SOURCE_TOPIC plant/line1 and a tag Pressure
    /// publishes to plant/line1/Pressure. CONNECTION_TYPE's pattern ^"TCP"$ requires the quotes.
    /// SCALING and DEADBAND patterns have no minus sign, while OFFSET, MIN_VALUE and MAX_VALUE
    /// allow one, so -1.5 fits OFFSET but not SCALING. Under WRITE_LIMIT, a write of 120 with
    /// MAX_VALUE 100 is refused by REJECT, the default, and sent as 100 by CLAMP. BYTE_ORDER and
    /// WORD_ORDER each accept six spellings.
    /// </summary>
    private const string MODBUS_TCP_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MODBUS TCP route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_TCP\n" +
        "    ADD MODBUS_CONFIG\n" +
        "        WITH CONNECTION_TYPE #ConnType,string,Connection type: \"TCP\",^\"TCP\"$,false#\n" +
        "        WITH IP #IP,string,MODBUS TCP server IP address,,true#\n" +
        "        WITH PORT #Port,int,MODBUS TCP port (default: 502),^[0-9]+$,false#\n" +
        "        WITH SLAVE_ID #SlaveId,int,MODBUS slave/unit ID (1-247),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 1000),^[0-9]+$,false#\n" +
        "        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 1000),^[0-9]+$,false#\n" +
        "        WITH RETRY_COUNT #RetryCount,int,Number of retry attempts (default: 3),^[0-9]+$,false#\n" +
        "        WITH RETRY_DELAY #RetryDelay,int,Delay between retries in milliseconds (default: 100),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand MODBUS operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger MODBUS operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish MODBUS results,,false#\n" +
        "        WITH QUERY #Query,string,MODBUS operation in JSON format (e.g. {operation: READ_HOLDING_REGISTERS; start_address: 0; count: 10}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,MODBUS read operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Register/coil address (numeric value),,false#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,false#\n" +
        "            WITH BIT_ADDRESS #BitAddress,int,Bit offset within register for BOOL (0-15),^[0-9]{1,2}$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; FLOAT; DOUBLE,^(BOOL|BIT|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH WORD_ORDER #WordOrder,string,Word order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MODBUS TCP connector for reading/writing MODBUS registers and coils over TCP/IP with TAG-based polling and automatic batch optimization.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/modbus-tcp\"";

    /// <summary>
    /// Has the same EVENT and MAPPING/TAG blocks as the MODBUS_TCP script, but its config swaps
    /// network keys for serial ones. CONNECTION_TYPE here is ^SERIAL$ with no quotes, unlike the
    /// quoted TCP form, and its text calls it optional because the TYPE already implies serial.
    /// DATA_BITS takes only 7 or 8, PARITY takes NONE, ODD, EVEN, MARK or SPACE, and STOP_BITS
    /// takes ONE, TWO or ONEPOINTFIVE, all in upper case. There is no CONNECTION_TIMEOUT line.
    /// READ_TIMEOUT and WRITE_TIMEOUT default to 1000 ms, with RETRY_COUNT 3 and RETRY_DELAY 100
    /// ms.
    /// </summary>
    private const string MODBUS_SERIAL_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the MODBUS Serial route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_SERIAL\n" +
        "    ADD MODBUS_CONFIG\n" +
        "        WITH CONNECTION_TYPE #ConnType,string,Connection type: SERIAL (optional; MODBUS_SERIAL implies it),^SERIAL$,false#\n" +
        "        WITH COM_PORT #ComPort,string,Serial port name (e.g. COM1; /dev/ttyUSB0),,false#\n" +
        "        WITH BAUD_RATE #BaudRate,int,Baud rate (e.g. 9600; 19200; 115200),^[0-9]+$,false#\n" +
        "        WITH PARITY #Parity,string,Parity: NONE; ODD; EVEN; MARK; SPACE,^(NONE|ODD|EVEN|MARK|SPACE)$,false#\n" +
        "        WITH DATA_BITS #DataBits,int,Data bits: 7 or 8,^[78]$,false#\n" +
        "        WITH STOP_BITS #StopBits,string,Stop bits: ONE; TWO; ONEPOINTFIVE,^(ONE|TWO|ONEPOINTFIVE)$,false#\n" +
        "        WITH SLAVE_ID #SlaveId,int,MODBUS slave/unit ID (1-247),^[0-9]+$,false#\n" +
        "        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 1000),^[0-9]+$,false#\n" +
        "        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 1000),^[0-9]+$,false#\n" +
        "        WITH RETRY_COUNT #RetryCount,int,Number of retry attempts (default: 3),^[0-9]+$,false#\n" +
        "        WITH RETRY_DELAY #RetryDelay,int,Delay between retries in milliseconds (default: 100),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand MODBUS operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger MODBUS operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish MODBUS results,,false#\n" +
        "        WITH QUERY #Query,string,MODBUS operation in JSON format (e.g. {operation: READ_HOLDING_REGISTERS; start_address: 0; count: 10}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,MODBUS read operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Register/coil address (numeric value),,false#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,false#\n" +
        "            WITH BIT_ADDRESS #BitAddress,int,Bit offset within register for BOOL (0-15),^[0-9]{1,2}$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; FLOAT; DOUBLE,^(BOOL|BIT|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH WORD_ORDER #WordOrder,string,Word order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"MODBUS Serial (RTU) connector for reading/writing MODBUS registers and coils over RS-232/RS-485 with TAG-based polling and automatic batch optimization.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/modbus-serial\"";

    /// <summary>
    /// Here the broker answers as a Modbus slave, so data flows the other way. MQTT messages on
    /// source_topic/tag_name set a register, and master writes to WRITABLE HOLDING_REGISTER or COIL
    /// tags publish to DESTINATION_TOPIC. ADDRESS and ADDRESS_TYPE are flagged true. With
    /// ONE_BASED_ADDRESSES true, address 1 is PDU register 0, so 40 maps to 39. STRING LENGTH uses
    /// two bytes per register: the 40-byte default needs 20 registers, 41 bytes need ceil(41/2) =
    /// 21, and the 123-register cap allows at most 246 bytes. PERSISTENCE exists at route and tag
    /// level, and the tag value overrides the route.
    /// </summary>
    private const string MODBUS_SERVER_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Modbus server route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_SERVER\n" +
        "    ADD MODBUS_SERVER_CONFIG\n" +
        "        WITH CONNECTION_TYPE #ConnType,string,Transport: TCP (default) or SERIAL (RTU; experimental),^(TCP|SERIAL)$,false#\n" +
        "        WITH HOST #Host,string,[TCP] Bind interface to listen on (default: 0.0.0.0 = all interfaces),,false#\n" +
        "        WITH PORT #Port,int,[TCP] TCP port to listen on (default: 502),^[0-9]+$,false#\n" +
        "        WITH MAX_CONNECTIONS #MaxConnections,int,[TCP] Best-effort soft cap on concurrent master connections (default: 64),^[0-9]+$,false#\n" +
        "        WITH COM_PORT #ComPort,string,[SERIAL] Serial port name (e.g. COM1; /dev/ttyUSB0),,false#\n" +
        "        WITH BAUD_RATE #BaudRate,int,[SERIAL] Baud rate (e.g. 9600; 19200; 115200),^[0-9]+$,false#\n" +
        "        WITH PARITY #Parity,string,[SERIAL] Parity: NONE; ODD; EVEN; MARK; SPACE,^(NONE|ODD|EVEN|MARK|SPACE)$,false#\n" +
        "        WITH DATA_BITS #DataBits,int,[SERIAL] Data bits: 7 or 8,^[78]$,false#\n" +
        "        WITH STOP_BITS #StopBits,string,[SERIAL] Stop bits: ONE; TWO; ONEPOINTFIVE,^(ONE|TWO|ONEPOINTFIVE)$,false#\n" +
        "        WITH UNIT_ID #UnitId,int,Modbus unit ID the broker answers as (1-247; default: 1),^[0-9]+$,false#\n" +
        "        WITH ONE_BASED_ADDRESSES #OneBasedAddresses,bool,Treat plain numeric tag addresses as one-based (address 1 = PDU register 0; default: false),^(true|false)$,false#\n" +
        "        WITH PERSISTENCE #Persistence,string,Persist served values across restarts; master writes (HOLDING/COIL) recover authoritatively; INPUT/DISCRETE recover from live MQTT (default: false),^(true|false)$,false#\n" +
        "    ADD MAPPING #MappingName,string,Maps MQTT topics to Modbus registers/coils (one address per tag),^[A-Za-z0-9_]+$,false#\n" +
        "        WITH EVERY #SyncInterval,string,register->MQTT sync cadence (e.g. 500 MILLISECONDS; 1 SECOND; default 1000 ms),,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic; each tag binds to source_topic/tag_name (MQTT sets the register),,false#\n" +
        "        ADD TAG #TagName,string,Tag name (also the default topic leaf under SOURCE_TOPIC),^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Modbus register/coil address (0-65535),^[0-9]+$,true#\n" +
        "            WITH ADDRESS_TYPE #AddressType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,true#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; INT64; UINT64; FLOAT; DOUBLE; STRING,^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (2 bytes/register; registers = ceil(size/2)). Default 40 bytes (20 registers). Must resolve to <= 123 registers (FC16 write cap; <= 246 bytes). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,Explicit MQTT topic that sets this register (overrides mapping base),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow masters to write this address; writes publish to DESTINATION_TOPIC (HOLDING_REGISTER/COIL only),^(true|false)$,false#\n" +
        "            WITH DESTINATION_TOPIC #DestinationTopic,string,Topic to publish to when a master writes this address (writable tags),,false#\n" +
        "            WITH BYTE_ORDER #ByteOrder,string,Byte order for multi-byte types (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH WORD_ORDER #WordOrder,string,Word order for 32/64-bit types (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Decimal places for FLOAT/DOUBLE publishes (default: 2),^[0-9]+$,false#\n" +
        "            WITH PERSISTENCE #TagPersistence,string,Per-tag override of the route persistence default (true=force persist; false=never persist),^(true|false)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Modbus Server connector: the broker hosts a Modbus TCP slave exposing MQTT topics as registers/coils for external Modbus masters (SCADA/HMI/PLC). MQTT publishes set registers to SOURCE_TOPIC; master writes to WRITABLE addresses publish to DESTINATION_TOPIC.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/modbus-server\"";

    /// <summary>
    /// CPU_TYPE accepts both S71200 and S7-1200 style names. Per its text, SLOT's default depends
    /// on the CPU: 1 for 1200/1500 and 2 for 300. ARRAY_ELEMENT_TYPE and ARRAY_SIZE are described
    /// as required for ARRAY and are flagged false, as are other fields that are needed only in
    /// some cases. STRUCT_FIELD_DEFINITIONS takes name:offset:type:size items separated by commas,
    /// such as temp:0:REAL:4,count:4:INT:2 for a REAL at byte 0 and an INT at byte 4. WRITABLE is
    /// typed bool here rather than string, and BYTE_ORDER accepts four spellings.
    /// </summary>
    private const string SIEMENS_S7_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Siemens S7 route,^[A-Za-z0-9_]+$,false# WITH TYPE SIEMENS_S7\n" +
        "    ADD S7_CONFIG\n" +
        "        WITH IP #IP,string,S7 PLC IP address,,true#\n" +
        "        WITH CPU_TYPE #CpuType,string,CPU type: S7200; S7300; S7400; S71200; S71500,^(S7200|S7300|S7400|S71200|S71500|S7-1200|S7-1500)$,false#\n" +
        "        WITH RACK #Rack,int,PLC Rack number (default: 0),^[0-9]+$,false#\n" +
        "        WITH SLOT #Slot,int,PLC Slot number (default: 1 for S7-1200/1500; 2 for S7-300),^[0-9]+$,false#\n" +
        "        WITH PORT #Port,int,TCP port for S7 connection (default: 102),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_TYPE #ConnType,string,Connection type: PG; OP; S7BASIC (default: PG),^(PG|OP|S7BASIC|S7_BASIC)$,false#\n" +
        "        WITH RETRY_ATTEMPTS #RetryAttempts,int,Number of retry attempts (default: 3),^[0-9]+$,false#\n" +
        "        WITH RETRY_TIME_SECONDS #RetryTime,int,Seconds to wait between retries (default: 5),^[0-9]+$,false#\n" +
        "        WITH REFRESH_TIME_MS #RefreshTime,int,Refresh time in milliseconds (default: 1000),^[0-9]+$,false#\n" +
        "        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand S7 operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger S7 operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish S7 results,,false#\n" +
        "        WITH QUERY #Query,string,S7 operation in JSON format (e.g. {operation: READ; address: DB1.DBW0; data_type: WORD; count: 10}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy mode),,false#\n" +
        "        WITH QUERY #Query,string,S7 read operation in JSON format (legacy mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 1 SECOND; 500 MILLISECONDS),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,S7 address (e.g. DB1.DBW100; M0.0; I0.0; Q0.0),,false#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type: DATABLOCK; MEMORY; INPUT; OUTPUT; TIMER; COUNTER,,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOL; BYTE; SINT; USINT; WORD; INT; UINT; DWORD; DINT; UDINT; LWORD; LINT; ULINT; REAL; FLOAT; LREAL; DOUBLE; STRING; CHAR; WCHAR; TIME; DATE; TOD; DTL; DATETIME; ARRAY; STRUCT,^(BOOL|BIT|BYTE|SINT|USINT|WORD|INT|UINT|UINT16|INT16|DWORD|DINT|UDINT|INT32|UINT32|LWORD|LINT|ULINT|INT64|UINT64|REAL|FLOAT|LREAL|DOUBLE|STRING|CHAR|WCHAR|TIME|DATE|TOD|DTL|DATETIME|DATE_AND_TIME|ARRAY|STRUCT)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|STRING|STRUCT)$,false#\n" +
        "            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#\n" +
        "            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#\n" +
        "            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH WRITABLE #Writable,bool,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN)$,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Siemens S7 PLC connector for reading/writing S7-200/300/400/1200/1500 PLCs with TAG-based polling and automatic batch optimization.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/siemens-s7\"";

    /// <summary>
    /// Uses HOST rather than SERVER, with no pattern on it, so the format check does not reject any
    /// host text. DATABASE names the default schema for events and STORE IN, defaults to doc and is
    /// flagged false, whereas DATABASE is flagged true in the SQL scripts. Timeouts differ from
    /// those scripts: CONNECTION_TIMEOUT defaults to 15 s, and COMMAND_TIMEOUT 0 waits forever.
    /// TRUST_SERVER_CERTIFICATE applies only together with USE_SSL, which defaults to false. The
    /// port default of 5432 matches the POSTGRESQL script.
    /// </summary>
    private const string CRATEDB_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the CrateDB route,^[A-Za-z0-9_]+$,false# WITH TYPE CRATEDB\n" +
        "    ADD CRATEDB_CONFIG\n" +
        "        WITH HOST #Host,string,CrateDB server hostname or IP address,,true#\n" +
        "        WITH PORT #Port,int,CrateDB port (default: 5432),^[0-9]+$,false#\n" +
        "        WITH DATABASE #Database,string,Default schema for events and STORE IN (default: doc),^[A-Za-z0-9_]+$,false#\n" +
        "        WITH USERNAME #Username,string,Database username,,true#\n" +
        "        WITH PASSWORD #Password,string,Database password,,true#\n" +
        "        WITH USE_SSL #UseSSL,bool,Connect with TLS (true/false; default: false),^(true|false)$,false#\n" +
        "        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,With USE_SSL: require TLS without validating the certificate (true/false),^(true|false)$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Seconds to wait for a connection (default: 15),^[0-9]+$,false#\n" +
        "        WITH COMMAND_TIMEOUT #CmdTimeout,int,Seconds to wait for a query (default: 30; 0 waits forever),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results (required with EVERY),,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"CrateDB connector for storing and querying time-series data in CrateDB distributed database.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/cratedb\"";

    private const string ETHERNETIP_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the EtherNet/IP route,^[A-Za-z0-9_]+$,false# WITH TYPE ETHERNETIP\n" +
        "    ADD ETHERNETIP_CONFIG\n" +
        "        WITH IP #IP,string,EtherNet/IP device IP address,,true#\n" +
        "        WITH PORT #Port,int,EtherNet/IP port (default: 44818),^[0-9]+$,false#\n" +
        "        WITH POLLING_MS #PollingMs,int,Polling interval in milliseconds (default: 750),^[0-9]+$,false#\n" +
        "        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "        WITH READ_WRITE_TIMEOUT #RWTimeout,int,Read/Write timeout in milliseconds (default: 3000),^[0-9]+$,false#\n" +
        "        WITH RETRY_ATTEMPTS #RetryAttempts,int,Number of retry attempts (default: 3),^[0-9]+$,false#\n" +
        "        WITH RETRY_TIME_SECONDS #RetryTime,int,Retry delay in seconds (default: 5),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand EtherNet/IP operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger EtherNet/IP operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish EtherNet/IP results,,false#\n" +
        "        WITH QUERY #Query,string,EtherNet/IP operation in JSON format (e.g. {operation: READ; address: 100.1.1.1; data_type: INT32}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,EtherNet/IP read operation in JSON format (legacy query mode),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,EtherNet/IP CIP address (ClassID.InstanceID.AttributeID.AttributeIndex),,true#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type (for compatibility),,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOLEAN; BOOL; BYTE; USINT; SINT; INT16; INT; UINT16; UINT; WORD; INT32; DINT; UINT32; UDINT; DWORD; INT64; LINT; UINT64; ULINT; LWORD; FLOAT32; REAL; FLOAT; FLOAT64; LREAL; DOUBLE; CHAR; WCHAR; TIME; DATE; TOD; ASCII; STRING; ARRAY; STRUCT,^(BOOLEAN|BOOL|BYTE|USINT|SINT|INT16|INT|UINT16|UINT|WORD|INT32|DINT|UINT32|UDINT|DWORD|INT64|LINT|UINT64|ULINT|LWORD|FLOAT32|REAL|FLOAT|FLOAT64|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|ASCII|STRING|ARRAY|STRUCT)$,true#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|DOUBLE|STRING|STRUCT)$,false#\n" +
        "            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#\n" +
        "            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#\n" +
        "            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH LENGTH #Length,int,Bytes to take from the primary CIP attribute starting at AttributeIndex (default: 1 in join mode; type-driven otherwise). For STRING tags this is the max string size in bytes. Alias: STRING_SIZE. Maps to the legacy asset's Length field.,^[0-9]+$,false#\n" +
        "            WITH BIT_ADDRESS #BitAddress,int,Bit position to extract from the underlying word (0-based; e.g. 5 selects bit 5 of a UINT16). Alias: BIT (matches the legacy asset field name),^[0-9]+$,false#\n" +
        "            WITH ENABLE_JOIN_ATTRIBUTE #EnableJoinAttribute,string,When true; perform a second CIP read against the JOIN_* attribute and concatenate it onto the primary read,^(true|false)$,false#\n" +
        "            WITH JOIN_CLASS_ID #JoinClassId,int,CIP Class ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#\n" +
        "            WITH JOIN_INSTANCE_ID #JoinInstanceId,int,CIP Instance ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#\n" +
        "            WITH JOIN_ATTRIBUTE_ID #JoinAttributeId,int,CIP Attribute ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#\n" +
        "            WITH JOIN_INDEX #JoinIndex,int,Byte offset within the joined CIP attribute response where the joined slice starts (default: 0),^[0-9]+$,false#\n" +
        "            WITH JOIN_LENGTH #JoinLength,int,Number of bytes to take from the joined attribute starting at JOIN_INDEX (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"EtherNet/IP connector for communication with Allen-Bradley PLCs and other CIP-compatible devices using explicit messaging.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/ethernetip\"";

    /// <summary>
    /// AUTH_MODE, SECURITY_POLICY and MESSAGE_SECURITY are integer codes whose patterns, ^[0-2]$
    /// and ^[0-5]$, admit exactly one digit, with each code's meaning listed in its text. USERNAME
    /// and PASSWORD apply only when AUTH_MODE is 1. SESSION_TIMEOUT should be at least five times
    /// KEEP_ALIVE_INTERVAL: the defaults of 60000 and 5000 give twelve times, and a 15000 ms
    /// keep-alive calls for 75000 ms or more. With USE_BROWSE_PATH true, every tag ADDRESS is read
    /// as a path such as Aliases/MyNode under BROWSE_ROOT_PATH (default Objects) instead of a
    /// NodeId.
    /// </summary>
    private const string OPCUA_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the OPC UA route,^[A-Za-z0-9_]+$,false# WITH TYPE OPCUA\n" +
        "    ADD OPCUA_CONFIG\n" +
        "        WITH ENDPOINT_URL #EndpointUrl,string,OPC UA server endpoint URL (e.g. opc.tcp://localhost:4840),,true#\n" +
        "        WITH AUTO_ACCEPT_UNTRUSTED_CERTIFICATES #AutoAccept,bool,Auto-accept untrusted certificates (true/false),^(true|false)$,false#\n" +
        "        WITH SUPPRESS_NONCE_VALIDATION_ERRORS #SuppressNonce,bool,Suppress nonce validation errors (true/false),^(true|false)$,false#\n" +
        "        WITH AUTH_MODE #AuthMode,int,Authentication mode: 0=Anonymous; 1=UserPassword; 2=Certificate,^[0-2]$,false#\n" +
        "        WITH USE_SECURITY #UseSecurity,bool,Enable security (true/false),^(true|false)$,false#\n" +
        "        WITH SECURITY_POLICY #SecurityPolicy,int,Security policy: 0=None; 1=Basic128Rsa15; 2=Basic256; 3=Basic256Sha256; 4=Aes128_Sha256_RsaOaep; 5=Aes256_Sha256_RsaPss,^[0-5]$,false#\n" +
        "        WITH MESSAGE_SECURITY #MessageSecurity,int,Message security: 0=None; 1=Sign; 2=SignAndEncrypt,^[0-2]$,false#\n" +
        "        WITH USERNAME #User,string,Username for authentication (if AUTH_MODE=1),,false#\n" +
        "        WITH PASSWORD #Password,string,Password for authentication (if AUTH_MODE=1),,false#\n" +
        "        WITH PKI_DIR #PkiDir,string,PKI directory for own/issuer/trusted/rejected certificate stores (default: OPC Foundation standard location); mount it in Docker so the certificate and trusted server certs survive restarts,,false#\n" +
        "        WITH CLIENT_CERT_PATH #ClientCertPath,string,Path to a user-supplied client certificate (.pfx/.p12 or PEM) used as the application instance certificate and the AUTH_MODE=2 identity; must carry an application URI SAN. Empty = auto-generate self-signed,,false#\n" +
        "        WITH CLIENT_KEY_PATH #ClientKeyPath,string,Optional separate PEM private-key file when CLIENT_CERT_PATH is a PEM without an inline key,,false#\n" +
        "        WITH CLIENT_CERT_PASSWORD #ClientCertPassword,string,Passphrase for the client private key (use GET SECRET),,false#\n" +
        "        WITH TIMEOUT #Timeout,int,Per-operation timeout in milliseconds (default: 90000),^[0-9]+$,false#\n" +
        "        WITH SESSION_TIMEOUT #SessionTimeout,int,OPC UA session lifetime in milliseconds (default: 60000; should be >= 5x KEEP_ALIVE_INTERVAL),^[0-9]+$,false#\n" +
        "        WITH KEEP_ALIVE_INTERVAL #KeepAliveInterval,int,OPC UA keep-alive ping interval in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "        WITH USE_BROWSE_PATH #UseBrowsePath,bool,Enable BrowsePath mode - treat all TAG addresses as browse paths (e.g. Aliases/MyNode) instead of NodeIds,^(true|false)$,false#\n" +
        "        WITH BROWSE_ROOT_PATH #BrowseRootPath,string,Root path for browsing when USE_BROWSE_PATH is enabled (default: Objects),,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand OPC UA operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger OPC UA operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish OPC UA results,,false#\n" +
        "        WITH QUERY #Query,string,OPC UA operation in JSON format (e.g. {operation: READ; node_id: ns=2;i=2; data_type: INT32}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,OPC UA read operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,OPC UA NodeId (e.g. ns=2;s=MyVariable or ns=2;i=1234),,false#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type (for compatibility; not used in OPC UA),,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type: BOOLEAN; BOOL; SBYTE; SINT; BYTE; USINT; INT16; INT; WORD; UINT16; UINT; INT32; DINT; UINT32; UDINT; DWORD; INT64; LINT; UINT64; ULINT; LWORD; FLOAT; FLOAT32; REAL; DOUBLE; FLOAT64; LREAL; CHAR; WCHAR; TIME; DATE; TOD; STRING,^(BOOLEAN|BOOL|SBYTE|SINT|BYTE|USINT|INT16|INT|WORD|UINT16|UINT|INT32|DINT|UINT32|UDINT|DWORD|INT64|LINT|UINT64|ULINT|LWORD|FLOAT|FLOAT32|REAL|DOUBLE|FLOAT64|LREAL|CHAR|WCHAR|TIME|DATE|TOD|STRING)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH IS_ARRAY #IsArray,bool,Indicates if the value is an array (true/false; default: false),^(true|false)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"OPC UA connector for reading/writing OPC UA servers with TAG-based polling and comprehensive security options.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/opcua\"";

    /// <summary>
    /// Each tag becomes node ns=2;s=root_folder/tag_name unless ADDRESS is set, so ROOT_FOLDER
    /// Line1 and tag Temp give ns=2;s=Line1/Temp, bound to source_topic/Temp. Unlike the
    /// MODBUS_SERVER script, client writes publish back to the tag's SOURCE_TOPIC, and a write to
    /// one STRUCT field republishes the whole merged object. MESSAGE_SECURITY 1 or 2 needs
    /// SECURITY_POLICY 1 or higher. ALLOW_ANONYMOUS false needs USERNAME and PASSWORD or
    /// ALLOW_CERTIFICATE_AUTH. ADVERTISED_HOST takes a bare host with no scheme, port or path.
    /// ARRAY_SIZE 0 means unbounded, and MIN_VALUE and MAX_VALUE clamp client writes.
    /// </summary>
    private const string OPCUA_SERVER_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the OPC UA server route,^[A-Za-z0-9_]+$,false# WITH TYPE OPCUA_SERVER\n" +
        "    ADD OPCUA_SERVER_CONFIG\n" +
        "        WITH SERVER_PORT #ServerPort,int,TCP port the hosted OPC UA server listens on (default: 4840),^[0-9]+$,false#\n" +
        "        WITH ENDPOINT_PATH #EndpointPath,string,Optional path appended to the server base address (e.g. /calrorel),,false#\n" +
        "        WITH ADVERTISED_HOST #AdvertisedHost,string,Host name or address the server tells clients to connect to (default: the machine host name). Set it when clients reach the server through a Service or load balancer. Host only: no opc.tcp://, port or path,,false#\n" +
        "        WITH APPLICATION_NAME #AppName,string,OPC UA application name; also the certificate CN (default: CalrorelBroker_OpcUaServer),,false#\n" +
        "        WITH APPLICATION_URI #AppUri,string,OPC UA application URI; must match the certificate SAN URI (default: urn:hostname:Calrorel:RouteName),,false#\n" +
        "        WITH NAMESPACE_URI #NamespaceUri,string,Namespace URI for exposed nodes (default: urn:calrorel:opcua:RouteName),,false#\n" +
        "        WITH ROOT_FOLDER #RootFolder,string,Root folder under Objects holding all route nodes (default: route name),,false#\n" +
        "        WITH PKI_DIR #PkiDir,string,PKI directory for own/issuer/trusted/rejected certificate stores (default: OPC Foundation standard location),,false#\n" +
        "        WITH USE_SECURITY #UseSecurity,bool,Offer a signed/encrypted endpoint (true/false),^(true|false)$,false#\n" +
        "        WITH SECURITY_POLICY #SecurityPolicy,int,Security policy offered: 0=None; 1=Basic128Rsa15; 2=Basic256; 3=Basic256Sha256; 4=Aes128_Sha256_RsaOaep; 5=Aes256_Sha256_RsaPss,^[0-5]$,false#\n" +
        "        WITH MESSAGE_SECURITY #MessageSecurity,int,Message security offered: 0=None; 1=Sign; 2=SignAndEncrypt (requires SECURITY_POLICY>=1),^[0-2]$,false#\n" +
        "        WITH ALLOW_ANONYMOUS #AllowAnonymous,bool,Offer anonymous login (default: true; if false set USERNAME/PASSWORD or ALLOW_CERTIFICATE_AUTH),^(true|false)$,false#\n" +
        "        WITH USERNAME #User,string,Username for username/password login (use GET ENV/GET SECRET),,false#\n" +
        "        WITH PASSWORD #Password,string,Password for username/password login (use GET ENV/GET SECRET),,false#\n" +
        "        WITH ALLOW_CERTIFICATE_AUTH #AllowCertAuth,bool,Offer X.509 certificate user authentication (default: false),^(true|false)$,false#\n" +
        "        WITH ALLOW_NO_SECURITY #AllowNoSecurity,bool,When USE_SECURITY is true also offer a None/None endpoint for testing (default: false),^(true|false)$,false#\n" +
        "        WITH AUTO_ACCEPT_UNTRUSTED_CERTIFICATES #AutoAccept,bool,Auto-trust connecting client certificates (otherwise rejected; default: false),^(true|false)$,false#\n" +
        "        WITH PERSISTENCE #Persistence,string,Persist served node values across restarts; client-writable nodes recover authoritatively; MQTT-fed nodes recover from live MQTT (default: false),^(true|false)$,false#\n" +
        "    ADD MAPPING #MappingName,string,Maps a base MQTT topic to OPC UA nodes (one node per tag),^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic; each tag binds to source_topic/tag_name (MQTT sets the node; writable nodes publish back here),,false#\n" +
        "        ADD TAG #TagName,string,Node name (becomes ns=2;s=root_folder/tag_name unless ADDRESS is set),^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Optional explicit OPC UA NodeId string identifier (default: root_folder/tag_name),,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Node data type: BOOL; INT16; UINT16; INT32; UINT32; INT64; UINT64; FLOAT; DOUBLE; STRING; ARRAY (one-dimension); STRUCT (modeled object),^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING|ARRAY|STRUCT)$,false#\n" +
        "            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Element type for ARRAY nodes,^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#\n" +
        "            WITH ARRAY_SIZE #ArraySize,int,Number of elements for ARRAY nodes (0 = unbounded),^[0-9]+$,false#\n" +
        "            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct fields (name:type; comma-separated) for STRUCT nodes; one child variable per field bound by name to a JSON sub-key. The binary name:offset:type:size form is also accepted (offset/size ignored),,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,Explicit MQTT topic bound to this node (overrides mapping base),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow OPC UA clients to write this node (writes publish to SOURCE_TOPIC; ARRAY and STRUCT supported — a STRUCT field write republishes the merged object),^(true|false)$,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Decimal places for FLOAT/DOUBLE node-write publishes (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Clamp minimum applied to client writes,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Clamp maximum applied to client writes,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PERSISTENCE #TagPersistence,string,Per-tag override of the route persistence default (true=force persist; false=never persist),^(true|false)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Node description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"OPC UA Server connector: hosts an OPC UA server exposing MQTT topics as nodes for external SCADA/PLC clients, with bidirectional bindings, wildcard dynamic nodes, and full security.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/opcua-server\"";

    /// <summary>
    /// The config fields flagged true are TARGET_NET_ID and TARGET_IP, and an AMS Net ID has six
    /// dotted parts. In tags, ADDRESS and DATA_TYPE are flagged true. ADDRESS_TYPE SYMBOL reads a
    /// symbol path such as GVL_Production.state, and INDEX reads an index group and offset.
    /// DISCOVERY_DEFAULT_TRIGGER codes 0, 1 and 2 mean OnStart, OnChange and Cyclic. Discovery
    /// filters are comma-separated with * wildcards, and includes default to *. DISCOVERY_MAX_DEPTH
    /// defaults to 3 and DISCOVERY_BATCH_SIZE to 50. This is the only script whose METADATA has a
    /// STATUS line, set to beta.
    /// </summary>
    private const string ADS_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the ADS route,^[A-Za-z0-9_]+$,false# WITH TYPE ADS\n" +
        "    ADD ADS_CONFIG\n" +
        "        WITH LOCAL_NET_ID #LocalNetId,string,Local AMS Net ID (format: x.x.x.x.x.x). Not used yet: the local AMS router supplies it,,false#\n" +
        "        WITH LOCAL_ROUTE_TO_TARGET #LocalRouteToTarget,string,Route name on local machine. Not used yet: create the AMS route yourself,,false#\n" +
        "        WITH LOCAL_HOST_NAME #LocalHostName,string,Local host name (optional),,false#\n" +
        "        WITH TARGET_NET_ID #TargetNetId,string,Target PLC AMS Net ID (format: x.x.x.x.x.x),,true#\n" +
        "        WITH TARGET_IP #TargetIp,string,Target PLC IP address,,true#\n" +
        "        WITH TARGET_PORT #TargetPort,int,ADS port (typically 851 for TwinCAT 3; 801 for TwinCAT 2),^[0-9]+$,false#\n" +
        "        WITH TARGET_ROUTE_TO_LOCAL #TargetRouteToLocal,string,Route name on target PLC. Not used yet: create the AMS route yourself,,false#\n" +
        "        WITH TARGET_USER #TargetUser,string,Username for route creation (Administrator). Not used yet: create the AMS route yourself,,false#\n" +
        "        WITH TARGET_PASSWORD #TargetPassword,string,Password for route creation. Not used yet: create the AMS route yourself,,false#\n" +
        "        WITH TIMEOUT #Timeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "        WITH AUTO_DISCOVERY #AutoDiscovery,bool,Enable automatic symbol discovery (true/false),^(true|false)$,false#\n" +
        "        WITH DISCOVERY_BASE_TOPIC #DiscoveryBaseTopic,string,Base MQTT topic for discovered symbols (default: ads/discovery),,false#\n" +
        "        WITH DISCOVERY_DEFAULT_QOS #DiscoveryQoS,int,Default QoS for discovered symbols (0-2),^[0-2]$,false#\n" +
        "        WITH DISCOVERY_DEFAULT_RETAIN #DiscoveryRetain,bool,Default retain flag for discovered symbols,^(true|false)$,false#\n" +
        "        WITH DISCOVERY_DEFAULT_TRIGGER #DiscoveryTrigger,int,Default trigger mode: 0=OnStart; 1=OnChange; 2=Cyclic,^[0-2]$,false#\n" +
        "        WITH DISCOVERY_DEFAULT_CYCLE #DiscoveryCycle,int,Default polling cycle for discovered symbols in milliseconds,^[0-9]+$,false#\n" +
        "        WITH DISCOVERY_FILTER_INCLUDES #FilterIncludes,string,Include patterns (comma-separated; * wildcard; default: *),,false#\n" +
        "        WITH DISCOVERY_FILTER_EXCLUDES #FilterExcludes,string,Exclude patterns (comma-separated; * wildcard),,false#\n" +
        "        WITH DISCOVERY_MAX_DEPTH #MaxDepth,int,Structure expansion depth (default: 3),^[0-9]+$,false#\n" +
        "        WITH DISCOVERY_PARALLEL_READING #ParallelReading,bool,Enable parallel reading for large projects,^(true|false)$,false#\n" +
        "        WITH DISCOVERY_BATCH_SIZE #BatchSize,int,Batch size for parallel reading (default: 50),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand ADS operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger ADS operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish ADS results,,false#\n" +
        "        WITH QUERY #Query,string,ADS operation in JSON format (e.g. {operation: READ; symbol: GVL_Production.state; data_type: INT}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,ADS read operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,ADS symbol path (e.g. GVL_Production.state) or index group/offset,,true#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type: SYMBOL or INDEX,^(SYMBOL|INDEX)$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,TwinCAT data type,^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|STRING|ARRAY|STRUCT)$,true#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|LREAL|STRING|STRUCT)$,false#\n" +
        "            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#\n" +
        "            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#\n" +
        "            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"ADS connector for Beckhoff TwinCAT PLCs with TAG-based polling; AutoDiscovery; and bidirectional communication.\"\n" +
        "        WITH STATUS \"beta\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/ads\"";

    /// <summary>
    /// DEVICE_FAMILY is an integer code from 0 to 6 whose meanings are listed in its text, and its
    /// pattern ^[0-6]$ admits one digit only, so 7 or 10 fail. PATH's pattern ^[0-9;,]+$ takes
    /// digits with semicolons or commas, so 1;0 and 1,0 both match but 1/0 does not. SLOT defaults
    /// to 0 and PORT to 44818, and TIMEOUT is in milliseconds, 5000 by default. A tag ADDRESS is a
    /// PLC variable name such as MainCounter, and ADDRESS_TYPE is SYMBOL or PATH. ADDRESS and
    /// DATA_TYPE are flagged true.
    /// </summary>
    private const string ALLEN_BRADLEY_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Allen Bradley route,^[A-Za-z0-9_]+$,false# WITH TYPE ALLEN_BRADLEY\n" +
        "    ADD ALLEN_BRADLEY_CONFIG\n" +
        "        WITH IP #IP,string,PLC IP address,,true#\n" +
        "        WITH DEVICE_FAMILY #DeviceFamily,int,Device family: 0=ControlLogix; 1=PLC5; 2=SLC500; 3=ControlLogixPLC5; 4=Micro800; 5=MicroLogix; 6=Omron,^[0-6]$,false#\n" +
        "        WITH PORT #Port,int,PLC communication port (default: 44818),^[0-9]+$,false#\n" +
        "        WITH SLOT #Slot,int,CPU slot number (default: 0),^[0-9]+$,false#\n" +
        "        WITH PATH #Path,string,Path to PLC for routing (format: 1;0),^[0-9;,]+$,false#\n" +
        "        WITH TIMEOUT #Timeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for Allen Bradley operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,Allen Bradley operation in JSON format (e.g. {operation: READ; variable: MainCounter; data_type: INT}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,Allen Bradley operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Variable name in PLC (e.g. MainCounter; Temp_Sensor),,true#\n" +
        "            WITH ADDRESS_TYPE #AddrType,string,Address type: SYMBOL (default),^(SYMBOL|PATH)$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type,^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|STRING)$,true#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Allen Bradley connector for Rockwell Automation PLCs with TAG-based polling and bidirectional communication.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/allen-bradley\"";

    /// <summary>
    /// TIMEOUT here is in seconds, default 2, while in the ALLEN_BRADLEY and ADS scripts it is in
    /// milliseconds, so a value copied between them means a very different wait. LOCAL_NODE and
    /// REMOTE_NODE take up to three digits, with the 0-255 range stated in their text. MEMORY_TYPE
    /// accepts area names such as DM or HR, or the digits 0 to 7, and defaults to DM. BIT_ADDRESS
    /// picks a bit from 0 to 15 within a word. PROTOCOL is TCP or UDP, default TCP. POLLING
    /// defaults to 200 ms, matching the 200 MILLISECONDS example for EVERY.
    /// </summary>
    private const string FINS_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the OMRON FINS route,^[A-Za-z0-9_]+$,false# WITH TYPE FINS\n" +
        "    ADD FINS_CONFIG\n" +
        "        WITH IP #IP,string,Target Omron device IP address,,true#\n" +
        "        WITH PORT #Port,int,FINS protocol port (default: 9600),^[0-9]+$,false#\n" +
        "        WITH PROTOCOL #Protocol,string,Protocol type: TCP or UDP (default: TCP),^(TCP|UDP)$,false#\n" +
        "        WITH LOCAL_NODE #LocalNode,int,Local node address (0-255),^[0-9]{1,3}$,false#\n" +
        "        WITH REMOTE_NODE #RemoteNode,int,Remote node address - target PLC (0-255),^[0-9]{1,3}$,false#\n" +
        "        WITH TIMEOUT #Timeout,int,Connection timeout in seconds (default: 2),^[0-9]+$,false#\n" +
        "        WITH RETRIES #Retries,int,Number of retries for FINS communication (default: 5),^[0-9]+$,false#\n" +
        "        WITH POLLING #Polling,int,Polling interval in milliseconds (default: 200),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand OMRON FINS operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger FINS operation,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish FINS results,,false#\n" +
        "        WITH QUERY #Query,string,FINS operation in JSON format (e.g. {operation: READ; memory_area: DM; address: 100; data_type: INT}),,false#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#\n" +
        "        WITH QUERY #Query,string,OMRON FINS operation in JSON format (legacy query mode),,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval (e.g. 200 MILLISECONDS; 1 SECOND),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,Data address in PLC memory (e.g. 400; 420; 500),,true#\n" +
        "            WITH BIT_ADDRESS #BitAddress,int,Bit address for bit-specific data types (0-15),^[0-9]{1,2}$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,FINS data type,^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|ASCII|STRING|ARRAY)$,true#\n" +
        "            WITH MEMORY_TYPE #MemoryType,string,Memory area type (default: DM),^(CIO|WR|HR|AR|DM|CNT|TIM|EM|0|1|2|3|4|5|6|7)$,false#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE)$,false#\n" +
        "            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#\n" +
        "            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT array elements),^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"OMRON FINS connector for Omron PLCs with TAG-based polling; multiple memory areas; and bidirectional communication.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/fins\"";

    /// <summary>
    /// The EVENT's SOURCE_TOPIC, DESTINATION_TOPIC and QUERY are all flagged true. QUERY is
    /// colon-separated: verb, object type, instance and property, plus a value for WRITE or a note
    /// for ACK, so WRITE:AV:0:PRESENT_VALUE:72.5 writes 72.5. Several string fields accept true,
    /// false, 1 or 0. WRITE_PRIORITY runs from 1 to 16, default 8. COV_LIFETIME 0 means infinite,
    /// the default is 300 s, and a tag may override it. For a tag on hvac/zone1/temp with ALARM
    /// true, alarms go to hvac/zone1/temp/alarms and acks arrive on hvac/zone1/temp/alarms/ack.
    /// </summary>
    private const string BACNET_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the BACnet route,^[A-Za-z0-9_]+$,false# WITH TYPE BACNET\n" +
        "    ADD BACNET_CONFIG\n" +
        "        WITH IP #IP,string,Remote device IPv4 or hostname — required when DIRECT_IP true; strongly recommended otherwise (alias HOST/ADDRESS),,false#\n" +
        "        WITH PORT #Port,int,Remote device BACnet/IP UDP listen port — where the controller receives traffic (default: 47808),^[0-9]+$,false#\n" +
        "        WITH LOCAL_PORT #LocalPort,int,Local broker UDP bind port on this host — not the device port (0 = OS ephemeral),^[0-9]+$,false#\n" +
        "        WITH DEVICE_ID #DeviceId,int,Target BACnet device instance number (required),,true#\n" +
        "        WITH TIMEOUT #Timeout,int,Communication timeout in seconds (default: 3),^[0-9]+$,false#\n" +
        "        WITH RETRIES #Retries,int,Number of retries on communication failure (default: 3),^[0-9]+$,false#\n" +
        "        WITH DISCOVERY_TIMEOUT #DiscoveryTimeout,int,WhoIs/IAm discovery timeout in seconds (default: 5),^[0-9]+$,false#\n" +
        "        WITH DIRECT_IP #DirectIp,string,Skip Who-Is/I-Am and use IP:PORT directly (true/false; BACnet/IP only),^(true|false|1|0)$,false#\n" +
        "        WITH WRITE_PRIORITY #WritePriority,int,BACnet write priority 1-16 (default 8),^[0-9]+$,false#\n" +
        "        WITH MAX_APDU #MaxApdu,int,Max APDU length (default: 1476 for BACnet/IP),^[0-9]+$,false#\n" +
        "        WITH COV_LIFETIME #CovLifetime,int,Default COV subscription lifetime in seconds. 0 means infinite (default: 300),^[0-9]+$,false#\n" +
        "        WITH COV_CONFIRMED #CovConfirmed,string,Request confirmed COV notifications (true/false),^(true|false|1|0)$,false#\n" +
        "        WITH LOCAL_DEVICE_ID #LocalDeviceId,int,Local BACnet device instance for I-Am when receiving alarms (required with WITH ALARMS or tag WITH ALARM),^[0-9]+$,false#\n" +
        "        WITH ALARMS #AlarmsEnabled,bool,Publish all device Event-Notifications to the device-wide alarm topic (optional; works with per-tag WITH ALARM),^(true|false)$,false#\n" +
        "        WITH ALARMS_TOPIC #AlarmsTopic,string,Device-wide alarm MQTT topic when ALARMS is enabled (default: bacnet/{route}/alarms),,false#\n" +
        "    ADD EVENT #EventName,string,Event for on-demand BACnet operations (alarm ack auto-registers on {tag_topic}/alarms/ack when WITH ALARM true),^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger BACnet operation (required),,true#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish BACnet results (required),,true#\n" +
        "        WITH QUERY #Query,string,BACnet operation: READ:AI:0:PRESENT_VALUE; WRITE:AV:0:PRESENT_VALUE:72.5; or ACK:AV:0:HIGH_LIMIT:note (required),,true#\n" +
        "    ADD MAPPING #MappingName,string,Mapping for TAG-based polling or COV subscriptions,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic (required unless each tag sets SOURCE_TOPIC); tags publish to source_topic/tag_name,,false#\n" +
        "        WITH EVERY #PollInterval,string,Polling interval for non-COV tags — required when mapping has polled tags (e.g. 5 SECONDS),,false#\n" +
        "        ADD TAG #TagName,string,Tag name for BACnet data point,^[A-Za-z0-9_]+$,false#\n" +
        "            WITH ADDRESS #Address,string,BACnet object address OBJECT_TYPE:INSTANCE (e.g. AI:0; ANALOG_INPUT:0; MSV:1),,true#\n" +
        "            WITH ADDRESS_TYPE #AddressType,string,BACnet property to read/write (default: PRESENT_VALUE),^[A-Z_]+$,false#\n" +
        "            WITH DATA_TYPE #DataType,string,Data type,^(BOOL|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING|CHAR)$,true#\n" +
        "            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#\n" +
        "            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data (overrides mapping SOURCE_TOPIC),,false#\n" +
        "            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (required when WRITABLE is true),,false#\n" +
        "            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false|1|0)$,false#\n" +
        "            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH UNIT #Unit,string,Engineering unit (e.g. degC; %RH; Pa; CFM),,false#\n" +
        "            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#\n" +
        "            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#\n" +
        "            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\\.[0-9]+)?$,false#\n" +
        "            WITH COV #EnableCov,string,Subscribe to BACnet COV for this tag instead of polling (true/false),^(true|false|1|0)$,false#\n" +
        "            WITH COV_LIFETIME #CovLifetime,int,COV subscription lifetime in seconds (overrides route default),^[0-9]+$,false#\n" +
        "            WITH COV_CONFIRMED #CovConfirmed,string,Request confirmed COV for this tag (true/false),^(true|false|1|0)$,false#\n" +
        "            WITH ALARM #EnableAlarm,string,Enable BACnet alarm notifications for this tag on {tag_topic}/alarms; auto-registers {alarm_topic}/ack (true/false),^(true|false|1|0)$,false#\n" +
        "            WITH ALARM_TOPIC #AlarmTopic,string,MQTT topic for this tag's alarm JSON (default: {tag SOURCE_TOPIC}/alarms),,false#\n" +
        "            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#\n" +
        "            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"BACnet/IP connector for building automation devices (ASHRAE 135) with TAG-based polling, COV, Alarms and on-demand ReadProperty/WriteProperty events.\"\n" +
        "        WITH CATEGORY \"Industrial Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/industrial/bacnet\"";

    /// <summary>
    /// Only CONNECTION_STRING is flagged true. WAREHOUSE, DATABASE, SCHEMA and ROLE take effect
    /// only when the connection string does not set WAREHOUSE, DB, SCHEMA or ROLE, so a string
    /// holding DB=SALES wins over a DATABASE of ANALYTICS. POOL_SIZE, default 10, likewise yields
    /// to MAXPOOLSIZE in the string. MAX_RETRY_SECONDS bounds how long a STORE IN row is retried
    /// after a dropped connection: 300 s by default, and 0 turns the retry off. QUERY_TIMEOUT
    /// defaults to 60 s.
    /// </summary>
    private const string SNOWFLAKE_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Snowflake route,^[A-Za-z0-9_]+$,false# WITH TYPE SNOWFLAKE\n" +
        "    ADD SNOWFLAKE_CONFIG\n" +
        "        WITH CONNECTION_STRING #ConnString,string,Snowflake connection string,,true#\n" +
        "        WITH WAREHOUSE #Warehouse,string,Snowflake warehouse name (ignored if the connection string sets WAREHOUSE),,false#\n" +
        "        WITH DATABASE #Database,string,Database name (ignored if the connection string sets DB),,false#\n" +
        "        WITH SCHEMA #Schema,string,Schema name (ignored if the connection string sets SCHEMA),,false#\n" +
        "        WITH ROLE #Role,string,Role for the session (ignored if the connection string sets ROLE),,false#\n" +
        "        WITH QUERY_TIMEOUT #QueryTimeout,int,Query timeout in seconds (default: 60),^[0-9]+$,false#\n" +
        "        WITH POOL_SIZE #PoolSize,int,Session pool size (default: 10; ignored if the connection string sets MAXPOOLSIZE),^[0-9]+$,false#\n" +
        "        WITH MAX_RETRY_SECONDS #MaxRetrySeconds,int,Seconds a STORE IN row is retried when the connection drops (default: 300; 0 disables the retry),^[0-9]+$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for Snowflake operations,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#\n" +
        "        WITH QUERY #Query,string,SQL query to execute,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Snowflake cloud data warehouse connector for analytics and data storage.\"\n" +
        "        WITH CATEGORY \"Data Storage Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/data-storage/snowflake\"";

    /// <summary>
    /// MODE picks DECODE, ENCODE or BOTH, and per their text GROUP_ID and EDGE_NODE_ID are needed
    /// for ENCODE. Their pattern, written with \\- in C#, becomes ^[A-Za-z0-9/_\-]+$ and admits
    /// slashes, underscores and hyphens, so Plant_A/Line-1 matches. METRIC names may contain spaces
    /// and slashes. Node metrics sit at four spaces, and each DEVICE holds its own ADD METRIC at
    /// eight with WITH lines at twelve. A device metric with WRITE_TOPIC gets inbound NCMD/DCMD
    /// writes published there. With PRIMARY_HOST_ID set, NDATA/DDATA is suppressed, not buffered,
    /// while that host is unavailable.
    /// </summary>
    private const string SPARKPLUG_B_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Sparkplug B route,^[A-Za-z0-9_]+$,false# WITH TYPE SPARKPLUG_B\n" +
        "    ADD SPARKPLUG_CONFIG\n" +
        "        WITH MODE #Mode,string,Route mode (canonical key; DIRECTION is a deprecated alias): DECODE (inbound) / ENCODE (outbound edge node) / BOTH. For Calrorel as Primary Host use the dedicated TYPE SPARKPLUG_HOST route,^(DECODE|ENCODE|BOTH)$,false#\n" +
        "        WITH GROUP_ID #GroupId,string,Sparkplug Group ID identity Calrorel presents on the wire (required for ENCODE),^[A-Za-z0-9/_\\-]+$,false#\n" +
        "        WITH EDGE_NODE_ID #EdgeNodeId,string,Sparkplug Edge Node ID identity Calrorel presents on the wire (required for ENCODE),^[A-Za-z0-9/_\\-]+$,false#\n" +
        "        WITH PRIMARY_HOST_ID #PrimaryHostId,string,Optional Primary Host ID. When set the edge node subscribes to its STATE and gates NDATA/DDATA on host availability (store-and-forward gating; data is suppressed not buffered),^[A-Za-z0-9/_\\-]+$,false#\n" +
        "        WITH SERVER #Server,string,Target MQTT broker for ENCODE (default localhost),,false#\n" +
        "        WITH PORT #Port,int,Target MQTT broker port for ENCODE (default 1883),^[0-9]+$,false#\n" +
        "        WITH USERNAME #Username,string,Target broker username for ENCODE,,false#\n" +
        "        WITH PASSWORD #Password,string,Target broker password for ENCODE (use GET SECRET),,false#\n" +
        "        WITH USE_TLS #UseTls,bool,Connect to the target broker over TLS (true/false; default false),^(true|false)$,false#\n" +
        "    ADD METRIC #NodeMetricName,string,A node-level Sparkplug metric (ENCODE),^[A-Za-z0-9_ /]+$,false#\n" +
        "        WITH DATA_TYPE #NodeMetricType,string,Sparkplug datatype: Int8/16/32/64; UInt8/16/32/64; Float; Double; Boolean; String; Text; UUID; DateTime; Bytes,,false#\n" +
        "        WITH SOURCE_TOPIC #NodeMetricSource,string,Local MQTT topic read for this metric's value (ENCODE),,false#\n" +
        "    ADD DEVICE #DeviceName,string,A Sparkplug device grouping (ENCODE),^[A-Za-z0-9_\\-]+$,false#\n" +
        "        ADD METRIC #DeviceMetricName,string,A device-level Sparkplug metric,^[A-Za-z0-9_ /]+$,false#\n" +
        "            WITH DATA_TYPE #DeviceMetricType,string,Sparkplug datatype,,false#\n" +
        "            WITH SOURCE_TOPIC #DeviceMetricSource,string,Local MQTT topic read for this metric's value,,false#\n" +
        "            WITH WRITE_TOPIC #DeviceMetricWrite,string,Local topic to publish inbound NCMD/DCMD writes to (makes metric writable),,false#\n" +
        "            WITH WRITABLE #DeviceMetricWritable,string,Allow NCMD/DCMD writes (true/false),^(true|false)$,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Sparkplug B connector. DECODE turns spBv1.0 traffic into JSON under sparkplug/decoded/...; ENCODE publishes locally-sourced metrics as a Sparkplug edge node (NBIRTH/NDATA/NDEATH + device DBIRTH/DDATA/DDEATH) and applies inbound NCMD/DCMD writes. For Calrorel as the Sparkplug Primary Host Application, use the dedicated TYPE SPARKPLUG_HOST connector.\"\n" +
        "        WITH CATEGORY \"System Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/system/sparkplug-b\"";

    /// <summary>
    /// HOST_ID is the only field flagged true and names the Primary Host whose retained STATE this
    /// route publishes. HOST_ID_CONFLICT decides what happens when that ID looks already owned:
    /// REFUSE, the default, leaves the host role unasserted, while WARN proceeds and logs. Each
    /// METRIC declares one command target. A TARGET with two segments, such as Factory/Line1,
    /// addresses a node and yields NCMD, while three segments, such as Factory/Line1/Pump01,
    /// address a device and yield DCMD. A publish to COMMAND_TOPIC triggers the command. SERVER
    /// defaults to localhost and PORT to 1883.
    /// </summary>
    private const string SPARKPLUG_HOST_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Sparkplug Host route,^[A-Za-z0-9_]+$,false# WITH TYPE SPARKPLUG_HOST\n" +
        "    ADD SPARKPLUG_HOST_CONFIG\n" +
        "        WITH SERVER #Server,string,MQTT broker the edge nodes publish to (default localhost),,false#\n" +
        "        WITH PORT #Port,int,Target MQTT broker port (default 1883),^[0-9]+$,false#\n" +
        "        WITH HOST_ID #HostId,string,The Sparkplug Host ID whose retained STATE Calrorel publishes as the Primary Host,^[A-Za-z0-9/_\\-]+$,true#\n" +
        "        WITH HOST_ID_CONFLICT #HostIdConflict,string,Governance when the Host ID looks already owned: REFUSE (default; do not assert the host role) or WARN (proceed and log),^(REFUSE|WARN)$,false#\n" +
        "        WITH USE_TLS #UseTls,bool,Connect to the broker over TLS (true/false; default false),^(true|false)$,false#\n" +
        "        WITH USERNAME #Username,string,Target broker username,,false#\n" +
        "        WITH PASSWORD #Password,string,Target broker password (use GET SECRET),,false#\n" +
        "    ADD METRIC #NodeMetricName,string,A declared command overlay entry: names a metric Calrorel can command via NCMD/DCMD,^[A-Za-z0-9_ /]+$,false#\n" +
        "        WITH DATA_TYPE #NodeMetricType,string,Sparkplug datatype: Int8/16/32/64; UInt8/16/32/64; Float; Double; Boolean; String; Text; UUID; DateTime; Bytes,,false#\n" +
        "        WITH TARGET #NodeMetricTarget,string,Target group/node[/device] to command e.g. Factory/Line1 (NCMD) or Factory/Line1/Pump01 (DCMD),^[A-Za-z0-9/_\\-]+$,false#\n" +
        "        WITH COMMAND_TOPIC #NodeMetricCommandTopic,string,Local topic that triggers the command when PUBLISHed to,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Calrorel as the Sparkplug B Primary Host Application: publishes retained STATE, decodes the spBv1.0 namespace, monitors NDATA/DDATA sequence integrity (auto-rebirth on gaps), and issues NCMD/DCMD commands from declared command-overlay metrics.\"\n" +
        "        WITH CATEGORY \"System Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/system/sparkplug-host\"";

    /// <summary>
    /// Event topics swap meaning with DIRECTION, and DIRECTION, SOURCE_TOPIC and DESTINATION_TOPIC
    /// are all flagged true. For out, SOURCE_TOPIC is a broker MQTT topic and DESTINATION_TOPIC a
    /// Kafka topic; for in, the reverse. So sensors/temp to telemetry-temp is an out event. QUERY,
    /// when given, is the message key for out events. ACKS accepts 0, 1 or all in any letter case
    /// through [Aa][Ll][Ll], whereas AUTO_OFFSET_RESET must be exactly Earliest or Latest.
    /// QUEUED_MAX_MESSAGES_KB 65536 is 64 × 1024 KB per partition, and FLUSH_TIMEOUT_MS 5000 bounds
    /// the flush when the route stops.
    /// </summary>
    private const string KAFKA_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the Kafka route,^[A-Za-z0-9_]+$,false# WITH TYPE KAFKA\n" +
        "    ADD KAFKA_CONFIG\n" +
        "        WITH BROKER_ADDRESS #KafkaBroker,string,Kafka bootstrap servers (comma-separated, e.g. localhost:9092 or host1:9092,host2:9092),,true#\n" +
        "        WITH GROUP_ID #GroupId,string,Kafka consumer group ID,,false#\n" +
        "        WITH SECURITY_PROTOCOL #SecurityProtocol,string,Security protocol (PLAINTEXT/SSL/SASL_PLAINTEXT/SASL_SSL),^(PLAINTEXT|SSL|SASL_PLAINTEXT|SASL_SSL)$,false#\n" +
        "        WITH SASL_MECHANISM #SaslMechanism,string,SASL mechanism (PLAIN/SCRAM-SHA-256/SCRAM-SHA-512),^(PLAIN|SCRAM-SHA-256|SCRAM-SHA-512)$,false#\n" +
        "        WITH SASL_USERNAME #SaslUsername,string,SASL username (use GET ENV/GET SECRET),,false#\n" +
        "        WITH SASL_PASSWORD #SaslPassword,string,SASL password (use GET SECRET),,false#\n" +
        "        WITH SSL_CA_LOCATION #SSLCACert,string,Path to CA certificate,,false#\n" +
        "        WITH SSL_CERTIFICATE_LOCATION #SSLClientCert,string,Path to client certificate,,false#\n" +
        "        WITH SSL_KEY_LOCATION #SSLKey,string,Path to client key,,false#\n" +
        "        WITH SSL_KEYSTORE_PASSWORD #SSLKeystorePassword,string,SSL keystore or key password,,false#\n" +
        "        WITH AUTO_OFFSET_RESET #AutoOffset,string,Consumer offset reset (Earliest/Latest),^(Earliest|Latest)$,false#\n" +
        "        WITH ENABLE_AUTO_COMMIT #EnableAutoCommit,bool,Enable consumer offset auto-commit (true/false),^(true|false)$,false#\n" +
        "        WITH ACKS #Acks,string,Producer acks: 0 (none) / 1 (leader) / all (default),^(0|1|[Aa][Ll][Ll])$,false#\n" +
        "        WITH FETCH_MAX_BYTES #FetchMaxBytes,int,Max bytes per consumer fetch response,^[0-9]+$,false#\n" +
        "        WITH QUEUED_MAX_MESSAGES_KB #QueuedMaxMessagesKb,int,Max KB buffered per partition in the consumer (default 65536),^[0-9]+$,false#\n" +
        "        WITH FLUSH_TIMEOUT_MS #FlushTimeoutMs,int,Producer flush timeout on route stop in ms (default 5000),^[0-9]+$,false#\n" +
        "        WITH LINGER_MS #LingerMs,int,Producer batching wait in ms before sending (librdkafka default 5),^[0-9]+$,false#\n" +
        "        WITH BATCH_SIZE #BatchSize,int,Max producer batch size in bytes (librdkafka default 1000000),^[0-9]+$,false#\n" +
        "        WITH COMPRESSION_TYPE #CompressionType,string,Producer compression: none/gzip/snappy/lz4/zstd,^(none|gzip|snappy|lz4|zstd)$,false#\n" +
        "    ADD EVENT #EventName,string,Event name for Kafka produce or consume,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,Broker MQTT topic (out) or Kafka topic to subscribe (in),,true#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,Kafka topic (out) or broker MQTT topic (in),,true#\n" +
        "        WITH DIRECTION #Direction,string,Event direction: in or out,^(in|out)$,true#\n" +
        "        WITH QUERY #Query,string,Optional Kafka message key for produce (out) events,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"Kafka connector for bidirectional communication between the MQTT broker and Kafka clusters. Handles both producing and consuming, supports robust secure integration and flexible event mapping.\"\n" +
        "        WITH CATEGORY \"Streaming Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/streaming/kafka\"";

    /// <summary>
    /// SERVICE, METHOD, RPC_TYPE, DEADLINE and METADATA in GRPC_CONFIG are defaults that an event
    /// may override, and each event must end up with both a service and a method. For example,
    /// config SERVICE shop.Orders with event METHOD Place resolves to shop.Orders and Place. Event
    /// METADATA overlays the config key by key, so config a=1 and b=2 with event b=3 give a=1 and
    /// b=3. SESSION_SCOPE TOPIC keeps one BIDI Call per source topic, while EVENT shares one Call
    /// until it goes idle or gets an empty CloseSend. IDLE_TIMEOUT, default 5 s, triggers
    /// CloseSend.
    /// </summary>
    private const string GRPC_TEMPLATE =
        "DEFINE ROUTE #RouteName,string,Name of the gRPC route,^[A-Za-z0-9_]+$,false# WITH TYPE GRPC\n" +
        "    ADD GRPC_CONFIG\n" +
        "        WITH ADDRESS #Address,string,gRPC host name or IP,,true#\n" +
        "        WITH PORT #Port,int,gRPC port (default: 443),^[0-9]+$,false#\n" +
        "        WITH USE_TLS #UseTls,bool,Use TLS for the channel (true/false),^(true|false)$,false#\n" +
        "        WITH SERVICE #Service,string,Default fully-qualified protobuf service (package.Service). An event may override it; every event must resolve a service,,false#\n" +
        "        WITH METHOD #Method,string,Default RPC method. An event may override it; every event must resolve a method,,false#\n" +
        "        WITH RPC_TYPE #RpcType,string,gRPC method kind: UNARY SERVER_STREAM CLIENT_STREAM BIDI,^(UNARY|SERVER_STREAM|CLIENT_STREAM|BIDI)$,false#\n" +
        "        WITH DEADLINE #Deadline,int,Call deadline in seconds (default: 30),^[0-9]+$,false#\n" +
        "        WITH IDLE_TIMEOUT #IdleTimeout,int,Seconds of silence before CloseSend on CLIENT_STREAM/BIDI (default: 5),^[0-9]+$,false#\n" +
        "        WITH SESSION_SCOPE #SessionScope,string,BIDI Call key: TOPIC (default one Call per source topic) or EVENT (one Call shared across SOURCE + topics until idle or empty CloseSend),^(TOPIC|EVENT)$,false#\n" +
        "        WITH METADATA #Metadata,string,Extra initial metadata as JSON object or key=value pairs,,false#\n" +
        "        WITH CLIENT_AUTH #ClientAuth,string,Outbound auth: NONE API_KEY BEARER OAUTH2_CLIENT_CREDENTIALS OAUTH2_REFRESH_TOKEN OAUTH2_JWT_BEARER GOOGLE_METADATA,^(NONE|API_KEY|BEARER|OAUTH2_CLIENT_CREDENTIALS|OAUTH2_REFRESH_TOKEN|OAUTH2_JWT_BEARER|GOOGLE_METADATA)$,false#\n" +
        "        WITH TOKEN_AUTH #TokenAuth,string,Token endpoint auth: CLIENT_SECRET_BASIC CLIENT_SECRET_POST PRIVATE_KEY_JWT,^(CLIENT_SECRET_BASIC|CLIENT_SECRET_POST|PRIVATE_KEY_JWT)$,false#\n" +
        "        WITH ISSUER #Issuer,string,OIDC issuer URL used to discover token_endpoint,,false#\n" +
        "        WITH TOKEN_URL #TokenUrl,string,Token endpoint URL (skips OIDC discovery),,false#\n" +
        "        WITH CLIENT_ID #ClientId,string,OAuth client id (use GET ENV/GET SECRET),,false#\n" +
        "        WITH CLIENT_SECRET #ClientSecret,string,OAuth client secret (use GET SECRET),,false#\n" +
        "        WITH REFRESH_TOKEN #RefreshToken,string,OAuth refresh token (use GET SECRET),,false#\n" +
        "        WITH SCOPE #Scope,string,OAuth scope string,,false#\n" +
        "        WITH SERVICE_ACCOUNT #ServiceAccount,string,Google service-account JSON (use GET SECRET),,false#\n" +
        "        WITH CLIENT_ASSERTION_KEY #ClientAssertionKey,string,PEM or JWK used for PRIVATE_KEY_JWT (use GET SECRET),,false#\n" +
        "        WITH BEARER_TOKEN #BearerToken,string,Static Bearer token when CLIENT_AUTH is BEARER (use GET SECRET),,false#\n" +
        "        WITH API_KEY #ApiKey,string,API key value when CLIENT_AUTH is API_KEY (use GET SECRET),,false#\n" +
        "        WITH AUTH_HEADER #AuthHeader,string,Header or metadata key for API_KEY (default: X-API-Key),,false#\n" +
        "    ADD EVENT #EventName,string,Event that maps one MQTT topic to one gRPC Call,^[A-Za-z0-9_]+$,false#\n" +
        "        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic that supplies request bytes,,true#\n" +
        "        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic that receives response bytes,,true#\n" +
        "        WITH SERVICE #EventService,string,Protobuf service for this event; falls back to GRPC_CONFIG,,false#\n" +
        "        WITH METHOD #EventMethod,string,RPC method for this event; falls back to GRPC_CONFIG,,false#\n" +
        "        WITH RPC_TYPE #EventRpcType,string,UNARY SERVER_STREAM CLIENT_STREAM or BIDI; falls back to GRPC_CONFIG,^(UNARY|SERVER_STREAM|CLIENT_STREAM|BIDI)$,false#\n" +
        "        WITH DEADLINE #EventDeadline,int,Call deadline in seconds; falls back to GRPC_CONFIG,^[0-9]+$,false#\n" +
        "        WITH METADATA #EventMetadata,string,Extra metadata for this event. Overlays GRPC_CONFIG; the same key here wins,,false#\n" +
        "    ADD ROUTE_CONFIG\n" +
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#\n" +
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#\n" +
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#\n" +
        "        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#\n" +
        "    ADD METADATA\n" +
        "        WITH DESCRIPTION \"gRPC connector that maps MQTT topics to unary, server-stream, client-stream, and bidirectional Calls.\"\n" +
        "        WITH CATEGORY \"Streaming Connectors\"\n" +
        "        WITH DOCLINK \"https://docs.calrorel.example/lot-language/routes/streaming/grpc\"";
}
