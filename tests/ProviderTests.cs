/*
 * Runs the ADO.NET provider end to end. A fixture starts the dataflow web service on the sample
 * data, and the tests query it through DataFlowsProviderFactory as any DbProviderFactory caller
 * would. Other tests check connection-string parsing, schema, and how service errors surface. The
 * retry and cancellation tests instead map IDataflowHttpClient in the process-wide Unity container
 * to ScriptedClient, whose static fields script failures and record each token fetch and query.
 * Because that mapping is shared, WithScriptedClient puts the provider's client type back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Dataflows.Contracts.Core.ApiContracts;
using Microsoft.PowerBI.Dataflows.ADO.Provider;
using Microsoft.ServicePlatform.DependencyInjection;
using Microsoft.ServicePlatform.Exceptions.Common.Runtime;
using Microsoft.ServicePlatform.Exceptions.Core;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The dataflow service stand-in over the sample data, on a free loopback port.
    /// </summary>
    public sealed class DataflowServiceFixture : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates the app once for the test class in InitializeAsync and disposes it in
        /// DisposeAsync.
        /// </summary>
        private WebApplication app;

        public int Port { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system pick a free port, and --data points at the sample
            // folder under the test's base directory.
            this.app = DataflowService.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "sample") });
            await this.app.StartAsync();
            // The single bound URL carries the chosen port, which every test reads through Port.
            this.Port = new Uri(this.app.Urls.Single()).Port;
        }

        public async Task DisposeAsync() => await this.app.DisposeAsync();
    }

    public class ProviderTests : IClassFixture<DataflowServiceFixture>
    {
        /// <summary>
        /// The queries below rely on these ids matching the sample data.
        /// </summary>
        private const string WorkspaceId = "3f2a6c1e-8d4b-4a7e-9c1d-2b5e7f9a0c11";
        private const string DataflowId = "9b8e7d6c-5a4f-4e3d-8c2b-1a0f9e8d7c6b";
        private readonly int port;

        public ProviderTests(DataflowServiceFixture service)
        {
            this.port = service.Port;
        }

        /// <summary>
        /// A connection string for the sample dataflow with a fresh access token, so no token is cached yet.
        /// </summary>
        private static string ConnectionString(string more, string dataflowId = DataflowId) =>
            $"WorkspaceId={WorkspaceId};DataFlowId={dataflowId};AccessToken={Guid.NewGuid()};{more}";

        /// <summary>
        /// Runs a query as an ADO.NET caller does; the first row holds the column names.
        /// </summary>
        private static List<object[]> Query(string connectionString, string commandText, params (string Name, object Value)[] parameters)
        {
            // Every object comes from the factory, so the test takes the same path as an ADO.NET
            // caller. The using declarations dispose the reader, command and connection in reverse
            // order.
            DbProviderFactory factory = DataFlowsProviderFactory.Instance;
            using DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            using DbCommand command = factory.CreateCommand();
            command.Connection = connection;
            command.CommandText = commandText;
            foreach (var (name, value) in parameters)
            {
                DbParameter parameter = factory.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }

            using DbDataReader reader = command.ExecuteReader();
            // Row 0 holds the column names, so n result rows give n + 1 entries. GetValues fills
            // SQL nulls with DBNull.Value.
            var rows = new List<object[]> { Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray<object>() };
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            return rows;
        }

        [Fact]
        public void QueryWithAParameterThroughTheFactory()
        {
            // Seattle matches two stores, and the second has no staff, so its Staff comes back as
            // DBNull.Value. Integer columns come back as long and real columns as double.
            var rows = Query(
                ConnectionString($"ServiceEndpoint=http://localhost:{this.port};WorkspaceType=Group"),
                "SELECT Id, Name, Revenue, Staff FROM Stores WHERE City = @city ORDER BY Id",
                ("@city", "Seattle"));

            Assert.Equal(
                new[] { new object[] { "Id", "Name", "Revenue", "Staff" }, new object[] { 1L, "Harbour Street", 182340.5, 12L }, new object[] { 2L, "Pine Market", 95410.25, DBNull.Value } },
                rows);
        }

        [Fact]
        public void DiscoveryThroughPowerBiEndpointWithUnknownWorkspaceTypeAndJsonCommandText()
        {
            // No ServiceEndpoint is given, so the endpoint comes from PowerBiEndpoint. The command
            // text is JSON wrapping the query, and the parameter name lacks '@' yet still binds to
            // @staff, giving a count of 3.
            var rows = Query(
                ConnectionString($"PowerBiEndpoint=http://localhost:{this.port}/"),
                JsonConvert.SerializeObject(new DataFlowCommandText { Query = "SELECT COUNT(*) AS Stores FROM Stores WHERE Staff > @staff" }),
                ("staff", 6L));

            Assert.Equal(new[] { new object[] { "Stores" }, new object[] { 3L } }, rows);
        }

        [Fact]
        public void NonLocalhostEndpointGoesThroughTheCapacityPath()
        {
            // The host is an IP address rather than localhost, the workspace type is Personal, and
            // the query takes no parameters. Exactly one store has no city.
            var rows = Query(ConnectionString($"ServiceEndpoint=http://127.0.0.1:{this.port};WorkspaceType=Personal"), "SELECT Name FROM Stores WHERE City IS NULL");

            Assert.Equal(new[] { new object[] { "Name" }, new object[] { "Pop-up Kiosk" } }, rows);
        }

        [Fact]
        public void ServiceErrorsSurfaceAsTheProviderDescribes()
        {
            string endpoint = $"ServiceEndpoint=http://localhost:{this.port};WorkspaceType=Group";

            // A random dataflow id is unknown to the service. The provider raises
            // DataflowProviderException and records the HTTP status name in Data under
            // ServiceHttpStatusCode.
            var unknown = Assert.Throws<DataflowProviderException>(() => Query(ConnectionString(endpoint, Guid.NewGuid().ToString()), "SELECT 1"));
            Assert.Contains("DataflowNotFound", unknown.Message);
            Assert.Equal("NotFound", unknown.Data["ServiceHttpStatusCode"]);

            // A query on a missing table fails inside the service. The exception keeps the
            // service's error code, and its message ends with the code, a 36-character activity id
            // and a UTC timestamp in parentheses.
            var failed = Assert.Throws<ServiceException>(() => Query(ConnectionString(endpoint), "SELECT * FROM Nowhere"));
            Assert.Equal("DirectQueryFailed", failed.ErrorCode.Name);
            Assert.Matches(@"no such table: Nowhere.* \(Code:DirectQueryFailed ActivityId:[0-9a-f-]{36} Timestamp:\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ\)$", failed.Message);
        }

        [Fact]
        public void ConnectionReadsItsConnectionString()
        {
            // Spaces around keys and values are allowed, as ' DataFlowId = d1' shows.
            // PowerBiEndpoint stays null when a ServiceEndpoint is given, while the last assert
            // shows its default when neither endpoint is set.
            var connection = new DataFlowConnection("WorkspaceId=w1; DataFlowId = d1;AccessToken=t1;ServiceEndpoint=http://x;WorkspaceType=Group;CallerCapacityId=c1");

            Assert.Equal(
                ("w1", "d1", "t1", "http://x", null, WorkspaceType.Group, "c1"),
                (connection.WorkspaceId, connection.DataFlowId, connection.AccessToken, connection.ServiceEndpoint, connection.PowerBiEndpoint, connection.WorkspaceType, connection.CallerCapacityId));
            // The echoed string drops AccessToken, ServiceEndpoint and CallerCapacityId, keeping
            // only the workspace, dataflow and type.
            Assert.Equal("WorkspaceId=w1;DataFlowId=d1;WorkspaceType=Group", connection.ConnectionString);
            Assert.Equal("w1", connection.Database);
            connection.Open();
            Assert.Equal(ConnectionState.Open, connection.State);
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);

            // Only the DataSourceInformation collection is served; asking for any other, such as
            // Tables, throws NotSupportedException.
            DataRow information = connection.GetSchema("DataSourceInformation").Rows[0];
            Assert.Equal(("Microsoft SQL Server", "14.00.2014"), (information["DataSourceProductName"], information["DataSourceProductVersion"]));
            Assert.Throws<NotSupportedException>(() => connection.GetSchema("Tables"));

            Assert.Equal("https://api.powerbi.com/", new DataFlowConnection("WorkspaceId=w;DataFlowId=d;AccessToken=t").PowerBiEndpoint);
        }

        [Theory]
        [InlineData("DataFlowId=d;AccessToken=t", "WorkspaceId must be specified.")]
        [InlineData("WorkspaceId=w;AccessToken=t", "DataFlowId must be specified.")]
        [InlineData("WorkspaceId=w;DataFlowId=d;AccessToken=", "AccessToken must be specified.")]
        [InlineData("WorkspaceId=w;DataFlowId=d;AccessToken=t;WorkspaceType=group", "Invalid WorkspaceType specified: group.")]
        public void BadConnectionStringsAreRefused(string connectionString, string message)
        {
            // Each missing or empty required key has its own message. WorkspaceType is matched
            // case-sensitively, so 'group' is refused.
            Assert.Equal(message, Assert.ThrowsAny<ServiceException>(() => new DataFlowConnection(connectionString)).Message);
        }

        [Theory]
        [InlineData("wrong node", "token1 query:token1! token2 query:token2 query:token2 ")]
        [InlineData("wrong node,wrong node", "token1 query:token1! token2 query:token2! failed")]
        [InlineData("expired 401", "token1 query:token1! token2 query:token2 token3 query:token3 ")]
        [InlineData("401", "token1 query:token1! failed")]
        [InlineData("400", "token1 query:token1! failed")]
        [InlineData("", "token1 query:token1 query:token1 ")]
        public void OnlyAnExpiredTokenOrAWrongNodeIsRetriedOnceWithAFreshToken(string failures, string calls)
        {
            // The comma list becomes the failure queue for successive direct queries. With 'wrong
            // node', token1 fails, a fresh token2 succeeds, and the second run reuses cached
            // token2. Two wrong-node failures exhaust the single retry, while '401' and '400' with
            // a valid token are not retried. An empty string becomes one empty entry, which means
            // no failure.
            ScriptedClient.Failures = new Queue<string>(failures.Split(','));
            // A negative lifetime makes each fetched token expired already. That is why 'expired
            // 401' is retried with token2, and why the second run fetches token3 instead of
            // reusing token2.
            ScriptedClient.TokenLifetime = failures.StartsWith("expired") ? TimeSpan.FromMinutes(-1) : TimeSpan.FromHours(1);
            string log = WithScriptedClient(command =>
            {
                try
                {
                    // A second run on the same access token and dataflow takes the cached token while it is valid.
                    command.ExecuteReader().Dispose();
                    command.ExecuteReader().Dispose();
                }
                catch (ApiException)
                {
                    // An ApiException that escapes the retry is logged as 'failed', which ends the
                    // expected string.
                    ScriptedClient.Log += "failed";
                }
            });

            Assert.Equal(calls, log);
        }

        [Fact]
        public void CancelStopsTheRunningCommandAndFailsAfterDispose()
        {
            // The first direct query hangs until its cancellation token fires.
            ScriptedClient.Failures = new Queue<string>(new[] { "hang" });
            WithScriptedClient(command =>
            {
                Task run = Task.Run(() => command.ExecuteReader());
                // Waits until the query has started, so that Cancel hits a running call rather
                // than the token fetch. The 30-second limit keeps a stuck run from waiting
                // forever.
                SpinWait.SpinUntil(() => ScriptedClient.Log.Contains("query"), TimeSpan.FromSeconds(30));
                command.Cancel();
                // Cancel makes the awaited delay throw, and that reaches the caller as
                // OperationCanceledException or a subtype.
                Assert.ThrowsAny<OperationCanceledException>(() => run.GetAwaiter().GetResult());
                command.Dispose();
                // After Dispose, Cancel throws ObjectDisposedException instead of doing nothing.
                Assert.Throws<ObjectDisposedException>(() => command.Cancel());
            });
        }

        /// <summary>
        /// Runs commands with ScriptedClient registered as the provider's HTTP client, then puts the
        /// provider's own client back; returns the calls the provider made.
        /// </summary>
        private static string WithScriptedClient(Action<DbCommand> run)
        {
            DbProviderFactory factory = DataFlowsProviderFactory.Instance;
            // Resolving first records which concrete type the finally block must register again.
            Type providerClient = UnityContainerProvider.Resolve<IDataflowHttpClient>().GetType();
            UnityContainerProvider.RegisterType(typeof(IDataflowHttpClient), typeof(ScriptedClient));
            // Log and Tokens are static and reset for each run, while the caller sets Failures and
            // TokenLifetime beforehand.
            ScriptedClient.Log = string.Empty;
            ScriptedClient.Tokens = 0;
            try
            {
                using DbConnection connection = factory.CreateConnection();
                // Giving a ServiceEndpoint skips cluster discovery, which matters because
                // ScriptedClient's GetClusterUriAsync throws.
                connection.ConnectionString = ConnectionString("ServiceEndpoint=http://localhost");
                run(connection.CreateCommand());
                return ScriptedClient.Log;
            }
            finally
            {
                UnityContainerProvider.RegisterType(typeof(IDataflowHttpClient), providerClient);
            }
        }

        /// <summary>
        /// An IDataflowHttpClient that logs its calls and whose direct queries fail as the queue says: "wrong node" (400 with
        /// x-ms-wrong-node), "401" or "expired 401", "400", "hang" (until cancelled), or not at all.
        /// </summary>
        public class ScriptedClient : IDataflowHttpClient
        {
            /// <summary>
            /// The fields are static because the container constructs ScriptedClient itself, so the
            /// test can reach it only through shared state.
            /// </summary>
            public static Queue<string> Failures;
            public static TimeSpan TokenLifetime;
            public static string Log;
            public static int Tokens;

            public Guid CurrentActivityID { get; set; }

            public Task<ClusterAssignmentRecord> GetClusterUriAsync(string powerBIGlobalEndpoint, string userAccessToken, CancellationToken cancellationToken) =>
                throw new NotSupportedException();

            public Task<Workspace> GetWorkspaceAsync(string serviceEndpoint, string userAccessToken, string workspaceId, CancellationToken cancellationToken) =>
                Task.FromResult(new Workspace { Id = workspaceId, Type = WorkspaceType.Group });

            public Task<MWCTokenResponse> GetMWCTokenAsync(string serviceEndpoint, string userAccessToken, string workspaceId, WorkspaceType workspaceType, string dataflowId, string callerCapacityId, CancellationToken cancellationToken)
            {
                // Each fetch numbers a new token (token1, token2, and so on) and logs it, so the
                // log shows when a token was fetched rather than reused.
                string token = "token" + ++Tokens;
                Log += token + " ";
                return Task.FromResult(new MWCTokenResponse { Token = token, ValidTo = DateTimeOffset.UtcNow + TokenLifetime, CapacityRolloutUrl = serviceEndpoint });
            }

            public async Task<DbDataReader> InvokeDirectQueryAsync(string mwcEndpoint, string mwcToken, string workspaceId, string dataflowId, string query, IEnumerable<DataFlowParameter> parameters, CommandBehavior commandBehavior, CancellationToken cancellationToken)
            {
                // Each query logs its token, then '!' marks a failure and a space marks a success,
                // as in 'query:token1! '.
                Log += "query:" + mwcToken;
                // An empty queue and an empty entry both mean success.
                string failure = Failures.Count > 0 ? Failures.Dequeue() : string.Empty;
                if (failure == "hang")
                {
                    // The delay never finishes on its own. Cancelling the token throws here and
                    // skips the rest.
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                }

                if (failure != string.Empty)
                {
                    Log += "! ";
                    var headers = new List<KeyValuePair<string, IList<string>>>();
                    if (failure == "wrong node")
                    {
                        // Only 'wrong node' carries this header, and it is all that tells the
                        // retried case apart from a plain 400.
                        headers.Add(new KeyValuePair<string, IList<string>>("x-ms-wrong-node", new[] { "node2" }));
                    }

                    // Failure names ending in 401 give Unauthorized and all others give
                    // BadRequest. The default format makes the failure name the message.
                    throw new ApiException(headers, failure.EndsWith("401") ? HttpStatusCode.Unauthorized : HttpStatusCode.BadRequest, MessageClass.Default, new object[] { failure });
                }

                Log += " ";
                // An empty result is enough, since these tests only compare the logged calls.
                return new DataTable().CreateDataReader();
            }
        }
    }
}
