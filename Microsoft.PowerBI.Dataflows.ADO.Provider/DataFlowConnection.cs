/*
 * A DbConnection holding dataflow identifiers, an access token and endpoints parsed from a
 * connection string. Open and Close only change the reported state. A static constructor picks a
 * default Power BI endpoint from the registry or a table of named environments.
 * HandleConnectionString falls back to that default when the string has neither ServiceEndpoint
 * nor PowerBiEndpoint. Commands made here copy ServiceEndpoint and WorkspaceType when they are
 * created. The only schema collection is DataSourceInformation, which reports a fixed SQL Server
 * product name and version.
 */
using Microsoft.Dataflows.Contracts.Core.ApiContracts;
using Microsoft.Dataflows.Core.Platform.Utilities;
using Microsoft.ServicePlatform.Exceptions.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;


namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowConnection : DbConnection
    {
        /// <summary>
        /// Reported as ServerVersion and in both version columns of the schema row.
        /// </summary>
        internal const string SqlVersion = "14.00.2014";
        /// <summary>
        /// {0} takes the parameter name. Example: "WorkspaceId = ws1 ;DataFlowId=df" yields "ws1 "
        /// for WorkspaceId, trailing space kept, since the value runs up to the next semicolon.
        /// </summary>
        private const string ConnectionStringRegexPattern = @"{0}\s*=\s*(?<value>[^;]*)";
        private const string SqlProductName = "Microsoft SQL Server";

        private const string DefaultPowerBiCloudEnvironment = "public";

        /// <summary>
        /// Keys compare case-insensitively, so a registry value of "Fairfax" finds the fairfax
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, string> GlobalEndpoints = new Dictionary<string, string>(10, StringComparer.OrdinalIgnoreCase)
        {
            { DefaultPowerBiCloudEnvironment,   @"https://api.powerbi.com/"                                     },
            { "fairfax",                        @"https://api.powerbigov.us"                                    },
            { "mooncake",                       @"https://api.powerbi.cn"                                       },
            { "blackforest",                    @"https://app.powerbi.de"                                       },
            { "msit",                           @"https://api.powerbi.com/"                                     },
            { "dxt",                            @"https://env-a.example/"                                       },
            { "edog",                           @"https://env-b.example/"                                       },
            { "dev",                            @"https://env-c.example/"                                       },
            { "console",                        @"http://localhost:5001/"                                       },
            { "daily",                          @"http://env-d.example/"                                        }
        };

        /// <summary>
        /// Static and shared by every connection. It is set once here and used when a connection
        /// string names no endpoint.
        /// </summary>
        private static string powerBiServiceUrl;

        private ConnectionState connectionState;
        private string productName;

        // We try to obtain the endpoint in the following order.
        // 1) From registry setting PowerBIDiscoveryUrl.
        // 2) From registry PowerBIServiceUrl: the endpoint for the locally installed desktop application.
        // 3) From global constant: is public as default.
        static DataFlowConnection()
        {
            RegistryKey powerBIDesktopRegistryKey = null;
            powerBiServiceUrl = GlobalEndpoints[DefaultPowerBiCloudEnvironment];

            try
            {
                powerBIDesktopRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Microsoft Power BI Desktop", false);
            }
            catch (Exception)
            {
                return;
            }

            // Without the desktop key the public default stays, and the discovery URL is not
            // consulted at all.
            if (powerBIDesktopRegistryKey == null)
            {
                return;
            }

            // The desktop key is closed when the constructor ends, on every path below.
            using RegistryKey desktopRegistryKey = powerBIDesktopRegistryKey;

            try
            {
                using RegistryKey powerBIRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Microsoft Power BI", false);
                // A missing key throws and is caught, and a non-string value becomes null. Either
                // way the next step runs.
                var powerBIDiscoveryUrlString = powerBIRegistryKey.GetValue("PowerBIDiscoveryUrl", string.Empty) as string;
                if (!string.IsNullOrEmpty(powerBIDiscoveryUrlString))
                {
                    powerBiServiceUrl = powerBIDiscoveryUrlString;
                    return;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The value is an environment name looked up in GlobalEndpoints, not a URL. An
                // unknown name throws KeyNotFoundException, which is caught, and the public
                // default stays.
                var endpointPbiCloudEnvironment = powerBIDesktopRegistryKey.GetValue("PowerBIServiceUrl", DefaultPowerBiCloudEnvironment) as string;
                powerBiServiceUrl = GlobalEndpoints[endpointPbiCloudEnvironment];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses at once, so a string missing WorkspaceId, DataFlowId or AccessToken throws from
        /// the constructor.
        /// </summary>
        public DataFlowConnection(string connectionString)
            : this()
        {
            this.HandleConnectionString(connectionString);
        }

        public DataFlowConnection()
        {
            this.AccessToken = null;
            this.PowerBiEndpoint = null;
            this.ServiceEndpoint = null;
            this.WorkspaceId = null;
            this.WorkspaceType = WorkspaceType.Unknown;
            this.DataFlowId = null;
            this.CallerCapacityId = null;
        }

        public string PowerBiEndpoint { get; private set; }

        public string ServiceEndpoint { get; private set; }

        public string AccessToken { get; private set; }

        public string WorkspaceId { get; private set; }

        public WorkspaceType WorkspaceType { get; private set; }

        public string DataFlowId { get; private set; }

        public string CallerCapacityId { get; private set; }

        public override string ServerVersion
        {
            get { return DataFlowConnection.SqlVersion; }
        }

        public override string DataSource
        {
            get { return string.Empty; }
        }

        public override string ConnectionString
        {
            get
            {
                // Example: "WorkspaceId=ws1;DataFlowId=df1;WorkspaceType=Unknown". The access
                // token and endpoints are not included.
                return $"WorkspaceId={this.WorkspaceId};DataFlowId={this.DataFlowId};WorkspaceType={this.WorkspaceType}";
            }
            set
            {
                // The state becomes Closed even when parsing then throws. Fields absent from the
                // new string keep their earlier values, because parsing only assigns on a match.
                this.Close();
                this.HandleConnectionString(value);
            }
        }

        public override int ConnectionTimeout
        {
            get { return 0; }
        }

        public override string Database
        {
            get { return WorkspaceId.ToString(); }
        }

        public override ConnectionState State
        {
            get { return this.connectionState; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override void Close()
        {
            this.connectionState = ConnectionState.Closed;
        }

        /// <summary>
        /// No network call is made here. The service is first contacted when a command executes.
        /// </summary>
        public override void Open()
        {
            this.connectionState = ConnectionState.Open;
        }

        public override DataTable GetSchema(string collectionName)
        {
            Check.AssertArgumentNotNullOrEmpty(collectionName, "collectionName");
            // The collection name compares case-insensitively, and every other name throws
            // NotSupportedException.
            if (collectionName.ToLowerInvariant() == "datasourceinformation")
            {
                return this.GetSchemaDataSourceInformation();
            }

            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            // Setting Connection here makes the command copy ServiceEndpoint and WorkspaceType as
            // they stand now.
            return new DataFlowCommand()
            {
                Connection = this
            };
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel il)
        {
            throw new NotSupportedException();
        }

        private void HandleConnectionString(string connectionString)
        {
            Check.AssertArgumentNotNullOrEmpty(connectionString, "connectionString");

            // Checks run in this order, so with WorkspaceId present but DataFlowId missing,
            // WorkspaceId is already assigned when the exception is thrown.
            if (!TryExtractParameter(connectionString, "WorkspaceId", value => { this.WorkspaceId = value; }))
            {
                throw Check.Fail("WorkspaceId must be specified.");
            }

            if (!TryExtractParameter(connectionString, "DataFlowId", value => { this.DataFlowId = value; }))
            {
                throw Check.Fail("DataFlowId must be specified.");
            }

            if (!TryExtractParameter(connectionString, "AccessToken", value => { this.AccessToken = value; }))
            {
                throw Check.Fail("AccessToken must be specified.");
            }

            // ServiceEndpoint takes precedence. PowerBiEndpoint is read only when it is absent,
            // and is then used for cluster discovery.
            if (!TryExtractParameter(connectionString, "ServiceEndpoint", value => { this.ServiceEndpoint = value; }))
            {
                if (!TryExtractParameter(connectionString, "PowerBiEndpoint", value => { this.PowerBiEndpoint = value; }))
                {
                    this.PowerBiEndpoint = powerBiServiceUrl;

                    CTracer.LogSanitizedWarning($"HandleConnectionString: failed to extract PowerBiEndpoint from connection string default to {powerBiServiceUrl} service url.");
                }

                CTracer.LogSanitizedMessage($"HandleConnectionString: using {PowerBiEndpoint} endpoint.");
            }

            TryExtractParameter(
                connectionString,
                "WorkspaceType",
                value =>
                {
                    WorkspaceType workspaceType;
                    // Enum.TryParse here is case-sensitive and also accepts numeric strings. A
                    // value that does not parse fails validation.
                    Check.Validate(Enum.TryParse(value, out workspaceType), $"Invalid WorkspaceType specified: {value}.");
                    this.WorkspaceType = workspaceType;
                }
                );

            TryExtractParameter(
                connectionString,
                "CallerCapacityId",
                value => { this.CallerCapacityId = value; }
                );

            // Set only once every required field has parsed. GetSchema reports it as the product
            // name.
            this.productName = DataFlowConnection.SqlProductName;
        }

        private bool TryExtractParameter(string connectionString, string parameterName, Action<string> setValue)
        {
            // The name goes into the pattern unescaped and unanchored, and matching ignores case,
            // so "workspaceid=" also matches. The first occurrence wins.
            Regex regex = new Regex(string.Format(DataFlowConnection.ConnectionStringRegexPattern, parameterName), RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

            Match match = regex.Match(connectionString);
            // An empty value such as "AccessToken=;" counts as absent, so the required-field check
            // throws.
            if (match.Success && !string.IsNullOrEmpty(match.Groups["value"].Value))
            {
                setValue(match.Groups["value"].Value);
                return true;
            }

            return false;
        }

        private DataTable GetSchemaDataSourceInformation()
        {
            // The column names follow the standard DataSourceInformation schema collection.
            DataTable table = new DataTable()
            {
                Columns =
                {
                    { "CompositeIdentifierSeparatorPattern", typeof(string) },
                    { "DataSourceProductName", typeof(string) },
                    { "DataSourceProductVersion", typeof(string) },
                    { "DataSourceProductVersionNormalized", typeof(string) },
                    { "GroupByBehavior", typeof(GroupByBehavior) },
                    { "IdentifierPattern", typeof(string) },
                    { "IdentifierCase", typeof(IdentifierCase) },
                    { "OrderByColumnsInSelect", typeof(bool) },
                    { "ParameterMarkerFormat", typeof(string) },
                    { "ParameterMarkerPattern", typeof(string) },
                    { "ParameterNameMaxLength", typeof(int) },
                    { "ParameterNamePattern", typeof(string) },
                    { "QuotedIdentifierPattern", typeof(string) },
                    { "QuotedIdentifierCase", typeof(IdentifierCase) },
                    { "StatementSeparatorPattern", typeof(string) },
                    { "StringLiteralPattern", typeof(string) },
                    { "SupportedJoinOperators", typeof(SupportedJoinOperators) }
                }
            };

            // Only the product name and version columns are set. Every other column stays DBNull
            // in the single row.
            DataRow row = table.NewRow();
            row["DataSourceProductName"] = this.productName;
            row["DataSourceProductVersion"] = this.ServerVersion;
            row["DataSourceProductVersionNormalized"] = this.ServerVersion;

            table.Rows.Add(row);

            return table;
        }
    }
}
