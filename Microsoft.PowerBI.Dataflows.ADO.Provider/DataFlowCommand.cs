/*
 * Runs a query against a dataflow and returns a data reader. ExecuteDbDataReader starts a timeout
 * token and blocks on the async path. That path takes the query from JSON or raw command text,
 * gets an MWC token from the cache or by resolving the cluster URI, workspace type and token, and
 * then calls InvokeDirectQueryAsync. The command keeps its own copies of serviceEndpoint and
 * workspaceType, taken from the connection and filled on first use. It also holds cts, which sync
 * execution creates and Cancel trips. One kind of ApiException leads to a further attempt with a
 * forced token refresh, while other ApiExceptions fail the call.
 */
using Microsoft.Dataflows.Contracts.Core.ApiContracts;
using Microsoft.Dataflows.Core.Platform.Utilities;
using Microsoft.IdentityModel.Tokens;
using Microsoft.ServicePlatform.Core.Flow;
using Microsoft.ServicePlatform.DependencyInjection;
using Microsoft.ServicePlatform.Exceptions.Core;
using Microsoft.ServicePlatform.Exceptions.Common.Runtime;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowCommand : DbCommand
    {
        /// <summary>
        /// Used on 401 responses: a token whose ValidTo falls within 5 seconds of now counts as
        /// expired, so it is refreshed instead of failing.
        /// </summary>
        private readonly TimeSpan servicesTimeSkew = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Run on this factory blocks the calling thread until the async execution finishes. Each
        /// command has its own context.
        /// </summary>
        private readonly JoinableTaskFactory joinableTaskFactory = new JoinableTaskContext().Factory;
        /// <summary>
        /// The collection lives as long as the command and is copied into a fresh list on each
        /// execution attempt.
        /// </summary>
        private readonly DataFlowParameterCollection parameters = new DataFlowParameterCollection();

        private DataFlowConnection connection;
        private string serviceEndpoint;
        private WorkspaceType workspaceType;
        /// <summary>
        /// Only the sync ExecuteDbDataReader creates this source. A call made straight to the async
        /// overload is not cancelled through Cancel.
        /// </summary>
        private CancellationTokenSource cts;
        private bool disposed;

        /// <summary>
        /// Either JSON with a Query property or a raw query string; see the parsing in
        /// ExecuteDbDataReaderAsync.
        /// </summary>
        public override string CommandText { get; set; }

        // Only CommandType.Text is supported.
        public override CommandType CommandType
        {
            get
            {
                return CommandType.Text;
            }

            set
            {
                if (value != CommandType.Text)
                {
                    throw new NotSupportedException();
                }
            }
        }

        // Default to a sufficiently long command timeout.
        public override int CommandTimeout { get; set; } = DataflowHttpClient.DefaultTimeoutInSeconds; // 6 hours

        public override UpdateRowSource UpdatedRowSource
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override bool DesignTimeVisible
        {
            get { return false; }
            set { }
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return connection;
            }
            set
            {
                connection = value as DataFlowConnection;
                // Copies endpoint and workspace type once; later changes on the connection do not
                // reach this command. A null or non-DataFlowConnection value leaves the command
                // without a connection.
                serviceEndpoint = connection?.ServiceEndpoint;
                workspaceType = connection?.WorkspaceType ?? WorkspaceType.Unknown;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Before any sync execution cts is null, so this does nothing. After Dispose(true) it
        /// throws instead.
        /// </summary>
        public override void Cancel()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(typeof(DataFlowCommand).ToString());
            }

            cts?.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            throw new NotImplementedException();
        }

        public override object ExecuteScalar()
        {
            throw new NotImplementedException();
        }

        public override void Prepare()
        {
            // This method has an empty body to avoid exceptions from callers.
        }

        /// <summary>
        /// The name and value start empty, and the caller fills them. Execution accepts only
        /// DataFlowParameter instances in the collection.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return new DataFlowParameter(string.Empty, string.Empty);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The timeout source starts here, so CommandTimeout covers token fetch, retries and
            // the query together; the default 21600 seconds is 6 hours. The previous run's source
            // is disposed first, so its timer is released.
            this.cts?.Dispose();
            this.cts = new CancellationTokenSource(TimeSpan.FromSeconds(this.CommandTimeout));

            return this.joinableTaskFactory.Run(async () =>
            {
                return await this.ExecuteDbDataReaderAsync(behavior, this.cts.Token);
            });
        }

        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior commandBehavior, CancellationToken cancellationToken)
        {
            // The key is the lowercased access token and dataflow id. Commands with the same pair
            // share one cached MWC token, whatever the letter case.
            CacheKey cacheKey = new CacheKey("ExecuteDbDataReaderAsync/" + this.connection.AccessToken.ToLowerInvariant() + "/" + this.connection.DataFlowId.ToLowerInvariant());

            String query;
            try
            {
                // For example, {"Query":"select 1"} gives "select 1". Plain SQL that is not JSON
                // throws and falls back to the raw text. JSON without a Query property gives null.
                query = JsonConvert.DeserializeObject<DataFlowCommandText>(this.CommandText).Query;
            }
            catch (Exception)
            {
                // If deserialization fails, use the raw command text as the query.
                query = this.CommandText;
            }

            // Shared between the retry predicate and the retried action. The predicate sets it, so
            // the next attempt asks the cache for a fresh token.
            bool forceRefresh = false;
            // Captured so the predicate can inspect the ValidTo of the token used by the failed
            // attempt.
            MWCTokenResponse mwcToken = null;
            IDataflowHttpClient httpClient = UnityContainerProvider.Resolve<IDataflowHttpClient>();
            // The ETW activity id is copied onto the client so its requests carry the caller's
            // activity.
            httpClient.CurrentActivityID = NativeMethods.GetETWActivityID();

            return await FlowContext.GetInstance()
               .WithRetries(1)
               .IncludeException<ApiException>(exception =>
               {
                   // Update the flag that indicates whether or not a token refresh is needed.
                   // Refresh the token only if:
                   // 1. Token has expired, or expires within the services' time skew.
                   // 2. Service returns a 'x-ms-wrong-node' header.

                   if ((exception.HttpStatusCode == HttpStatusCode.Unauthorized && mwcToken != null && mwcToken.ValidTo < DateTimeOffset.UtcNow + this.servicesTimeSkew) ||
                       (exception.HttpStatusCode == HttpStatusCode.BadRequest && exception.ResponseHeaders != null && exception.ResponseHeaders.Any(r => r.Key.Equals("x-ms-wrong-node"))))
                   {
                       // Example: a 401 while the token's ValidTo is 3 seconds ahead is within the
                       // 5 second skew, so the flow continues. A 400 carrying an x-ms-wrong-node
                       // header, matched case-sensitively, does the same.
                       forceRefresh = true;
                       return FlowContextRetryAction.Continue;
                   }

                   // Any other ApiException, such as a 401 with a token still valid for an hour,
                   // ends the flow.
                   return FlowContextRetryAction.Fail;
               })
               .ExecuteWithRetry(async () =>
               {
                   // Resolves a new MWC token against the API or from cache, if the context has changed.
                   mwcToken = await MemoryCaching.Instance.GetObjectAsync(
                       cacheKey,
                       async () => { return await this.GetDataflowTokenAsync(httpClient, cancellationToken); },
                       (t) => this.GetTokenExpiration(t),
                       forceRefresh);

                   List<DataFlowParameter> parameters = null;
                   // The field is readonly and initialized, so this branch always runs. A command
                   // with no parameters sends an empty list.
                   if (this.parameters != null)
                   {
                       parameters = new List<DataFlowParameter>();
                       for (int i = 0; i < this.parameters.Count; i++)
                       {
                           // A parameter added from another provider fails this assertion before
                           // any request is sent.
                           Check.Assert(this.parameters[i] is DataFlowParameter, "Invalid parameter type " + this.parameters[i].ParameterName);
                           parameters.Add((DataFlowParameter)this.parameters[i]);
                       }
                   }

                   // The endpoint depends on the command's serviceEndpoint, and the token string
                   // goes with the workspace and dataflow ids from the connection.
                   return await httpClient.InvokeDirectQueryAsync(
                       this.GetMwcEndpoint(mwcToken),
                       mwcToken.Token,
                       this.connection.WorkspaceId,
                       this.connection.DataFlowId,
                       query,
                       parameters,
                       commandBehavior,
                       cancellationToken);
               });
        }

        /// <summary>
        /// disposed is set only when disposing is true. It makes a later Cancel throw.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cts?.Dispose();
                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        // The capacity id in the URI is included only for non localhost environments.
        private string GetMwcEndpoint(MWCTokenResponse mwcToken)
        {
            // Example: with rollout URL R and capacity C, a non-localhost endpoint gives R +
            // "/webapi/capacities/C/workloads/CDSA/CdsaService/automatic".
            if (this.serviceEndpoint?.Contains("localhost") ?? false)
            {
                return mwcToken.CapacityRolloutUrl;
            }

            return mwcToken.CapacityRolloutUrl + "/webapi/capacities/" + mwcToken.CapacityObjectId + "/workloads/CDSA/CdsaService/automatic";
        }

        /// <summary>
        /// Runs only on a cache miss or a forced refresh. The results it writes to serviceEndpoint
        /// and workspaceType stay on the command, so later fetches skip those lookups.
        /// </summary>
        private async Task<MWCTokenResponse> GetDataflowTokenAsync(IDataflowHttpClient httpClient, CancellationToken cancellationToken)
        {
            // Initial request, using the powerBiEndpoint.
            if (string.IsNullOrEmpty(this.serviceEndpoint))
            {
                // Reached when the connection string had no ServiceEndpoint. The cluster URI is
                // discovered through PowerBiEndpoint.
                this.serviceEndpoint = (await httpClient.GetClusterUriAsync(this.connection.PowerBiEndpoint, this.connection.AccessToken, cancellationToken)).FixedClusterUri;
            }

            if (this.workspaceType == WorkspaceType.Unknown)
            {
                // Skipped when the connection string supplied WorkspaceType.
                this.workspaceType = (await httpClient.GetWorkspaceAsync(this.serviceEndpoint, this.connection.AccessToken, this.connection.WorkspaceId, cancellationToken)).Type;
            }

            return await httpClient.GetMWCTokenAsync(this.serviceEndpoint, this.connection.AccessToken, this.connection.WorkspaceId, this.workspaceType, this.connection.DataFlowId, this.connection.CallerCapacityId, cancellationToken);
        }

        /// <summary>
        /// Supplies the cache expiry for a token. The JWT's own expiry comes first, and the ValidTo
        /// field of the response is used when the token cannot be parsed.
        /// </summary>
        private DateTimeOffset GetTokenExpiration(MWCTokenResponse tokenResponse)
        {
            try
            {
                // Grab the token validTo from the token itself. This allows us to retry if the server returns a x-ms-wrong-node header.
#pragma warning disable RS0030 // Do not used banned APIs
                return new JwtSecurityTokenHandler().ReadToken(tokenResponse.Token).ValidTo;
#pragma warning restore RS0030 // Do not used banned APIs
            }
            catch (Exception e)
            {
                CTracer.LogSanitizedWarning("Failed to read JWToken from response", e);
            }

            // Fallback on the validTo from the response.
            return tokenResponse.ValidTo;
        }
    }
}
