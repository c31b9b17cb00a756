/*
 * Keeps one LOT route script per route type, with each user-supplied value written as a
 * #Name,Type,Description,Regex,HasQuote# placeholder; the dictionary literal passes through
 * AttachIcons once, during static initialization, and Templates holds whatever that returns.
 * CompilationAliases maps alternative type names to template keys regardless of case, so "s7"
 * resolves to SIEMENS_S7. DefineTypeRegex takes the type from the same line as DEFINE ROUTE and,
 * because of IgnoreCase, also accepts lowercase. MetadataHeaderRegex tolerates a trailing carriage
 * return. SecretReferenceRegex fills a single "name" group from either GET SECRET "db_pass" or
 * {secret.db_pass}.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TalroTix.Routes
{
    /// <summary>
    /// Pre-defined LOT script templates used by the "Create Route" flow and the get_route_templates endpoint.
    /// </summary>
    public static partial class RouteTemplates
    {
        // Version-specific documentation base URL.
        private static readonly string VersionedDocsBase = ResolveDocsBase();

        // Templates by route type. Each template is the full LOT route definition.
        // Placeholders use the syntax #Name,Type,Description,Regex,HasQuote#.
        //
        // Verb order used by every template: DEFINE ROUTE → ADD X_CONFIG → ADD EVENT → ADD MAPPING →
        // ADD ROUTE_CONFIG → ADD METADATA.
        private static readonly Dictionary<string, string> Templates = AttachIcons(new Dictionary<string, string>
        {
            // ----------------------------------------------------------------
            // Database route templates
            // ----------------------------------------------------------------

            ["POSTGRESQL"] = @"DEFINE ROUTE #RouteName,string,Name of the PostgreSQL route,^[A-Za-z0-9_]+$,false# WITH TYPE POSTGRESQL
    ADD SQL_CONFIG
        WITH SERVER #Host,string,PostgreSQL server hostname or IP address,^[a-zA-Z0-9.-]+$,true#
        WITH PORT #Port,int,PostgreSQL server port (default: 5432),^[0-9]+$,false#
        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#
        WITH USERNAME #Username,string,Database username,,true#
        WITH PASSWORD #Password,string,Database password,,true#
        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#
        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,Trust server certificate without validation (true/false),^(true|false)$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#
        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#
        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#
        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#
        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#
        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""PostgreSQL database connector for storing and querying data in PostgreSQL databases.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/postgresql""",

            ["MARIADB"] = @"DEFINE ROUTE #RouteName,string,Name of the MariaDB route,^[A-Za-z0-9_]+$,false# WITH TYPE MARIADB
    ADD SQL_CONFIG
        WITH SERVER #Host,string,MariaDB server hostname or IP address,^[a-zA-Z0-9.-]+$,true#
        WITH PORT #Port,int,MariaDB server port (default: 3306),^[0-9]+$,false#
        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#
        WITH USERNAME #Username,string,Database username,,true#
        WITH PASSWORD #Password,string,Database password,,true#
        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#
        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#
        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#
        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#
        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#
        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MariaDB database connector for storing and querying data in MariaDB databases.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/mariadb""",

            ["MYSQL"] = @"DEFINE ROUTE #RouteName,string,Name of the MySQL route,^[A-Za-z0-9_]+$,false# WITH TYPE MYSQL
    ADD SQL_CONFIG
        WITH SERVER #Host,string,MySQL server hostname or IP address,^[a-zA-Z0-9.-]+$,true#
        WITH PORT #Port,int,MySQL server port (default: 3306),^[0-9]+$,false#
        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#
        WITH USERNAME #Username,string,Database username,,true#
        WITH PASSWORD #Password,string,Database password,,true#
        WITH USE_SSL #UseSSL,bool,Enable SSL connection (true/false),^(true|false)$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#
        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#
        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#
        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#
        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#
        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MySQL database connector for storing and querying data in MySQL databases.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/mysql""",

            ["SQLSERVER"] = @"DEFINE ROUTE #RouteName,string,Name of the SQL Server route,^[A-Za-z0-9_]+$,false# WITH TYPE SQLSERVER
    ADD SQL_CONFIG
        WITH SERVER #Host,string,SQL Server hostname or IP address,^[a-zA-Z0-9.-]+$,true#
        WITH PORT #Port,int,SQL Server port (default: 1433),^[0-9]+$,false#
        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#
        WITH USERNAME #Username,string,Database username,,true#
        WITH PASSWORD #Password,string,Database password,,true#
        WITH USE_SSL #UseSSL,bool,Enable SSL/TLS encryption (true/false),^(true|false)$,false#
        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,Trust server certificate without validation (true/false),^(true|false)$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in seconds (default: 30),^[0-9]+$,false#
        WITH COMMAND_TIMEOUT #CmdTimeout,int,Command timeout in seconds (default: 30),^[0-9]+$,false#
        WITH MAX_POOL_SIZE #MaxPoolSize,int,Maximum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH MIN_POOL_SIZE #MinPoolSize,int,Minimum pooled connections (driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_IDLE_LIFETIME #ConnIdleLifetime,int,Seconds a pooled connection may sit idle before closing (PostgreSQL; driver default when omitted),^[0-9]+$,false#
        WITH CONNECTION_LIFETIME #ConnLifetime,int,Seconds a connection may live before recycling (0 = unlimited; driver default when omitted),^[0-9]+$,false#
        WITH WRITE_CONCURRENCY #WriteConcurrency,int,Max in-flight MQTT-triggered SQL events (omit = unlimited),^[0-9]+$,false#
        WITH WRITE_QUEUE_CAPACITY #WriteQueueCapacity,int,Max waiters for drop_oldest/drop_newest (default 1000 when WRITE_CONCURRENCY is set; ignored for block),^[0-9]+$,false#
        WITH WRITE_QUEUE_FULL_POLICY #WriteQueueFullPolicy,string,When the write queue is full: block (unbounded back-pressure; default; capacity ignored) / drop_oldest / drop_newest,^(block|drop_oldest|drop_newest)$,false#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""SQL Server database connector for storing and querying data in Microsoft SQL Server.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/sqlserver""",

            ["MONGODB"] = @"DEFINE ROUTE #RouteName,string,Name of the MongoDB route,^[A-Za-z0-9_]+$,false# WITH TYPE MONGODB
    ADD MONGODB_CONFIG
        WITH CONNECTION_STRING #ConnString,string,MongoDB connection string (e.g. mongodb://localhost:27017),,true#
        WITH DATABASE #Database,string,Database name,^[A-Za-z0-9_]+$,true#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,MongoDB query in JSON format (e.g. CLEAN:{collection: users; document: {value.json}}),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MongoDB NoSQL database connector for storing and querying documents in MongoDB.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/mongodb""",

            ["OPENSEARCH"] = @"DEFINE ROUTE #RouteName,string,Name of the OpenSearch route,^[A-Za-z0-9_]+$,false# WITH TYPE OPENSEARCH
    ADD OPENSEARCH_CONFIG
        WITH BASE_URL #BaseUrl,string,OpenSearch server URL (e.g. https://localhost:9200),,true#
        WITH USERNAME #Username,string,OpenSearch user (basic authentication; leave empty with PASSWORD for a cluster without security),,false#
        WITH PASSWORD #Password,string,OpenSearch password,,false#
        WITH USE_SSL #UseSSL,bool,Scheme for a BASE_URL without one (true = https; must agree with the URL),^(true|false)$,false#
        WITH IGNORE_CERT_ERRORS #IgnoreCert,bool,Accept any server certificate - self-signed test setups only (true/false),^(true|false)$,false#
        WITH REQUEST_TIMEOUT #RequestTimeout,int,Seconds one request may take (default: 30),^[0-9]+$,false#
        WITH CONNECTION_TIMEOUT #ConnectionTimeout,int,Seconds to open a connection (default: 5),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for indexing/search operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,Index (CLEAN:{index: logs; body: {value.json}}) or search (CLEAN:{index: logs; query: {match_all: {}}; size: 10}),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""OpenSearch connector for indexing and searching data in OpenSearch clusters.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/opensearch""",

            // ----------------------------------------------------------------
            // Notification route templates
            // ----------------------------------------------------------------

            ["EMAIL"] = @"DEFINE ROUTE #RouteName,string,Name of the Email route,^[A-Za-z0-9_]+$,false# WITH TYPE EMAIL
    ADD SMTP_CONFIG
        WITH HOST #Host,string,SMTP server hostname (e.g. smtp.gmail.com),,true#
        WITH PORT #Port,int,SMTP server port (default: 587),^[0-9]+$,false#
        WITH USERNAME #Username,string,SMTP username/email address,,true#
        WITH PASSWORD #Password,string,SMTP password or app password,,true#
        WITH USE_TLS #UseTLS,bool,Enable TLS encryption (true/false),^(true|false)$,false#
    ADD EVENT #EventName,string,Event name for sending emails,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger email sending,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish send status,,false#
        WITH TEMPLATE_PATH #TemplatePath,string,Path to HTML email template file,,false#
        WITH SUBJECT #Subject,string,Email subject line (supports {value.json.field} placeholders),,false#
        WITH RECIPIENT #Recipient,string,Email recipient address (supports placeholders),,false#
        WITH EMBED_RESOURCES
            ADD #ResourcePath,string,Path to embedded resource (image/attachment),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Email connector for sending HTML emails via SMTP with template support and embedded resources.""
        WITH CATEGORY ""Notification Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/notifications/email""",

            // ----------------------------------------------------------------
            // System connector templates
            // ----------------------------------------------------------------

            // The bridge legs are named SourceXxx/DestXxx (a bridge has two brokers); per-mapping
            // DIRECTION decides which leg a mapping's topics live on.
            ["MQTT_BRIDGE"] = @"DEFINE ROUTE #RouteName,string,Name of the MQTT Bridge route,^[A-Za-z0-9_]+$,false# WITH TYPE MQTT_BRIDGE
    ADD SOURCE_CONFIG
        WITH BROKER #SourceBrokerMode,string,Set to SELF to use this broker as the source; the other source settings are then ignored,^SELF$,false#
        WITH BROKER_ADDRESS #SourceBroker,string,Source MQTT broker hostname/IP (required unless BROKER is SELF); the source client subscribes to SOURCE_TOPIC there,,false#
        WITH BROKER_PORT #SourcePort,int,Source broker port (default: 1883),^[0-9]+$,false#
        WITH CLIENT_ID #SourceClientId,string,Source client ID,^[A-Za-z0-9_-]+$,false#
        WITH USERNAME #SourceUsername,string,Source broker username; leave empty if the broker needs no login,,false#
        WITH PASSWORD #SourcePassword,string,Source broker password; leave empty if the broker needs no login,,false#
        WITH USE_TLS #SourceUseTLS,bool,Enable TLS for source connection (true/false),^(true|false)$,false#
        WITH ALLOW_UNTRUSTED_CERTS #SourceAllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#
        WITH SERVER_CA_CERT_PATH #SourceCACert,string,Path to CA certificate file,,false#
        WITH CLIENT_CERT_PATH #SourceClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#
        WITH CLIENT_KEY_PATH #SourceClientKey,string,Path to separate private key file (omit if combined PEM),,false#
        WITH CLIENT_CERT_PASS #SourceClientCertPass,string,Password of an encrypted client key; leave empty if the key is not encrypted,,false#
        WITH RECONNECTION_RETRIES #SourceRetries,int,Number of reconnection attempts (default: 5),^[0-9]+$,false#
    ADD DESTINATION_CONFIG
        WITH BROKER #DestBrokerMode,string,Set to SELF to use this broker as the destination; the other destination settings are then ignored,^SELF$,false#
        WITH BROKER_ADDRESS #DestBroker,string,Destination MQTT broker hostname/IP (required unless BROKER is SELF); the destination client subscribes to DESTINATION_TOPIC there,,false#
        WITH BROKER_PORT #DestPort,int,Destination broker port (default: 1883),^[0-9]+$,false#
        WITH CLIENT_ID #DestClientId,string,Destination client ID,^[A-Za-z0-9_-]+$,false#
        WITH USERNAME #DestUsername,string,Destination broker username; leave empty if the broker needs no login,,false#
        WITH PASSWORD #DestPassword,string,Destination broker password; leave empty if the broker needs no login,,false#
        WITH USE_TLS #DestUseTLS,bool,Enable TLS for destination connection (true/false),^(true|false)$,false#
        WITH ALLOW_UNTRUSTED_CERTS #DestAllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#
        WITH SERVER_CA_CERT_PATH #DestCACert,string,Path to CA certificate file,,false#
        WITH CLIENT_CERT_PATH #DestClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#
        WITH CLIENT_KEY_PATH #DestClientKey,string,Path to separate private key file (omit if combined PEM),,false#
        WITH CLIENT_CERT_PASS #DestClientCertPass,string,Password of an encrypted client key; leave empty if the key is not encrypted,,false#
        WITH RECONNECTION_RETRIES #DestRetries,int,Number of reconnection attempts (default: 5),^[0-9]+$,false#
    ADD MAPPING #MappingName,string,Mapping name for topic bridging,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Topic on the source broker (supports + and # wildcards); read from for DIRECTION out and written to for in,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,Topic on the destination broker (supports + and # wildcards); written to for DIRECTION out and read from for in,,false#
        WITH DIRECTION #Direction,string,out forwards source to destination; in forwards destination to source; both does both (default: both),^(in|out|both)$,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MQTT Bridge connector for bi-directional message forwarding between two MQTT brokers with TLS/mTLS support.""
        WITH CATEGORY ""System Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/system/mqtt-bridge""",

            ["MQTT_CLUSTER"] = @"DEFINE ROUTE #RouteName,string,Name of the MQTT Cluster route,^[A-Za-z0-9_]+$,false# WITH TYPE MQTT_CLUSTER
    ADD CLUSTER_CONFIG
        WITH BROKER_ADDRESS #BrokerAddress,string,Cluster MQTT broker hostname/IP,,true#
        WITH BROKER_PORT #BrokerPort,int,Cluster broker port (default: 1883),^[0-9]+$,false#
        WITH CLIENT_ID #ClientId,string,Unique client ID for this cluster node,^[A-Za-z0-9_-]+$,false#
        WITH USERNAME #Username,string,Cluster broker username,,true#
        WITH PASSWORD #Password,string,Cluster broker password,,true#
        WITH SECRET_KEY #SecretKey,string,Shared secret key for cluster authentication,,true#
        WITH MESSAGE_VALIDITY_SEC #ValiditySec,int,Message validity in seconds (default: 30),^[0-9]+$,false#
        WITH USE_TLS #UseTLS,bool,Enable TLS encryption (true/false),^(true|false)$,false#
        WITH ALLOW_UNTRUSTED_CERTS #AllowUntrusted,bool,Allow untrusted certificates (true/false),^(true|false)$,false#
        WITH SERVER_CA_CERT_PATH #CACert,string,Path to CA certificate file,,false#
        WITH CLIENT_CERT_PATH #ClientCert,string,Path to client certificate (.crt or combined PEM with cert+key),,false#
        WITH CLIENT_KEY_PATH #ClientKey,string,Path to separate private key file (omit if combined PEM),,false#
        WITH CLIENT_CERT_PASS #ClientCertPass,string,Client certificate password (for encrypted key),,false#
        WITH RECONNECTION_RETRIES #Retries,int,Number of reconnection attempts (default: 20),^[0-9]+$,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MQTT Cluster connector for multi-broker clustering with message replication and high availability.""
        WITH CATEGORY ""System Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/system/mqtt-cluster""",

            // DECODE maps the spBv1.0 topic namespace to JSON; ENCODE publishes outbound edge-node
            // traffic from the ADD METRIC / ADD DEVICE entries (sourced from local topics).
            ["SPARKPLUG_B"] = @"DEFINE ROUTE #RouteName,string,Name of the Sparkplug B route,^[A-Za-z0-9_]+$,false# WITH TYPE SPARKPLUG_B
    ADD SPARKPLUG_CONFIG
        WITH MODE #Mode,string,Route mode (canonical key; DIRECTION is a deprecated alias): DECODE (inbound) / ENCODE (outbound edge node) / BOTH. For Calrorel as Primary Host use the dedicated TYPE SPARKPLUG_HOST route,^(DECODE|ENCODE|BOTH)$,false#
        WITH GROUP_ID #GroupId,string,Sparkplug Group ID identity Calrorel presents on the wire (required for ENCODE),^[A-Za-z0-9/_\-]+$,false#
        WITH EDGE_NODE_ID #EdgeNodeId,string,Sparkplug Edge Node ID identity Calrorel presents on the wire (required for ENCODE),^[A-Za-z0-9/_\-]+$,false#
        WITH PRIMARY_HOST_ID #PrimaryHostId,string,Optional Primary Host ID. When set the edge node subscribes to its STATE and gates NDATA/DDATA on host availability (store-and-forward gating; data is suppressed not buffered),^[A-Za-z0-9/_\-]+$,false#
        WITH SERVER #Server,string,Target MQTT broker for ENCODE (default localhost),,false#
        WITH PORT #Port,int,Target MQTT broker port for ENCODE (default 1883),^[0-9]+$,false#
        WITH USERNAME #Username,string,Target broker username for ENCODE,,false#
        WITH PASSWORD #Password,string,Target broker password for ENCODE (use GET SECRET),,false#
        WITH USE_TLS #UseTls,bool,Connect to the target broker over TLS (true/false; default false),^(true|false)$,false#
    ADD METRIC #NodeMetricName,string,A node-level Sparkplug metric (ENCODE),^[A-Za-z0-9_ /]+$,false#
        WITH DATA_TYPE #NodeMetricType,string,Sparkplug datatype: Int8/16/32/64; UInt8/16/32/64; Float; Double; Boolean; String; Text; UUID; DateTime; Bytes,,false#
        WITH SOURCE_TOPIC #NodeMetricSource,string,Local MQTT topic read for this metric's value (ENCODE),,false#
    ADD DEVICE #DeviceName,string,A Sparkplug device grouping (ENCODE),^[A-Za-z0-9_\-]+$,false#
        ADD METRIC #DeviceMetricName,string,A device-level Sparkplug metric,^[A-Za-z0-9_ /]+$,false#
            WITH DATA_TYPE #DeviceMetricType,string,Sparkplug datatype,,false#
            WITH SOURCE_TOPIC #DeviceMetricSource,string,Local MQTT topic read for this metric's value,,false#
            WITH WRITE_TOPIC #DeviceMetricWrite,string,Local topic to publish inbound NCMD/DCMD writes to (makes metric writable),,false#
            WITH WRITABLE #DeviceMetricWritable,string,Allow NCMD/DCMD writes (true/false),^(true|false)$,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Sparkplug B connector. DECODE turns spBv1.0 traffic into JSON under sparkplug/decoded/...; ENCODE publishes locally-sourced metrics as a Sparkplug edge node (NBIRTH/NDATA/NDEATH + device DBIRTH/DDATA/DDEATH) and applies inbound NCMD/DCMD writes. For Calrorel as the Sparkplug Primary Host Application, use the dedicated TYPE SPARKPLUG_HOST connector.""
        WITH CATEGORY ""System Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/system/sparkplug-b""",

            ["SPARKPLUG_HOST"] = @"DEFINE ROUTE #RouteName,string,Name of the Sparkplug Host route,^[A-Za-z0-9_]+$,false# WITH TYPE SPARKPLUG_HOST
    ADD SPARKPLUG_HOST_CONFIG
        WITH SERVER #Server,string,MQTT broker the edge nodes publish to (default localhost),,false#
        WITH PORT #Port,int,Target MQTT broker port (default 1883),^[0-9]+$,false#
        WITH HOST_ID #HostId,string,The Sparkplug Host ID whose retained STATE Calrorel publishes as the Primary Host,^[A-Za-z0-9/_\-]+$,true#
        WITH HOST_ID_CONFLICT #HostIdConflict,string,Governance when the Host ID looks already owned: REFUSE (default; do not assert the host role) or WARN (proceed and log),^(REFUSE|WARN)$,false#
        WITH USE_TLS #UseTls,bool,Connect to the broker over TLS (true/false; default false),^(true|false)$,false#
        WITH USERNAME #Username,string,Target broker username,,false#
        WITH PASSWORD #Password,string,Target broker password (use GET SECRET),,false#
    ADD METRIC #NodeMetricName,string,A declared command overlay entry: names a metric Calrorel can command via NCMD/DCMD,^[A-Za-z0-9_ /]+$,false#
        WITH DATA_TYPE #NodeMetricType,string,Sparkplug datatype: Int8/16/32/64; UInt8/16/32/64; Float; Double; Boolean; String; Text; UUID; DateTime; Bytes,,false#
        WITH TARGET #NodeMetricTarget,string,Target group/node[/device] to command e.g. Factory/Line1 (NCMD) or Factory/Line1/Pump01 (DCMD),^[A-Za-z0-9/_\-]+$,false#
        WITH COMMAND_TOPIC #NodeMetricCommandTopic,string,Local topic that triggers the command when PUBLISHed to,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Calrorel as the Sparkplug B Primary Host Application: publishes retained STATE, decodes the spBv1.0 namespace, monitors NDATA/DDATA sequence integrity (auto-rebirth on gaps), and issues NCMD/DCMD commands from declared command-overlay metrics.""
        WITH CATEGORY ""System Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/system/sparkplug-host""",

            // ----------------------------------------------------------------
            // HTTP route templates
            // ----------------------------------------------------------------

            // All config keys are flat WITH entries in REST_API_CONFIG; per-event method, endpoint,
            // headers and body sit in the EVENT section.
            ["REST_API"] = @"DEFINE ROUTE #RouteName,string,Name of the REST API route,^[A-Za-z0-9_]+$,false# WITH TYPE REST_API
    ADD REST_API_CONFIG
        WITH BASE_ADDRESS #BaseUrl,string,Base URL for HTTP requests (e.g. https://api.example.com),,true#
        WITH ENABLE_CLIENT #EnableClient,bool,Enable HTTP client functionality (true/false),^(true|false)$,false#
        WITH ENABLE_SERVER #EnableServer,bool,Enable HTTP server functionality (true/false),^(true|false)$,false#
        WITH SERVER_PORT #ServerPort,int,HTTP server port (default: 8080),^[0-9]+$,false#
        WITH USERNAME #Username,string,Username for BASIC CLIENT_AUTH LOGIN_TOKEN or OAUTH2_PASSWORD (use GET SECRET),,false#
        WITH PASSWORD #Password,string,Password for BASIC CLIENT_AUTH LOGIN_TOKEN or OAUTH2_PASSWORD (use GET SECRET),,false#
        WITH USE_SSL #UseSSL,bool,Enable SSL/TLS (true/false),^(true|false)$,false#
        WITH IGNORE_CERT_ERRORS #IgnoreCert,bool,Ignore certificate errors (true/false),^(true|false)$,false#
        WITH REQUEST_TIMEOUT #Timeout,int,Request timeout in seconds (default: 30),^[0-9]+$,false#
        WITH DEFAULT_CONTENT_TYPE #ContentType,string,Default content type (default: application/json),,false#
        WITH ENABLE_CORS #EnableCORS,bool,Enable CORS headers (true/false),^(true|false)$,false#
        WITH CORS_ORIGINS #CORSOrigins,string,Allowed CORS origins (default: *),,false#
        WITH AUTH_MODE #AuthMode,string,Authentication mode: NONE API_KEY BASIC BEARER JWT (default: NONE),^(NONE|API_KEY|BASIC|BEARER|JWT)$,false#
        WITH AUTH_SECRET #AuthSecret,string,Secret value for API_KEY/BEARER auth (use GET SECRET),,false#
        WITH AUTH_HEADER #AuthHeader,string,Header name for API_KEY auth (default: X-API-Key),,false#
        WITH JWT_SECRET #JwtSecret,string,HMAC signing key for JWT auth/issuance (use GET SECRET),,false#
        WITH JWT_ISSUER #JwtIssuer,string,Expected JWT issuer claim (default: calrorel),,false#
        WITH JWT_AUDIENCE #JwtAudience,string,Expected JWT audience claim,,false#
        WITH JWT_EXPIRY #JwtExpiry,int,Token lifetime in seconds for issued tokens (default: 3600),^[0-9]+$,false#
        WITH JWKS_URL #JwksUrl,string,External IdP JWKS endpoint URL for RSA/ECDSA token validation,,false#
        WITH ENABLE_OAUTH #EnableOAuth,bool,Enable built-in /oauth/token endpoint (true/false),^(true|false)$,false#
        WITH OAUTH_CLIENTS #OAuthClients,string,JSON array of OAuth clients (use GET SECRET),,false#
        WITH CLIENT_AUTH #ClientAuth,string,Outbound client auth: NONE API_KEY BEARER BASIC AWS_SIGV4 OAUTH2_CLIENT_CREDENTIALS OAUTH2_REFRESH_TOKEN OAUTH2_JWT_BEARER GOOGLE_METADATA LOGIN_TOKEN OAUTH2_PASSWORD OAUTH2_SAML_BEARER,^(NONE|API_KEY|BEARER|BASIC|AWS_SIGV4|OAUTH2_CLIENT_CREDENTIALS|OAUTH2_REFRESH_TOKEN|OAUTH2_JWT_BEARER|GOOGLE_METADATA|LOGIN_TOKEN|OAUTH2_PASSWORD|OAUTH2_SAML_BEARER)$,false#
        WITH TOKEN_AUTH #TokenAuth,string,Token endpoint auth: CLIENT_SECRET_BASIC CLIENT_SECRET_POST PRIVATE_KEY_JWT,^(CLIENT_SECRET_BASIC|CLIENT_SECRET_POST|PRIVATE_KEY_JWT)$,false#
        WITH ISSUER #Issuer,string,OIDC issuer URL used to discover token_endpoint for outbound calls,,false#
        WITH TOKEN_URL #TokenUrl,string,Outbound token endpoint URL (skips OIDC discovery),,false#
        WITH TOKEN_METHOD #TokenMethod,string,HTTP method for the token request: POST (default) or GET,^(POST|GET)$,false#
        WITH TOKEN_PARAMS #TokenParams,string,Extra form fields on every OAuth token request (name=value&name2=value2),,false#
        WITH CLIENT_ID #ClientId,string,OAuth client id for outbound token fetch (use GET ENV/GET SECRET),,false#
        WITH CLIENT_SECRET #ClientSecret,string,OAuth client secret for outbound token fetch (use GET SECRET),,false#
        WITH REFRESH_TOKEN #RefreshToken,string,OAuth refresh token for outbound calls (use GET SECRET),,false#
        WITH SCOPE #Scope,string,OAuth scope string for outbound token fetch,,false#
        WITH AUDIENCE #Audience,string,OAuth audience sent on client_credentials / password token requests (Auth0-style),,false#
        WITH SERVICE_ACCOUNT #ServiceAccount,string,Google service-account JSON for OAUTH2_JWT_BEARER (use GET SECRET),,false#
        WITH CLIENT_ASSERTION_KEY #ClientAssertionKey,string,PEM or JWK for PRIVATE_KEY_JWT / OAUTH2_JWT_BEARER / OAUTH2_SAML_BEARER (use GET SECRET),,false#
        WITH ASSERTION_SUBJECT #AssertionSubject,string,JWT sub (OAUTH2_JWT_BEARER) or SAML user id (OAUTH2_SAML_BEARER),,false#
        WITH ASSERTION_AUDIENCE #AssertionAudience,string,JWT aud for OAUTH2_JWT_BEARER (defaults to TOKEN_URL),,false#
        WITH SAML_IDP_URL #SamlIdpUrl,string,IdP that issues a SAML assertion for OAUTH2_SAML_BEARER,,false#
        WITH LOGIN_URL #LoginUrl,string,Login URL for LOGIN_TOKEN (absolute or path under BASE_ADDRESS),,false#
        WITH LOGIN_METHOD #LoginMethod,string,HTTP method for LOGIN_TOKEN: POST (default) or GET,^(POST|GET)$,false#
        WITH LOGIN_BODY #LoginBody,string,LOGIN_TOKEN body; {USERNAME} {PASSWORD} {secret.NAME} {env.NAME} are replaced,,false#
        WITH LOGIN_CONTENT_TYPE #LoginContentType,string,LOGIN_TOKEN body Content-Type (default application/json),,false#
        WITH LOGIN_ACCEPT #LoginAccept,string,LOGIN_TOKEN Accept header (default application/json),,false#
        WITH LOGIN_BASIC #LoginBasic,bool,Send USERNAME/PASSWORD as HTTP Basic on the LOGIN_TOKEN request,^(true|false)$,false#
        WITH TOKEN_PATH #TokenPath,string,Where LOGIN_TOKEN finds the token: JSON path header:NAME or body (default access_token),,false#
        WITH TOKEN_HEADERS #TokenHeaders,string,Extra headers from the LOGIN_TOKEN response (Header=json.path; Other=path),,false#
        WITH TOKEN_TTL #TokenTtl,int,LOGIN_TOKEN reuse window in seconds (default 1800),^[0-9]+$,false#
        WITH BEARER_TOKEN #BearerToken,string,Static Bearer token when CLIENT_AUTH is BEARER (use GET SECRET),,false#
        WITH API_KEY #ApiKey,string,API key value when CLIENT_AUTH is API_KEY (use GET SECRET),,false#
        WITH AUTH_PREFIX #AuthPrefix,string,Text before the API key / LOGIN_TOKEN token in its header (LOGIN_TOKEN defaults to Bearer ),,false#
        WITH AUTH_QUERY_PARAM #AuthQueryParam,string,Send the API key as this query parameter instead of a header,,false#
        WITH AWS_ACCESS_KEY_ID #AwsAccessKeyId,string,AWS access key id for AWS_SIGV4 (use GET SECRET),,false#
        WITH AWS_SECRET_ACCESS_KEY #AwsSecretAccessKey,string,AWS secret access key for AWS_SIGV4 (use GET SECRET),,false#
        WITH AWS_SESSION_TOKEN #AwsSessionToken,string,Optional AWS session token for AWS_SIGV4 (use GET SECRET),,false#
        WITH AWS_REGION #AwsRegion,string,AWS region for AWS_SIGV4 (e.g. eu-west-1),,false#
        WITH AWS_SERVICE #AwsService,string,AWS service name for AWS_SIGV4 (e.g. execute-api),,false#
    ADD EVENT #EventName,string,Event name for HTTP requests,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger HTTP request,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish HTTP response,,false#
        WITH METHOD #Method,string,HTTP method (GET/POST/PUT/DELETE/PATCH),^(GET|POST|PUT|DELETE|PATCH)$,false#
        WITH ENDPOINT #Endpoint,string,API endpoint path (supports {value.json.field} placeholders),,false#
        WITH REPLY_TOPIC #ReplyTopic,string,Base MQTT topic for reply-wait (server replies on REPLY_TOPIC/request_id),,false#
        WITH REPLY_TIMEOUT #ReplyTimeout,int,Seconds to wait for reply before HTTP 504 (default: 30),^[0-9]+$,false#
        WITH RESPONSE_ACTION #ResponseAction,string,LOT action to trigger when request arrives,,false#
        WITH HEADERS
            ADD #HeaderName,string,HTTP header name,,false# #HeaderValue,string,HTTP header value (supports placeholders),,false#
        WITH BODY #Body,string,Request body for POST/PUT (supports {payload} placeholders),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""REST API connector for HTTP client/server functionality with parameter replacement and CORS support.""
        WITH CATEGORY ""HTTP""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/rest-api-routes""",

            ["FILE_STORAGE"] = @"DEFINE ROUTE #RouteName,string,Name of the File Storage route,^[A-Za-z0-9_]+$,false# WITH TYPE FILE_STORAGE
    ADD FILE_STORAGE_CONFIG
        WITH STORAGE_DIR #StorageDir,string,Directory for the files. Use a relative path (e.g. machine_history): it resolves under the broker storage root (<data path>/storage) on every host. Absolute paths are host-specific; get_storage_locations reports where the broker can write,,false#
        WITH FORMAT #Format,string,File format: ""CSV"" or ""JSON"",^(""CSV""|""JSON"")$,false#
        WITH FILE_PATTERN #FilePattern,string,File name pattern (e.g. {0}.json where {0} is table name),,false#
        WITH APPEND #Append,bool,Append to existing files (true/false),^(true|false)$,false#
        WITH DATE_FORMAT #DateFormat,string,Timestamp format (default: yyyy-MM-dd HH:mm:ss),,false#
        WITH CSV_DELIMITER #CSVDelimiter,string,CSV delimiter character (default: comma),,false#
        WITH INCLUDE_TIMESTAMP #IncludeTimestamp,bool,Auto-add timestamp field (true/false),^(true|false)$,false#
        WITH MAX_RECORDS #MaxRecords,int,Maximum records per file (default: 10000),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for file operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger file operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic for the result: the store status or (for a read) the matching rows as a JSON array,,false#
        WITH QUERY #Query,string,Store: CLEAN:{table: sensor_data; data: {value.json}}. Read on demand (no data key): CLEAN:{table: sensor_data; filter: {}; sort: {timestamp: -1}; limit: 100} - rows go to DESTINATION_TOPIC. filter takes a value or $eq $ne $gt $gte $lt $lte $in $nin $regex; also skip and projection: [field],,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""File Storage connector for persisting data to CSV or JSON files with automatic rotation.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/file-storage""",

            // ----------------------------------------------------------------
            // Database route templates
            // ----------------------------------------------------------------

            ["CRATEDB"] = @"DEFINE ROUTE #RouteName,string,Name of the CrateDB route,^[A-Za-z0-9_]+$,false# WITH TYPE CRATEDB
    ADD CRATEDB_CONFIG
        WITH HOST #Host,string,CrateDB server hostname or IP address,,true#
        WITH PORT #Port,int,CrateDB port (default: 5432),^[0-9]+$,false#
        WITH DATABASE #Database,string,Default schema for events and STORE IN (default: doc),^[A-Za-z0-9_]+$,false#
        WITH USERNAME #Username,string,Database username,,true#
        WITH PASSWORD #Password,string,Database password,,true#
        WITH USE_SSL #UseSSL,bool,Connect with TLS (true/false; default: false),^(true|false)$,false#
        WITH TRUST_SERVER_CERTIFICATE #TrustCert,bool,With USE_SSL: require TLS without validating the certificate (true/false),^(true|false)$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Seconds to wait for a connection (default: 15),^[0-9]+$,false#
        WITH COMMAND_TIMEOUT #CmdTimeout,int,Seconds to wait for a query (default: 30; 0 waits forever),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for triggered operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results (required with EVERY),,false#
        WITH QUERY #Query,string,SQL query to execute (supports parameter replacement),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""CrateDB connector for storing and querying time-series data in CrateDB distributed database.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/cratedb""",

            // ----------------------------------------------------------------
            // AI Route Templates
            // ----------------------------------------------------------------

            ["MCP"] = @"DEFINE ROUTE #RouteName,string,Name of the MCP route,^[A-Za-z0-9_]+$,false# WITH TYPE MCP
    ADD MCP_CONFIG
        WITH SERVER_COMMAND #ServerCommand,string,MCP server command (e.g. npx),,false#
        WITH SERVER_ARGUMENTS #ServerArgs,string,Comma-separated arguments — each arg is a token (e.g. -y, @modelcontextprotocol/server-filesystem, /data),,false#
        WITH CLIENT_NAME #ClientName,string,MCP client identifier (default: CalrorelBroker),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MCP (Model Context Protocol) connector for AI tool integration and function calling.""
        WITH CATEGORY ""AI Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/mcp-routes""",

            // LLM: one route TYPE with flat WITH keys; provider is a config key, not a route type.
            // API_SURFACE/REASONING_EFFORT are OpenAI fields; CONTEXT_WINDOW and the timeouts are
            // Ollama-only; PRICE_* enables cost reporting.
            ["LLM"] = @"DEFINE ROUTE #RouteName,string,Name of the LLM route,^[A-Za-z0-9_]+$,false# WITH TYPE LLM
    ADD LLM_CONFIG
        WITH PROVIDER #Provider,string,LLM provider: ollama; openai; anthropic; gemini; compatible (default: ollama),^(ollama|openai|anthropic|gemini|compatible)$,false#
        WITH MODEL #Model,string,AI model name (e.g. llama3.2; gpt-4.1-mini; claude-sonnet-4-5; gemini-2.5-flash),,true#
        WITH BASE_URL #BaseUrl,string,Provider URL. Ollama defaults to http://localhost:11434; cloud providers use their own endpoint when omitted,,false#
        WITH API_KEY #ApiKey,string,API key for cloud providers. Use GET SECRET,,false#
        WITH API_SURFACE #ApiSurface,string,OpenAI API: auto; responses; chat_completions (default: auto = responses for openai; chat_completions for compatible),^(auto|responses|chat_completions)$,false#
        WITH REASONING_EFFORT #ReasoningEffort,string,Reasoning effort: none; low; medium; high; extra_high (default: medium for openai on responses; otherwise not sent),^(none|low|medium|high|extra_high)$,false#
        WITH TEMPERATURE #Temperature,double,Sampling temperature 0-2 (default: 0.7 on Ollama; unset on cloud providers),^[0-2](\.[0-9]+)?$,false#
        WITH MAX_TOKENS #MaxTokens,int,Maximum tokens per completion (default: 2048),^[0-9]+$,false#
        WITH PRICE_INPUT #PriceInput,double,Price per million input tokens; enables cost reporting,^[0-9]+(\.[0-9]+)?$,false#
        WITH PRICE_OUTPUT #PriceOutput,double,Price per million output tokens; enables cost reporting,^[0-9]+(\.[0-9]+)?$,false#
        WITH SYSTEM_PROMPT #SystemPrompt,string,System prompt for CALL LLM (agents supply their own),,false#
        WITH CONTEXT_WINDOW #ContextWindow,int,Ollama only: fixed num_ctx in tokens (default: sized from each prompt),^[0-9]+$,false#
        WITH MAX_CONTEXT_WINDOW #MaxContextWindow,int,Ollama only: largest num_ctx the broker picks (default: 32768),^[0-9]+$,false#
        WITH FIRST_OUTPUT_TIMEOUT #FirstOutputTimeout,int,Ollama only: seconds to the first streamed output; 0 = off (default: 120),^[0-9]+$,false#
        WITH IDLE_TIMEOUT #IdleTimeout,int,Ollama only: longest gap in seconds between streamed chunks; 0 = off (default: 60),^[0-9]+$,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""LLM (Large Language Model) connector for Ollama; OpenAI; Anthropic; Gemini or an OpenAI-compatible endpoint. Used by CALL LLM and by DEFINE AGENT … USES LLM ROUTE.""
        WITH CATEGORY ""AI Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/overview""",

            // ----------------------------------------------------------------
            // Media Route Templates
            // ----------------------------------------------------------------

            // Video frames are always JPEG and audio chunks always 16-bit PCM, so FORMAT is not a
            // key — WITH FORMAT is a reserved keyword.

            ["BARCODE"] = @"DEFINE ROUTE #RouteName,string,Name of the Barcode route,^[A-Za-z0-9_]+$,false# WITH TYPE BARCODE
    ADD BARCODE_CONFIG
        WITH SUPPORTED_FORMATS #SupportedFormats,string,Comma-separated barcode formats (e.g. QR_CODE; CODE_128; EAN_13),,false#
    ADD EVENT #EventName,string,Event name for barcode operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic with barcode image (base64) or data,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish barcode results,,false#
        WITH MODE #Mode,string,Operation mode: ""ENCODE"" or ""DECODE"",^(""ENCODE""|""DECODE"")$,true#
        WITH ENABLE_ANNOTATION #EnableAnnotation,bool,Annotate decoded barcode on image (true/false),^(true|false)$,false#
        WITH ANNOTATED_IMAGE_TOPIC #AnnotatedTopic,string,Topic to publish annotated image (for DECODE mode),,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Barcode connector for encoding/decoding barcodes (QR; Code128; EAN; etc.) with image annotation support.""
        WITH CATEGORY ""Media Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/media-routes""",

            ["VIDEO_INPUT"] = @"DEFINE ROUTE #RouteName,string,Name of the Video Input route,^[A-Za-z0-9_]+$,false# WITH TYPE VIDEO_INPUT
    ADD VIDEO_INPUT_CONFIG
        WITH SOURCE #Source,string,Video source: RTSP/HTTP URL; webcam:N (macOS/Linux); video=Device Name (Windows); or file path. Frames are always JPEG — do not use WITH FORMAT (reserved keyword).,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish video frames,,false#
        WITH FRAME_RATE #FrameRate,int,Frame rate for capture (1-60 fps),^[0-9]+$,false#
        WITH WIDTH #Width,int,Frame width in pixels,,false#
        WITH HEIGHT #Height,int,Frame height in pixels,,false#
        WITH QUALITY #Quality,int,FFmpeg MJPEG quantizer (1-31): lower values retain more detail but create larger MQTT frames; start with 5,,false#
    ADD EVENT #EventName,string,Event name for video control,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to control video capture,,false#
        WITH QUERY #Query,string,Control command: START; STOP; or CAPTURE <duration>,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Video Input connector for capturing video frames from RTSP streams; webcams; or files using FFmpeg.""
        WITH CATEGORY ""Media Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/media-routes""",

            // AUDIO_INPUT config is ADD AUDIO_INPUT_CONFIG. Output is always raw 16-bit PCM chunks.
            ["AUDIO_INPUT"] = @"DEFINE ROUTE #RouteName,string,Name of the Audio Input route,^[A-Za-z0-9_]+$,false# WITH TYPE AUDIO_INPUT
    ADD AUDIO_INPUT_CONFIG
        WITH SOURCE #Source,string,Audio source: mic:N (macOS/Linux); audio=Device Name (Windows); anullsrc; tone:440; or file path. Chunks are always 16-bit PCM — do not use WITH FORMAT (reserved keyword).,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish raw PCM chunks,,false#
        WITH SAMPLE_RATE #SampleRate,int,Capture sample rate in Hz (default: 16000),^[0-9]+$,false#
        WITH CHANNELS #Channels,int,Channel count: 1 (mono) or 2 (stereo) (default: 1),^[12]$,false#
        WITH CHUNK_MS #ChunkMs,int,PCM chunk duration in milliseconds (default: 100),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for audio control,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to control audio capture,,false#
        WITH QUERY #Query,string,Control command: START; STOP; or CAPTURE <duration>,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Audio Input connector for capturing microphone or file PCM with FFmpeg and publishing raw 16-bit chunks to MQTT.""
        WITH CATEGORY ""Media Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/media-routes""",

            ["VIDEO_OUTPUT"] = @"DEFINE ROUTE #RouteName,string,Name of the Video Output route,^[A-Za-z0-9_]+$,false# WITH TYPE VIDEO_OUTPUT
    ADD VIDEO_OUTPUT_CONFIG
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic with video frames (base64),,false#
        WITH OUTPUT_PROTOCOL #Protocol,string,Output protocol: HTTP; RTSP; UDP; TCP,^(HTTP|RTSP|UDP|TCP)$,false#
        WITH OUTPUT_PATH #OutputPath,string,Output path or port for streaming,,true#
    ADD EVENT #EventName,string,Event name for video streaming control,^[A-Za-z0-9_]+$,false#
        WITH QUERY #Query,string,Control command: START or STOP,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Video Output connector for streaming video frames from MQTT to HTTP/RTSP endpoints.""
        WITH CATEGORY ""Media Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/media-routes""",

            // ----------------------------------------------------------------
            // Industrial Route Templates
            // ----------------------------------------------------------------

            // The mapping interval is flat EVERY.
            ["MODBUS_TCP"] = @"DEFINE ROUTE #RouteName,string,Name of the MODBUS TCP route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_TCP
    ADD MODBUS_CONFIG
        WITH CONNECTION_TYPE #ConnType,string,Connection type: ""TCP"",^""TCP""$,false#
        WITH IP #IP,string,MODBUS TCP server IP address,,true#
        WITH PORT #Port,int,MODBUS TCP port (default: 502),^[0-9]+$,false#
        WITH SLAVE_ID #SlaveId,int,MODBUS slave/unit ID (1-247),^[0-9]+$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#
        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 1000),^[0-9]+$,false#
        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 1000),^[0-9]+$,false#
        WITH RETRY_COUNT #RetryCount,int,Number of retry attempts (default: 3),^[0-9]+$,false#
        WITH RETRY_DELAY #RetryDelay,int,Delay between retries in milliseconds (default: 100),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand MODBUS operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger MODBUS operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish MODBUS results,,false#
        WITH QUERY #Query,string,MODBUS operation in JSON format (e.g. {operation: READ_HOLDING_REGISTERS; start_address: 0; count: 10}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,MODBUS read operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Register/coil address (numeric value),,false#
            WITH ADDRESS_TYPE #AddrType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,false#
            WITH BIT_ADDRESS #BitAddress,int,Bit offset within register for BOOL (0-15),^[0-9]{1,2}$,false#
            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; FLOAT; DOUBLE,^(BOOL|BIT|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH WORD_ORDER #WordOrder,string,Word order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MODBUS TCP connector for reading/writing MODBUS registers and coils over TCP/IP with TAG-based polling and automatic batch optimization.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/modbus-tcp""",

            ["MODBUS_SERIAL"] = @"DEFINE ROUTE #RouteName,string,Name of the MODBUS Serial route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_SERIAL
    ADD MODBUS_CONFIG
        WITH CONNECTION_TYPE #ConnType,string,Connection type: SERIAL (optional; MODBUS_SERIAL implies it),^SERIAL$,false#
        WITH COM_PORT #ComPort,string,Serial port name (e.g. COM1; /dev/ttyUSB0),,false#
        WITH BAUD_RATE #BaudRate,int,Baud rate (e.g. 9600; 19200; 115200),^[0-9]+$,false#
        WITH PARITY #Parity,string,Parity: NONE; ODD; EVEN; MARK; SPACE,^(NONE|ODD|EVEN|MARK|SPACE)$,false#
        WITH DATA_BITS #DataBits,int,Data bits: 7 or 8,^[78]$,false#
        WITH STOP_BITS #StopBits,string,Stop bits: ONE; TWO; ONEPOINTFIVE,^(ONE|TWO|ONEPOINTFIVE)$,false#
        WITH SLAVE_ID #SlaveId,int,MODBUS slave/unit ID (1-247),^[0-9]+$,false#
        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 1000),^[0-9]+$,false#
        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 1000),^[0-9]+$,false#
        WITH RETRY_COUNT #RetryCount,int,Number of retry attempts (default: 3),^[0-9]+$,false#
        WITH RETRY_DELAY #RetryDelay,int,Delay between retries in milliseconds (default: 100),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand MODBUS operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger MODBUS operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish MODBUS results,,false#
        WITH QUERY #Query,string,MODBUS operation in JSON format (e.g. {operation: READ_HOLDING_REGISTERS; start_address: 0; count: 10}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,MODBUS read operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Register/coil address (numeric value),,false#
            WITH ADDRESS_TYPE #AddrType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,false#
            WITH BIT_ADDRESS #BitAddress,int,Bit offset within register for BOOL (0-15),^[0-9]{1,2}$,false#
            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; FLOAT; DOUBLE,^(BOOL|BIT|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH WORD_ORDER #WordOrder,string,Word order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""MODBUS Serial (RTU) connector for reading/writing MODBUS registers and coils over RS-232/RS-485 with TAG-based polling and automatic batch optimization.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/modbus-serial""",

            ["MODBUS_SERVER"] = @"DEFINE ROUTE #RouteName,string,Name of the Modbus server route,^[A-Za-z0-9_]+$,false# WITH TYPE MODBUS_SERVER
    ADD MODBUS_SERVER_CONFIG
        WITH CONNECTION_TYPE #ConnType,string,Transport: TCP (default) or SERIAL (RTU; experimental),^(TCP|SERIAL)$,false#
        WITH HOST #Host,string,[TCP] Bind interface to listen on (default: 0.0.0.0 = all interfaces),,false#
        WITH PORT #Port,int,[TCP] TCP port to listen on (default: 502),^[0-9]+$,false#
        WITH MAX_CONNECTIONS #MaxConnections,int,[TCP] Best-effort soft cap on concurrent master connections (default: 64),^[0-9]+$,false#
        WITH COM_PORT #ComPort,string,[SERIAL] Serial port name (e.g. COM1; /dev/ttyUSB0),,false#
        WITH BAUD_RATE #BaudRate,int,[SERIAL] Baud rate (e.g. 9600; 19200; 115200),^[0-9]+$,false#
        WITH PARITY #Parity,string,[SERIAL] Parity: NONE; ODD; EVEN; MARK; SPACE,^(NONE|ODD|EVEN|MARK|SPACE)$,false#
        WITH DATA_BITS #DataBits,int,[SERIAL] Data bits: 7 or 8,^[78]$,false#
        WITH STOP_BITS #StopBits,string,[SERIAL] Stop bits: ONE; TWO; ONEPOINTFIVE,^(ONE|TWO|ONEPOINTFIVE)$,false#
        WITH UNIT_ID #UnitId,int,Modbus unit ID the broker answers as (1-247; default: 1),^[0-9]+$,false#
        WITH ONE_BASED_ADDRESSES #OneBasedAddresses,bool,Treat plain numeric tag addresses as one-based (address 1 = PDU register 0; default: false),^(true|false)$,false#
        WITH PERSISTENCE #Persistence,string,Persist served values across restarts; master writes (HOLDING/COIL) recover authoritatively; INPUT/DISCRETE recover from live MQTT (default: false),^(true|false)$,false#
    ADD MAPPING #MappingName,string,Maps MQTT topics to Modbus registers/coils (one address per tag),^[A-Za-z0-9_]+$,false#
        WITH EVERY #SyncInterval,string,register->MQTT sync cadence (e.g. 500 MILLISECONDS; 1 SECOND; default 1000 ms),,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic; each tag binds to source_topic/tag_name (MQTT sets the register),,false#
        ADD TAG #TagName,string,Tag name (also the default topic leaf under SOURCE_TOPIC),^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Modbus register/coil address (0-65535),^[0-9]+$,true#
            WITH ADDRESS_TYPE #AddressType,string,Address type: HOLDING_REGISTER; INPUT_REGISTER; COIL; DISCRETE_INPUT,^(HOLDING_REGISTER|INPUT_REGISTER|COIL|DISCRETE_INPUT)$,true#
            WITH DATA_TYPE #DataType,string,Data type: BOOL; INT16; UINT16; INT32; UINT32; INT64; UINT64; FLOAT; DOUBLE; STRING,^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (2 bytes/register; registers = ceil(size/2)). Default 40 bytes (20 registers). Must resolve to <= 123 registers (FC16 write cap; <= 246 bytes). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,Explicit MQTT topic that sets this register (overrides mapping base),,false#
            WITH WRITABLE #Writable,string,Allow masters to write this address; writes publish to DESTINATION_TOPIC (HOLDING_REGISTER/COIL only),^(true|false)$,false#
            WITH DESTINATION_TOPIC #DestinationTopic,string,Topic to publish to when a master writes this address (writable tags),,false#
            WITH BYTE_ORDER #ByteOrder,string,Byte order for multi-byte types (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH WORD_ORDER #WordOrder,string,Word order for 32/64-bit types (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN|BigEndian|LittleEndian)$,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Decimal places for FLOAT/DOUBLE publishes (default: 2),^[0-9]+$,false#
            WITH PERSISTENCE #TagPersistence,string,Per-tag override of the route persistence default (true=force persist; false=never persist),^(true|false)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Modbus Server connector: the broker hosts a Modbus TCP slave exposing MQTT topics as registers/coils for external Modbus masters (SCADA/HMI/PLC). MQTT publishes set registers to SOURCE_TOPIC; master writes to WRITABLE addresses publish to DESTINATION_TOPIC.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/modbus-server""",

            ["SIEMENS_S7"] = @"DEFINE ROUTE #RouteName,string,Name of the Siemens S7 route,^[A-Za-z0-9_]+$,false# WITH TYPE SIEMENS_S7
    ADD S7_CONFIG
        WITH IP #IP,string,S7 PLC IP address,,true#
        WITH CPU_TYPE #CpuType,string,CPU type: S7200; S7300; S7400; S71200; S71500,^(S7200|S7300|S7400|S71200|S71500|S7-1200|S7-1500)$,false#
        WITH RACK #Rack,int,PLC Rack number (default: 0),^[0-9]+$,false#
        WITH SLOT #Slot,int,PLC Slot number (default: 1 for S7-1200/1500; 2 for S7-300),^[0-9]+$,false#
        WITH PORT #Port,int,TCP port for S7 connection (default: 102),^[0-9]+$,false#
        WITH CONNECTION_TYPE #ConnType,string,Connection type: PG; OP; S7BASIC (default: PG),^(PG|OP|S7BASIC|S7_BASIC)$,false#
        WITH RETRY_ATTEMPTS #RetryAttempts,int,Number of retry attempts (default: 3),^[0-9]+$,false#
        WITH RETRY_TIME_SECONDS #RetryTime,int,Seconds to wait between retries (default: 5),^[0-9]+$,false#
        WITH REFRESH_TIME_MS #RefreshTime,int,Refresh time in milliseconds (default: 1000),^[0-9]+$,false#
        WITH READ_TIMEOUT #ReadTimeout,int,Read timeout in milliseconds (default: 5000),^[0-9]+$,false#
        WITH WRITE_TIMEOUT #WriteTimeout,int,Write timeout in milliseconds (default: 5000),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand S7 operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger S7 operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish S7 results,,false#
        WITH QUERY #Query,string,S7 operation in JSON format (e.g. {operation: READ; address: DB1.DBW0; data_type: WORD; count: 10}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy mode),,false#
        WITH QUERY #Query,string,S7 read operation in JSON format (legacy mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 1 SECOND; 500 MILLISECONDS),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,S7 address (e.g. DB1.DBW100; M0.0; I0.0; Q0.0),,false#
            WITH ADDRESS_TYPE #AddrType,string,Address type: DATABLOCK; MEMORY; INPUT; OUTPUT; TIMER; COUNTER,,false#
            WITH DATA_TYPE #DataType,string,Data type: BOOL; BYTE; SINT; USINT; WORD; INT; UINT; DWORD; DINT; UDINT; LWORD; LINT; ULINT; REAL; FLOAT; LREAL; DOUBLE; STRING; CHAR; WCHAR; TIME; DATE; TOD; DTL; DATETIME; ARRAY; STRUCT,^(BOOL|BIT|BYTE|SINT|USINT|WORD|INT|UINT|UINT16|INT16|DWORD|DINT|UDINT|INT32|UINT32|LWORD|LINT|ULINT|INT64|UINT64|REAL|FLOAT|LREAL|DOUBLE|STRING|CHAR|WCHAR|TIME|DATE|TOD|DTL|DATETIME|DATE_AND_TIME|ARRAY|STRUCT)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|STRING|STRUCT)$,false#
            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#
            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#
            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH WRITABLE #Writable,bool,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH BYTE_ORDER #ByteOrder,string,Byte order: BIGENDIAN or LITTLEENDIAN (default: BIGENDIAN),^(BIGENDIAN|LITTLEENDIAN|BIG_ENDIAN|LITTLE_ENDIAN)$,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Siemens S7 PLC connector for reading/writing S7-200/300/400/1200/1500 PLCs with TAG-based polling and automatic batch optimization.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/siemens-s7""",

            ["ETHERNETIP"] = @"DEFINE ROUTE #RouteName,string,Name of the EtherNet/IP route,^[A-Za-z0-9_]+$,false# WITH TYPE ETHERNETIP
    ADD ETHERNETIP_CONFIG
        WITH IP #IP,string,EtherNet/IP device IP address,,true#
        WITH PORT #Port,int,EtherNet/IP port (default: 44818),^[0-9]+$,false#
        WITH POLLING_MS #PollingMs,int,Polling interval in milliseconds (default: 750),^[0-9]+$,false#
        WITH CONNECTION_TIMEOUT #ConnTimeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#
        WITH READ_WRITE_TIMEOUT #RWTimeout,int,Read/Write timeout in milliseconds (default: 3000),^[0-9]+$,false#
        WITH RETRY_ATTEMPTS #RetryAttempts,int,Number of retry attempts (default: 3),^[0-9]+$,false#
        WITH RETRY_TIME_SECONDS #RetryTime,int,Retry delay in seconds (default: 5),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand EtherNet/IP operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger EtherNet/IP operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish EtherNet/IP results,,false#
        WITH QUERY #Query,string,EtherNet/IP operation in JSON format (e.g. {operation: READ; address: 100.1.1.1; data_type: INT32}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,EtherNet/IP read operation in JSON format (legacy query mode),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,EtherNet/IP CIP address (ClassID.InstanceID.AttributeID.AttributeIndex),,true#
            WITH ADDRESS_TYPE #AddrType,string,Address type (for compatibility),,false#
            WITH DATA_TYPE #DataType,string,Data type: BOOLEAN; BOOL; BYTE; USINT; SINT; INT16; INT; UINT16; UINT; WORD; INT32; DINT; UINT32; UDINT; DWORD; INT64; LINT; UINT64; ULINT; LWORD; FLOAT32; REAL; FLOAT; FLOAT64; LREAL; DOUBLE; CHAR; WCHAR; TIME; DATE; TOD; ASCII; STRING; ARRAY; STRUCT,^(BOOLEAN|BOOL|BYTE|USINT|SINT|INT16|INT|UINT16|UINT|WORD|INT32|DINT|UINT32|UDINT|DWORD|INT64|LINT|UINT64|ULINT|LWORD|FLOAT32|REAL|FLOAT|FLOAT64|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|ASCII|STRING|ARRAY|STRUCT)$,true#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|DOUBLE|STRING|STRUCT)$,false#
            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#
            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#
            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH LENGTH #Length,int,Bytes to take from the primary CIP attribute starting at AttributeIndex (default: 1 in join mode; type-driven otherwise). For STRING tags this is the max string size in bytes. Alias: STRING_SIZE. Maps to the legacy asset's Length field.,^[0-9]+$,false#
            WITH BIT_ADDRESS #BitAddress,int,Bit position to extract from the underlying word (0-based; e.g. 5 selects bit 5 of a UINT16). Alias: BIT (matches the legacy asset field name),^[0-9]+$,false#
            WITH ENABLE_JOIN_ATTRIBUTE #EnableJoinAttribute,string,When true; perform a second CIP read against the JOIN_* attribute and concatenate it onto the primary read,^(true|false)$,false#
            WITH JOIN_CLASS_ID #JoinClassId,int,CIP Class ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#
            WITH JOIN_INSTANCE_ID #JoinInstanceId,int,CIP Instance ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#
            WITH JOIN_ATTRIBUTE_ID #JoinAttributeId,int,CIP Attribute ID of the joined attribute (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#
            WITH JOIN_INDEX #JoinIndex,int,Byte offset within the joined CIP attribute response where the joined slice starts (default: 0),^[0-9]+$,false#
            WITH JOIN_LENGTH #JoinLength,int,Number of bytes to take from the joined attribute starting at JOIN_INDEX (required when ENABLE_JOIN_ATTRIBUTE is true),^[0-9]+$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""EtherNet/IP connector for communication with Allen-Bradley PLCs and other CIP-compatible devices using explicit messaging.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/ethernetip""",

            ["OPCUA"] = @"DEFINE ROUTE #RouteName,string,Name of the OPC UA route,^[A-Za-z0-9_]+$,false# WITH TYPE OPCUA
    ADD OPCUA_CONFIG
        WITH ENDPOINT_URL #EndpointUrl,string,OPC UA server endpoint URL (e.g. opc.tcp://localhost:4840),,true#
        WITH AUTO_ACCEPT_UNTRUSTED_CERTIFICATES #AutoAccept,bool,Auto-accept untrusted certificates (true/false),^(true|false)$,false#
        WITH SUPPRESS_NONCE_VALIDATION_ERRORS #SuppressNonce,bool,Suppress nonce validation errors (true/false),^(true|false)$,false#
        WITH AUTH_MODE #AuthMode,int,Authentication mode: 0=Anonymous; 1=UserPassword; 2=Certificate,^[0-2]$,false#
        WITH USE_SECURITY #UseSecurity,bool,Enable security (true/false),^(true|false)$,false#
        WITH SECURITY_POLICY #SecurityPolicy,int,Security policy: 0=None; 1=Basic128Rsa15; 2=Basic256; 3=Basic256Sha256; 4=Aes128_Sha256_RsaOaep; 5=Aes256_Sha256_RsaPss,^[0-5]$,false#
        WITH MESSAGE_SECURITY #MessageSecurity,int,Message security: 0=None; 1=Sign; 2=SignAndEncrypt,^[0-2]$,false#
        WITH USERNAME #User,string,Username for authentication (if AUTH_MODE=1),,false#
        WITH PASSWORD #Password,string,Password for authentication (if AUTH_MODE=1),,false#
        WITH PKI_DIR #PkiDir,string,PKI directory for own/issuer/trusted/rejected certificate stores (default: OPC Foundation standard location); mount it in Docker so the certificate and trusted server certs survive restarts,,false#
        WITH CLIENT_CERT_PATH #ClientCertPath,string,Path to a user-supplied client certificate (.pfx/.p12 or PEM) used as the application instance certificate and the AUTH_MODE=2 identity; must carry an application URI SAN. Empty = auto-generate self-signed,,false#
        WITH CLIENT_KEY_PATH #ClientKeyPath,string,Optional separate PEM private-key file when CLIENT_CERT_PATH is a PEM without an inline key,,false#
        WITH CLIENT_CERT_PASSWORD #ClientCertPassword,string,Passphrase for the client private key (use GET SECRET),,false#
        WITH TIMEOUT #Timeout,int,Per-operation timeout in milliseconds (default: 90000),^[0-9]+$,false#
        WITH SESSION_TIMEOUT #SessionTimeout,int,OPC UA session lifetime in milliseconds (default: 60000; should be >= 5x KEEP_ALIVE_INTERVAL),^[0-9]+$,false#
        WITH KEEP_ALIVE_INTERVAL #KeepAliveInterval,int,OPC UA keep-alive ping interval in milliseconds (default: 5000),^[0-9]+$,false#
        WITH USE_BROWSE_PATH #UseBrowsePath,bool,Enable BrowsePath mode - treat all TAG addresses as browse paths (e.g. Aliases/MyNode) instead of NodeIds,^(true|false)$,false#
        WITH BROWSE_ROOT_PATH #BrowseRootPath,string,Root path for browsing when USE_BROWSE_PATH is enabled (default: Objects),,false#
    ADD EVENT #EventName,string,Event for on-demand OPC UA operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger OPC UA operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish OPC UA results,,false#
        WITH QUERY #Query,string,OPC UA operation in JSON format (e.g. {operation: READ; node_id: ns=2;i=2; data_type: INT32}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,OPC UA read operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,OPC UA NodeId (e.g. ns=2;s=MyVariable or ns=2;i=1234),,false#
            WITH ADDRESS_TYPE #AddrType,string,Address type (for compatibility; not used in OPC UA),,false#
            WITH DATA_TYPE #DataType,string,Data type: BOOLEAN; BOOL; SBYTE; SINT; BYTE; USINT; INT16; INT; WORD; UINT16; UINT; INT32; DINT; UINT32; UDINT; DWORD; INT64; LINT; UINT64; ULINT; LWORD; FLOAT; FLOAT32; REAL; DOUBLE; FLOAT64; LREAL; CHAR; WCHAR; TIME; DATE; TOD; STRING,^(BOOLEAN|BOOL|SBYTE|SINT|BYTE|USINT|INT16|INT|WORD|UINT16|UINT|INT32|DINT|UINT32|UDINT|DWORD|INT64|LINT|UINT64|ULINT|LWORD|FLOAT|FLOAT32|REAL|DOUBLE|FLOAT64|LREAL|CHAR|WCHAR|TIME|DATE|TOD|STRING)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH IS_ARRAY #IsArray,bool,Indicates if the value is an array (true/false; default: false),^(true|false)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""OPC UA connector for reading/writing OPC UA servers with TAG-based polling and comprehensive security options.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/opcua""",

            // OPCUA_SERVER: hosts an OPC UA server exposing MQTT-fed nodes. Per-tag SOURCE_TOPIC
            // overrides the mapping topic so one source can feed many nodes.
            ["OPCUA_SERVER"] = @"DEFINE ROUTE #RouteName,string,Name of the OPC UA server route,^[A-Za-z0-9_]+$,false# WITH TYPE OPCUA_SERVER
    ADD OPCUA_SERVER_CONFIG
        WITH SERVER_PORT #ServerPort,int,TCP port the hosted OPC UA server listens on (default: 4840),^[0-9]+$,false#
        WITH ENDPOINT_PATH #EndpointPath,string,Optional path appended to the server base address (e.g. /calrorel),,false#
        WITH ADVERTISED_HOST #AdvertisedHost,string,Host name or address the server tells clients to connect to (default: the machine host name). Set it when clients reach the server through a Service or load balancer. Host only: no opc.tcp://, port or path,,false#
        WITH APPLICATION_NAME #AppName,string,OPC UA application name; also the certificate CN (default: CalrorelBroker_OpcUaServer),,false#
        WITH APPLICATION_URI #AppUri,string,OPC UA application URI; must match the certificate SAN URI (default: urn:hostname:Calrorel:RouteName),,false#
        WITH NAMESPACE_URI #NamespaceUri,string,Namespace URI for exposed nodes (default: urn:calrorel:opcua:RouteName),,false#
        WITH ROOT_FOLDER #RootFolder,string,Root folder under Objects holding all route nodes (default: route name),,false#
        WITH PKI_DIR #PkiDir,string,PKI directory for own/issuer/trusted/rejected certificate stores (default: OPC Foundation standard location),,false#
        WITH USE_SECURITY #UseSecurity,bool,Offer a signed/encrypted endpoint (true/false),^(true|false)$,false#
        WITH SECURITY_POLICY #SecurityPolicy,int,Security policy offered: 0=None; 1=Basic128Rsa15; 2=Basic256; 3=Basic256Sha256; 4=Aes128_Sha256_RsaOaep; 5=Aes256_Sha256_RsaPss,^[0-5]$,false#
        WITH MESSAGE_SECURITY #MessageSecurity,int,Message security offered: 0=None; 1=Sign; 2=SignAndEncrypt (requires SECURITY_POLICY>=1),^[0-2]$,false#
        WITH ALLOW_ANONYMOUS #AllowAnonymous,bool,Offer anonymous login (default: true; if false set USERNAME/PASSWORD or ALLOW_CERTIFICATE_AUTH),^(true|false)$,false#
        WITH USERNAME #User,string,Username for username/password login (use GET ENV/GET SECRET),,false#
        WITH PASSWORD #Password,string,Password for username/password login (use GET ENV/GET SECRET),,false#
        WITH ALLOW_CERTIFICATE_AUTH #AllowCertAuth,bool,Offer X.509 certificate user authentication (default: false),^(true|false)$,false#
        WITH ALLOW_NO_SECURITY #AllowNoSecurity,bool,When USE_SECURITY is true also offer a None/None endpoint for testing (default: false),^(true|false)$,false#
        WITH AUTO_ACCEPT_UNTRUSTED_CERTIFICATES #AutoAccept,bool,Auto-trust connecting client certificates (otherwise rejected; default: false),^(true|false)$,false#
        WITH PERSISTENCE #Persistence,string,Persist served node values across restarts; client-writable nodes recover authoritatively; MQTT-fed nodes recover from live MQTT (default: false),^(true|false)$,false#
    ADD MAPPING #MappingName,string,Maps a base MQTT topic to OPC UA nodes (one node per tag),^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic; each tag binds to source_topic/tag_name (MQTT sets the node; writable nodes publish back here),,false#
        ADD TAG #TagName,string,Node name (becomes ns=2;s=root_folder/tag_name unless ADDRESS is set),^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Optional explicit OPC UA NodeId string identifier (default: root_folder/tag_name),,false#
            WITH DATA_TYPE #DataType,string,Node data type: BOOL; INT16; UINT16; INT32; UINT32; INT64; UINT64; FLOAT; DOUBLE; STRING; ARRAY (one-dimension); STRUCT (modeled object),^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING|ARRAY|STRUCT)$,false#
            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Element type for ARRAY nodes,^(BOOL|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING)$,false#
            WITH ARRAY_SIZE #ArraySize,int,Number of elements for ARRAY nodes (0 = unbounded),^[0-9]+$,false#
            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct fields (name:type; comma-separated) for STRUCT nodes; one child variable per field bound by name to a JSON sub-key. The binary name:offset:type:size form is also accepted (offset/size ignored),,false#
            WITH SOURCE_TOPIC #SourceTopic,string,Explicit MQTT topic bound to this node (overrides mapping base),,false#
            WITH WRITABLE #Writable,string,Allow OPC UA clients to write this node (writes publish to SOURCE_TOPIC; ARRAY and STRUCT supported — a STRUCT field write republishes the merged object),^(true|false)$,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Decimal places for FLOAT/DOUBLE node-write publishes (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Clamp minimum applied to client writes,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Clamp maximum applied to client writes,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH PERSISTENCE #TagPersistence,string,Per-tag override of the route persistence default (true=force persist; false=never persist),^(true|false)$,false#
            WITH DESCRIPTION #Description,string,Node description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""OPC UA Server connector: hosts an OPC UA server exposing MQTT topics as nodes for external SCADA/PLC clients, with bidirectional bindings, wildcard dynamic nodes, and full security.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/opcua-server""",

            // ----------------------------------------------------------------
            // Factory Automation Route Templates
            // ----------------------------------------------------------------

            ["ADS"] = @"DEFINE ROUTE #RouteName,string,Name of the ADS route,^[A-Za-z0-9_]+$,false# WITH TYPE ADS
    ADD ADS_CONFIG
        WITH LOCAL_NET_ID #LocalNetId,string,Local AMS Net ID (format: x.x.x.x.x.x). Not used yet: the local AMS router supplies it,,false#
        WITH LOCAL_ROUTE_TO_TARGET #LocalRouteToTarget,string,Route name on local machine. Not used yet: create the AMS route yourself,,false#
        WITH LOCAL_HOST_NAME #LocalHostName,string,Local host name (optional),,false#
        WITH TARGET_NET_ID #TargetNetId,string,Target PLC AMS Net ID (format: x.x.x.x.x.x),,true#
        WITH TARGET_IP #TargetIp,string,Target PLC IP address,,true#
        WITH TARGET_PORT #TargetPort,int,ADS port (typically 851 for TwinCAT 3; 801 for TwinCAT 2),^[0-9]+$,false#
        WITH TARGET_ROUTE_TO_LOCAL #TargetRouteToLocal,string,Route name on target PLC. Not used yet: create the AMS route yourself,,false#
        WITH TARGET_USER #TargetUser,string,Username for route creation (Administrator). Not used yet: create the AMS route yourself,,false#
        WITH TARGET_PASSWORD #TargetPassword,string,Password for route creation. Not used yet: create the AMS route yourself,,false#
        WITH TIMEOUT #Timeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#
        WITH AUTO_DISCOVERY #AutoDiscovery,bool,Enable automatic symbol discovery (true/false),^(true|false)$,false#
        WITH DISCOVERY_BASE_TOPIC #DiscoveryBaseTopic,string,Base MQTT topic for discovered symbols (default: ads/discovery),,false#
        WITH DISCOVERY_DEFAULT_QOS #DiscoveryQoS,int,Default QoS for discovered symbols (0-2),^[0-2]$,false#
        WITH DISCOVERY_DEFAULT_RETAIN #DiscoveryRetain,bool,Default retain flag for discovered symbols,^(true|false)$,false#
        WITH DISCOVERY_DEFAULT_TRIGGER #DiscoveryTrigger,int,Default trigger mode: 0=OnStart; 1=OnChange; 2=Cyclic,^[0-2]$,false#
        WITH DISCOVERY_DEFAULT_CYCLE #DiscoveryCycle,int,Default polling cycle for discovered symbols in milliseconds,^[0-9]+$,false#
        WITH DISCOVERY_FILTER_INCLUDES #FilterIncludes,string,Include patterns (comma-separated; * wildcard; default: *),,false#
        WITH DISCOVERY_FILTER_EXCLUDES #FilterExcludes,string,Exclude patterns (comma-separated; * wildcard),,false#
        WITH DISCOVERY_MAX_DEPTH #MaxDepth,int,Structure expansion depth (default: 3),^[0-9]+$,false#
        WITH DISCOVERY_PARALLEL_READING #ParallelReading,bool,Enable parallel reading for large projects,^(true|false)$,false#
        WITH DISCOVERY_BATCH_SIZE #BatchSize,int,Batch size for parallel reading (default: 50),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand ADS operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger ADS operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish ADS results,,false#
        WITH QUERY #Query,string,ADS operation in JSON format (e.g. {operation: READ; symbol: GVL_Production.state; data_type: INT}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,ADS read operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,ADS symbol path (e.g. GVL_Production.state) or index group/offset,,true#
            WITH ADDRESS_TYPE #AddrType,string,Address type: SYMBOL or INDEX,^(SYMBOL|INDEX)$,false#
            WITH DATA_TYPE #DataType,string,TwinCAT data type,^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|STRING|ARRAY|STRUCT)$,true#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|WORD|INT|UINT|DWORD|DINT|UDINT|LWORD|LINT|ULINT|REAL|LREAL|STRING|STRUCT)$,false#
            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT arrays),^[0-9]+$,false#
            WITH ARRAY_START_OFFSET #ArrayStartOffset,int,Offset in bytes to skip before array data (default: 0),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_HEADER_SIZE #ArrayElementHeaderSize,int,Header bytes to skip per element (default: 0),^[0-9]+$,false#
            WITH STRUCT_FIELD_DEFINITIONS #StructFieldDefs,string,Struct field definitions: name:offset:type:size (comma-separated),,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""ADS connector for Beckhoff TwinCAT PLCs with TAG-based polling; AutoDiscovery; and bidirectional communication.""
        WITH STATUS ""beta""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/ads""",

            ["ALLEN_BRADLEY"] = @"DEFINE ROUTE #RouteName,string,Name of the Allen Bradley route,^[A-Za-z0-9_]+$,false# WITH TYPE ALLEN_BRADLEY
    ADD ALLEN_BRADLEY_CONFIG
        WITH IP #IP,string,PLC IP address,,true#
        WITH DEVICE_FAMILY #DeviceFamily,int,Device family: 0=ControlLogix; 1=PLC5; 2=SLC500; 3=ControlLogixPLC5; 4=Micro800; 5=MicroLogix; 6=Omron,^[0-6]$,false#
        WITH PORT #Port,int,PLC communication port (default: 44818),^[0-9]+$,false#
        WITH SLOT #Slot,int,CPU slot number (default: 0),^[0-9]+$,false#
        WITH PATH #Path,string,Path to PLC for routing (format: 1;0),^[0-9;,]+$,false#
        WITH TIMEOUT #Timeout,int,Connection timeout in milliseconds (default: 5000),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for Allen Bradley operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,Allen Bradley operation in JSON format (e.g. {operation: READ; variable: MainCounter; data_type: INT}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,Allen Bradley operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 500 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Variable name in PLC (e.g. MainCounter; Temp_Sensor),,true#
            WITH ADDRESS_TYPE #AddrType,string,Address type: SYMBOL (default),^(SYMBOL|PATH)$,false#
            WITH DATA_TYPE #DataType,string,Data type,^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|STRING)$,true#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Allen Bradley connector for Rockwell Automation PLCs with TAG-based polling and bidirectional communication.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/allen-bradley""",

            ["FINS"] = @"DEFINE ROUTE #RouteName,string,Name of the OMRON FINS route,^[A-Za-z0-9_]+$,false# WITH TYPE FINS
    ADD FINS_CONFIG
        WITH IP #IP,string,Target Omron device IP address,,true#
        WITH PORT #Port,int,FINS protocol port (default: 9600),^[0-9]+$,false#
        WITH PROTOCOL #Protocol,string,Protocol type: TCP or UDP (default: TCP),^(TCP|UDP)$,false#
        WITH LOCAL_NODE #LocalNode,int,Local node address (0-255),^[0-9]{1,3}$,false#
        WITH REMOTE_NODE #RemoteNode,int,Remote node address - target PLC (0-255),^[0-9]{1,3}$,false#
        WITH TIMEOUT #Timeout,int,Connection timeout in seconds (default: 2),^[0-9]+$,false#
        WITH RETRIES #Retries,int,Number of retries for FINS communication (default: 5),^[0-9]+$,false#
        WITH POLLING #Polling,int,Polling interval in milliseconds (default: 200),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event for on-demand OMRON FINS operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger FINS operation,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish FINS results,,false#
        WITH QUERY #Query,string,FINS operation in JSON format (e.g. {operation: READ; memory_area: DM; address: 100; data_type: INT}),,false#
    ADD MAPPING #MappingName,string,Mapping for continuous polling or TAG-based reading,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic to publish tag data (tags will publish to source_topic/tag_name),,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish polled data (legacy query mode),,false#
        WITH QUERY #Query,string,OMRON FINS operation in JSON format (legacy query mode),,false#
        WITH EVERY #PollInterval,string,Polling interval (e.g. 200 MILLISECONDS; 1 SECOND),,false#
        ADD TAG #TagName,string,Tag name for data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,Data address in PLC memory (e.g. 400; 420; 500),,true#
            WITH BIT_ADDRESS #BitAddress,int,Bit address for bit-specific data types (0-15),^[0-9]{1,2}$,false#
            WITH DATA_TYPE #DataType,string,FINS data type,^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE|CHAR|WCHAR|TIME|DATE|TOD|ASCII|STRING|ARRAY)$,true#
            WITH MEMORY_TYPE #MemoryType,string,Memory area type (default: DM),^(CIO|WR|HR|AR|DM|CNT|TIM|EM|0|1|2|3|4|5|6|7)$,false#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH ARRAY_ELEMENT_TYPE #ArrayElementType,string,Array element type (required for ARRAY),^(BOOL|BYTE|SINT|USINT|INT|UINT|WORD|DINT|UDINT|DWORD|LINT|ULINT|LWORD|REAL|FLOAT|LREAL|DOUBLE)$,false#
            WITH ARRAY_SIZE #ArraySize,int,Number of elements in array (required for ARRAY),^[0-9]+$,false#
            WITH ARRAY_ELEMENT_LENGTH #ArrayElementLength,int,Length of each element in bytes (for STRING/STRUCT array elements),^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data,,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (if writable),,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false)$,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. °C; bar; RPM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""OMRON FINS connector for Omron PLCs with TAG-based polling; multiple memory areas; and bidirectional communication.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/fins""",

            // ----------------------------------------------------------------
            // BACnet/IP Route Template
            // ----------------------------------------------------------------
            ["BACNET"] = @"DEFINE ROUTE #RouteName,string,Name of the BACnet route,^[A-Za-z0-9_]+$,false# WITH TYPE BACNET
    ADD BACNET_CONFIG
        WITH IP #IP,string,Remote device IPv4 or hostname — required when DIRECT_IP true; strongly recommended otherwise (alias HOST/ADDRESS),,false#
        WITH PORT #Port,int,Remote device BACnet/IP UDP listen port — where the controller receives traffic (default: 47808),^[0-9]+$,false#
        WITH LOCAL_PORT #LocalPort,int,Local broker UDP bind port on this host — not the device port (0 = OS ephemeral),^[0-9]+$,false#
        WITH DEVICE_ID #DeviceId,int,Target BACnet device instance number (required),,true#
        WITH TIMEOUT #Timeout,int,Communication timeout in seconds (default: 3),^[0-9]+$,false#
        WITH RETRIES #Retries,int,Number of retries on communication failure (default: 3),^[0-9]+$,false#
        WITH DISCOVERY_TIMEOUT #DiscoveryTimeout,int,WhoIs/IAm discovery timeout in seconds (default: 5),^[0-9]+$,false#
        WITH DIRECT_IP #DirectIp,string,Skip Who-Is/I-Am and use IP:PORT directly (true/false; BACnet/IP only),^(true|false|1|0)$,false#
        WITH WRITE_PRIORITY #WritePriority,int,BACnet write priority 1-16 (default 8),^[0-9]+$,false#
        WITH MAX_APDU #MaxApdu,int,Max APDU length (default: 1476 for BACnet/IP),^[0-9]+$,false#
        WITH COV_LIFETIME #CovLifetime,int,Default COV subscription lifetime in seconds. 0 means infinite (default: 300),^[0-9]+$,false#
        WITH COV_CONFIRMED #CovConfirmed,string,Request confirmed COV notifications (true/false),^(true|false|1|0)$,false#
        WITH LOCAL_DEVICE_ID #LocalDeviceId,int,Local BACnet device instance for I-Am when receiving alarms (required with WITH ALARMS or tag WITH ALARM),^[0-9]+$,false#
        WITH ALARMS #AlarmsEnabled,bool,Publish all device Event-Notifications to the device-wide alarm topic (optional; works with per-tag WITH ALARM),^(true|false)$,false#
        WITH ALARMS_TOPIC #AlarmsTopic,string,Device-wide alarm MQTT topic when ALARMS is enabled (default: bacnet/{route}/alarms),,false#
    ADD EVENT #EventName,string,Event for on-demand BACnet operations (alarm ack auto-registers on {tag_topic}/alarms/ack when WITH ALARM true),^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger BACnet operation (required),,true#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish BACnet results (required),,true#
        WITH QUERY #Query,string,BACnet operation: READ:AI:0:PRESENT_VALUE; WRITE:AV:0:PRESENT_VALUE:72.5; or ACK:AV:0:HIGH_LIMIT:note (required),,true#
    ADD MAPPING #MappingName,string,Mapping for TAG-based polling or COV subscriptions,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Base MQTT topic (required unless each tag sets SOURCE_TOPIC); tags publish to source_topic/tag_name,,false#
        WITH EVERY #PollInterval,string,Polling interval for non-COV tags — required when mapping has polled tags (e.g. 5 SECONDS),,false#
        ADD TAG #TagName,string,Tag name for BACnet data point,^[A-Za-z0-9_]+$,false#
            WITH ADDRESS #Address,string,BACnet object address OBJECT_TYPE:INSTANCE (e.g. AI:0; ANALOG_INPUT:0; MSV:1),,true#
            WITH ADDRESS_TYPE #AddressType,string,BACnet property to read/write (default: PRESENT_VALUE),^[A-Z_]+$,false#
            WITH DATA_TYPE #DataType,string,Data type,^(BOOL|INT8|UINT8|INT16|UINT16|INT32|UINT32|INT64|UINT64|FLOAT|DOUBLE|STRING|CHAR)$,true#
            WITH LENGTH #Length,int,[STRING only] Max string size in BYTES (default: 256). Alias: STRING_SIZE.,^[0-9]+$,false#
            WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to publish tag data (overrides mapping SOURCE_TOPIC),,false#
            WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to subscribe for writes (required when WRITABLE is true),,false#
            WITH WRITABLE #Writable,string,Allow writing to this tag (true/false),^(true|false|1|0)$,false#
            WITH SCALING #Scaling,double,Scaling factor for value transformation (default: 1.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH OFFSET #Offset,double,Offset for value transformation (default: 0.0),^-?[0-9]+(\.[0-9]+)?$,false#
            WITH UNIT #Unit,string,Engineering unit (e.g. degC; %RH; Pa; CFM),,false#
            WITH DECIMAL_PLACES #DecimalPlaces,int,Number of decimal places (default: 2),^[0-9]+$,false#
            WITH MIN_VALUE #MinValue,double,Minimum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH MAX_VALUE #MaxValue,double,Maximum allowed value,^-?[0-9]+(\.[0-9]+)?$,false#
            WITH WRITE_LIMIT #WriteLimit,string,Write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default) or CLAMP sends the nearest limit,^(REJECT|CLAMP)$,false#
            WITH DEADBAND #Deadband,double,Minimum change to publish (default: 0.0),^[0-9]+(\.[0-9]+)?$,false#
            WITH COV #EnableCov,string,Subscribe to BACnet COV for this tag instead of polling (true/false),^(true|false|1|0)$,false#
            WITH COV_LIFETIME #CovLifetime,int,COV subscription lifetime in seconds (overrides route default),^[0-9]+$,false#
            WITH COV_CONFIRMED #CovConfirmed,string,Request confirmed COV for this tag (true/false),^(true|false|1|0)$,false#
            WITH ALARM #EnableAlarm,string,Enable BACnet alarm notifications for this tag on {tag_topic}/alarms; auto-registers {alarm_topic}/ack (true/false),^(true|false|1|0)$,false#
            WITH ALARM_TOPIC #AlarmTopic,string,MQTT topic for this tag's alarm JSON (default: {tag SOURCE_TOPIC}/alarms),,false#
            WITH PUBLISH_MODE #PublishMode,string,Publish mode: VALUE_ONLY or JSON (default: VALUE_ONLY),^(VALUE_ONLY|JSON)$,false#
            WITH DESCRIPTION #Description,string,Tag description for documentation,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""BACnet/IP connector for building automation devices (ASHRAE 135) with TAG-based polling, COV, Alarms and on-demand ReadProperty/WriteProperty events.""
        WITH CATEGORY ""Industrial Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/industrial/bacnet""",

            // ----------------------------------------------------------------
            // Cloud Connector Route Templates
            // ----------------------------------------------------------------

            ["SNOWFLAKE"] = @"DEFINE ROUTE #RouteName,string,Name of the Snowflake route,^[A-Za-z0-9_]+$,false# WITH TYPE SNOWFLAKE
    ADD SNOWFLAKE_CONFIG
        WITH CONNECTION_STRING #ConnString,string,Snowflake connection string,,true#
        WITH WAREHOUSE #Warehouse,string,Snowflake warehouse name (ignored if the connection string sets WAREHOUSE),,false#
        WITH DATABASE #Database,string,Database name (ignored if the connection string sets DB),,false#
        WITH SCHEMA #Schema,string,Schema name (ignored if the connection string sets SCHEMA),,false#
        WITH ROLE #Role,string,Role for the session (ignored if the connection string sets ROLE),,false#
        WITH QUERY_TIMEOUT #QueryTimeout,int,Query timeout in seconds (default: 60),^[0-9]+$,false#
        WITH POOL_SIZE #PoolSize,int,Session pool size (default: 10; ignored if the connection string sets MAXPOOLSIZE),^[0-9]+$,false#
        WITH MAX_RETRY_SECONDS #MaxRetrySeconds,int,Seconds a STORE IN row is retried when the connection drops (default: 300; 0 disables the retry),^[0-9]+$,false#
    ADD EVENT #EventName,string,Event name for Snowflake operations,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic to trigger the query,,false#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic to publish results,,false#
        WITH QUERY #Query,string,SQL query to execute,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Snowflake cloud data warehouse connector for analytics and data storage.""
        WITH CATEGORY ""Data Storage Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/data-storage/snowflake""",

            // ----------------------------------------------------------------
            // IoT Platform & Streaming Route Templates
            // ----------------------------------------------------------------

            // Each Kafka event sets its DIRECTION: out produces to Kafka, in consumes from Kafka.
            ["KAFKA"] = @"DEFINE ROUTE #RouteName,string,Name of the Kafka route,^[A-Za-z0-9_]+$,false# WITH TYPE KAFKA
    ADD KAFKA_CONFIG
        WITH BROKER_ADDRESS #KafkaBroker,string,Kafka bootstrap servers (comma-separated, e.g. localhost:9092 or host1:9092,host2:9092),,true#
        WITH GROUP_ID #GroupId,string,Kafka consumer group ID,,false#
        WITH SECURITY_PROTOCOL #SecurityProtocol,string,Security protocol (PLAINTEXT/SSL/SASL_PLAINTEXT/SASL_SSL),^(PLAINTEXT|SSL|SASL_PLAINTEXT|SASL_SSL)$,false#
        WITH SASL_MECHANISM #SaslMechanism,string,SASL mechanism (PLAIN/SCRAM-SHA-256/SCRAM-SHA-512),^(PLAIN|SCRAM-SHA-256|SCRAM-SHA-512)$,false#
        WITH SASL_USERNAME #SaslUsername,string,SASL username (use GET ENV/GET SECRET),,false#
        WITH SASL_PASSWORD #SaslPassword,string,SASL password (use GET SECRET),,false#
        WITH SSL_CA_LOCATION #SSLCACert,string,Path to CA certificate,,false#
        WITH SSL_CERTIFICATE_LOCATION #SSLClientCert,string,Path to client certificate,,false#
        WITH SSL_KEY_LOCATION #SSLKey,string,Path to client key,,false#
        WITH SSL_KEYSTORE_PASSWORD #SSLKeystorePassword,string,SSL keystore or key password,,false#
        WITH AUTO_OFFSET_RESET #AutoOffset,string,Consumer offset reset (Earliest/Latest),^(Earliest|Latest)$,false#
        WITH ENABLE_AUTO_COMMIT #EnableAutoCommit,bool,Enable consumer offset auto-commit (true/false),^(true|false)$,false#
        WITH ACKS #Acks,string,Producer acks: 0 (none) / 1 (leader) / all (default),^(0|1|[Aa][Ll][Ll])$,false#
        WITH FETCH_MAX_BYTES #FetchMaxBytes,int,Max bytes per consumer fetch response,^[0-9]+$,false#
        WITH QUEUED_MAX_MESSAGES_KB #QueuedMaxMessagesKb,int,Max KB buffered per partition in the consumer (default 65536),^[0-9]+$,false#
        WITH FLUSH_TIMEOUT_MS #FlushTimeoutMs,int,Producer flush timeout on route stop in ms (default 5000),^[0-9]+$,false#
        WITH LINGER_MS #LingerMs,int,Producer batching wait in ms before sending (librdkafka default 5),^[0-9]+$,false#
        WITH BATCH_SIZE #BatchSize,int,Max producer batch size in bytes (librdkafka default 1000000),^[0-9]+$,false#
        WITH COMPRESSION_TYPE #CompressionType,string,Producer compression: none/gzip/snappy/lz4/zstd,^(none|gzip|snappy|lz4|zstd)$,false#
    ADD EVENT #EventName,string,Event name for Kafka produce or consume,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,Broker MQTT topic (out) or Kafka topic to subscribe (in),,true#
        WITH DESTINATION_TOPIC #DestTopic,string,Kafka topic (out) or broker MQTT topic (in),,true#
        WITH DIRECTION #Direction,string,Event direction: in or out,^(in|out)$,true#
        WITH QUERY #Query,string,Optional Kafka message key for produce (out) events,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""Kafka connector for bidirectional communication between the MQTT broker and Kafka clusters. Handles both producing and consuming, supports robust secure integration and flexible event mapping.""
        WITH CATEGORY ""Streaming Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/streaming/kafka""",

            // ----------------------------------------------------------------
            // gRPC Route Template
            // ----------------------------------------------------------------

            // gRPC: service, method, RPC type and deadline may be set per event; GRPC_CONFIG
            // provides the fallback.
            ["GRPC"] = @"DEFINE ROUTE #RouteName,string,Name of the gRPC route,^[A-Za-z0-9_]+$,false# WITH TYPE GRPC
    ADD GRPC_CONFIG
        WITH ADDRESS #Address,string,gRPC host name or IP,,true#
        WITH PORT #Port,int,gRPC port (default: 443),^[0-9]+$,false#
        WITH USE_TLS #UseTls,bool,Use TLS for the channel (true/false),^(true|false)$,false#
        WITH SERVICE #Service,string,Default fully-qualified protobuf service (package.Service). An event may override it; every event must resolve a service,,false#
        WITH METHOD #Method,string,Default RPC method. An event may override it; every event must resolve a method,,false#
        WITH RPC_TYPE #RpcType,string,gRPC method kind: UNARY SERVER_STREAM CLIENT_STREAM BIDI,^(UNARY|SERVER_STREAM|CLIENT_STREAM|BIDI)$,false#
        WITH DEADLINE #Deadline,int,Call deadline in seconds (default: 30),^[0-9]+$,false#
        WITH IDLE_TIMEOUT #IdleTimeout,int,Seconds of silence before CloseSend on CLIENT_STREAM/BIDI (default: 5),^[0-9]+$,false#
        WITH SESSION_SCOPE #SessionScope,string,BIDI Call key: TOPIC (default one Call per source topic) or EVENT (one Call shared across SOURCE + topics until idle or empty CloseSend),^(TOPIC|EVENT)$,false#
        WITH METADATA #Metadata,string,Extra initial metadata as JSON object or key=value pairs,,false#
        WITH CLIENT_AUTH #ClientAuth,string,Outbound auth: NONE API_KEY BEARER OAUTH2_CLIENT_CREDENTIALS OAUTH2_REFRESH_TOKEN OAUTH2_JWT_BEARER GOOGLE_METADATA,^(NONE|API_KEY|BEARER|OAUTH2_CLIENT_CREDENTIALS|OAUTH2_REFRESH_TOKEN|OAUTH2_JWT_BEARER|GOOGLE_METADATA)$,false#
        WITH TOKEN_AUTH #TokenAuth,string,Token endpoint auth: CLIENT_SECRET_BASIC CLIENT_SECRET_POST PRIVATE_KEY_JWT,^(CLIENT_SECRET_BASIC|CLIENT_SECRET_POST|PRIVATE_KEY_JWT)$,false#
        WITH ISSUER #Issuer,string,OIDC issuer URL used to discover token_endpoint,,false#
        WITH TOKEN_URL #TokenUrl,string,Token endpoint URL (skips OIDC discovery),,false#
        WITH CLIENT_ID #ClientId,string,OAuth client id (use GET ENV/GET SECRET),,false#
        WITH CLIENT_SECRET #ClientSecret,string,OAuth client secret (use GET SECRET),,false#
        WITH REFRESH_TOKEN #RefreshToken,string,OAuth refresh token (use GET SECRET),,false#
        WITH SCOPE #Scope,string,OAuth scope string,,false#
        WITH SERVICE_ACCOUNT #ServiceAccount,string,Google service-account JSON (use GET SECRET),,false#
        WITH CLIENT_ASSERTION_KEY #ClientAssertionKey,string,PEM or JWK used for PRIVATE_KEY_JWT (use GET SECRET),,false#
        WITH BEARER_TOKEN #BearerToken,string,Static Bearer token when CLIENT_AUTH is BEARER (use GET SECRET),,false#
        WITH API_KEY #ApiKey,string,API key value when CLIENT_AUTH is API_KEY (use GET SECRET),,false#
        WITH AUTH_HEADER #AuthHeader,string,Header or metadata key for API_KEY (default: X-API-Key),,false#
    ADD EVENT #EventName,string,Event that maps one MQTT topic to one gRPC Call,^[A-Za-z0-9_]+$,false#
        WITH SOURCE_TOPIC #SourceTopic,string,MQTT topic that supplies request bytes,,true#
        WITH DESTINATION_TOPIC #DestTopic,string,MQTT topic that receives response bytes,,true#
        WITH SERVICE #EventService,string,Protobuf service for this event; falls back to GRPC_CONFIG,,false#
        WITH METHOD #EventMethod,string,RPC method for this event; falls back to GRPC_CONFIG,,false#
        WITH RPC_TYPE #EventRpcType,string,UNARY SERVER_STREAM CLIENT_STREAM or BIDI; falls back to GRPC_CONFIG,^(UNARY|SERVER_STREAM|CLIENT_STREAM|BIDI)$,false#
        WITH DEADLINE #EventDeadline,int,Call deadline in seconds; falls back to GRPC_CONFIG,^[0-9]+$,false#
        WITH METADATA #EventMetadata,string,Extra metadata for this event. Overlays GRPC_CONFIG; the same key here wins,,false#
    ADD ROUTE_CONFIG
        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#
        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#
        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#
        WITH CLUSTER_NODE #ClusterNode,string,In a cluster; the node that runs this route (or its scheduled events); leave empty to let the cluster choose,,false#
    ADD METADATA
        WITH DESCRIPTION ""gRPC connector that maps MQTT topics to unary, server-stream, client-stream, and bidirectional Calls.""
        WITH CATEGORY ""Streaming Connectors""
        WITH DOCLINK ""https://docs.calrorel.org/lot-language/routes/streaming/grpc"""
        });

        // ---------------------------------------------------------------
        // Compilation aliases
        //
        // Translates alternative connector type names into the canonical route type names.
        // Keys are matched case-insensitively; values are canonical broker type names.
        // ---------------------------------------------------------------
        private static readonly Dictionary<string, string> CompilationAliases =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                // Data store aliases.
                ["MSSQL"]                 = "SQLSERVER",
                // Industrial / factory aliases.
                ["S7"]                    = "SIEMENS_S7",
                ["EIP"]                   = "ETHERNETIP",
                ["OPC_UA"]                = "OPCUA",
                ["OPC_UA_SERVER"]         = "OPCUA_SERVER",
                ["MODBUS_TCP_SERVER"]     = "MODBUS_SERVER",
                ["BECKHOFF"]              = "ADS",
                ["TWINCAT"]               = "ADS",
                ["AB"]                    = "ALLEN_BRADLEY",
                ["ALLENBRADLEY"]          = "ALLEN_BRADLEY",
                ["OMRON"]                 = "FINS",
                ["OMRONFINS"]             = "FINS",
                ["BACNET_IP"]             = "BACNET",
                ["BACNET_MSTP"]           = "BACNET",
                // Sparkplug B.
                ["SPARKPLUG"]             = "SPARKPLUG_B",
            };

        /// <summary>Captures the route type from a `DEFINE ROUTE … WITH TYPE` line.</summary>
        private static readonly Regex DefineTypeRegex = new(
            @"^\s*DEFINE\s+ROUTE\b.*?\bWITH\s+TYPE\s+(?<type>[A-Z_][A-Z0-9_]*)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>Matches the `ADD METADATA` section header (indented or not).</summary>
        private static readonly Regex MetadataHeaderRegex = new(
            @"^[ \t]*ADD[ \t]+METADATA[ \t]*\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Route type names compared without regard to case, so "video_input" and "VIDEO_INPUT" are
        /// both members. Four names have a template key in Templates. FEDERATION has no entry
        /// there, so being in this set does not mean a template exists for the type. None of the
        /// alias targets in CompilationAliases are in this set, so resolving an alias can never
        /// produce a member here.
        /// </summary>
        private static readonly HashSet<string> AdvancedRouteTypes = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "MQTT_BRIDGE",
            "VIDEO_INPUT",
            "AUDIO_INPUT",
            "VIDEO_OUTPUT",
            "FEDERATION"
        };

        /// <summary>
        /// Matches secret references: GET SECRET "name" and {secret.name}.
        /// </summary>
        private static readonly Regex SecretReferenceRegex = new(
            @"GET\s+SECRET\s+""(?<name>[A-Za-z0-9_\-]+)""|\{secret\.(?<name>[A-Za-z0-9_\-]+)\}",
            RegexOptions.Compiled);

    }
}
