/*
 * Declares the HTTP operations the provider uses, so the factory's Unity registration can supply
 * DataflowHttpClient or another implementation. Three calls take the user's access token, while
 * InvokeDirectQueryAsync instead takes an MWC token and endpoint and returns a reader over the
 * query result.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Dataflows.Contracts.Core.ApiContracts;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public interface IDataflowHttpClient
    {
        /// <summary>
        /// Sent as the parent activity ID on every request made by DataflowHttpClient.
        /// </summary>
        System.Guid CurrentActivityID { get; set; }

        Task<ClusterAssignmentRecord> GetClusterUriAsync(
            string powerBIGlobalEndpoint,
            string userAccessToken,
            CancellationToken cancellationToken);

        /// <summary>
        /// The implementation returns null when no workspace matches the ID.
        /// </summary>
        Task<Workspace> GetWorkspaceAsync(
            string serviceEndpoint,
            string userAccessToken,
            string workspaceId,
            CancellationToken cancellationToken);

        Task<MWCTokenResponse> GetMWCTokenAsync(
            string serviceEndpoint,
            string userAccessToken,
            string workspaceId,
            WorkspaceType workspaceType,
            string dataflowId,
            string callerCapacityId,
            CancellationToken cancellationToken);

        Task<DbDataReader> InvokeDirectQueryAsync(
            string mwcEndpoint,
            string mwcToken,
            string workspaceId,
            string dataflowId,
            string query,
            IEnumerable<DataFlowParameter> parameters,
            CommandBehavior commandBehavior,
            CancellationToken cancellationToken);
    }
}
