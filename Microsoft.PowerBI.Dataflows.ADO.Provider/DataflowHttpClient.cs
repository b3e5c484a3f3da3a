/*
 * Implements the provider's HTTP calls to the Power BI service: resolving the tenant's cluster
 * URI, finding a workspace by ID, obtaining an MWC token for a dataflow, and posting a direct
 * query whose binary result is streamed back as a data reader. Each instance owns one HttpClient,
 * and every request carries CurrentActivityID in the x-ms-parent-activity-id header. The first
 * three calls send the user's bearer token and read the whole response as JSON. The query call
 * sends the MWC token and reads only the headers before handing back the body stream. Failed
 * responses become exceptions carrying the status code and body.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Dataflows.Contracts.Core.ApiContracts;
using Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis;
using Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis.Commands;
using Microsoft.Dataflows.Core.Platform.Transport;
using Microsoft.Dataflows.Core.Platform.Utilities;
using Microsoft.PowerBI.DataMovement.ExternalContracts;
using Microsoft.PowerBI.DataMovement.ExternalContracts.API;
using Microsoft.ServicePlatform.Exceptions.Common.Runtime;
using Microsoft.ServicePlatform.Exceptions.Core;
using Microsoft.ServicePlatform.Exceptions.DataContracts;

using Newtonsoft.Json;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    internal class DataflowHttpClient : IDataflowHttpClient
    {
        /// <summary>
        /// 21600 seconds is six hours; this replaces the HttpClient default timeout for every
        /// request sent by this instance.
        /// </summary>
        public const int DefaultTimeoutInSeconds = 21600; // propbably overkill but this is a good safeguard to avoid hanging on the HttpClient for the larger calls.
        private readonly HttpClient httpClient;

        /// <summary>
        /// Runs once, before the type is first used, so the process-wide TLS settings are adjusted
        /// before any request is sent.
        /// </summary>
        static DataflowHttpClient()
        {
            DataflowHttpClient.EnableStrongSecurityProtocol();
        }

        /// <summary>
        /// Starts as Guid.Empty, which is sent as the activity header until a caller assigns a real
        /// ID.
        /// </summary>
        public Guid CurrentActivityID { get; set; } = Guid.Empty;

        public DataflowHttpClient()
        {
            this.httpClient = new HttpClient();
            this.httpClient.Timeout = TimeSpan.FromSeconds(DefaultTimeoutInSeconds);
        }
        

        /// <summary>
        /// Ensures TLS 1.2 is allowed on the process-wide ServicePointManager, keeping protocols
        /// already enabled and filling in older TLS versions based on what is set. For example,
        /// flags Ssl3|Tls take the second branch and, after the final Ssl3 removal, become
        /// Tls|Tls11|Tls12. Flags of 0 (SystemDefault) fall to the last branch and also become
        /// Tls|Tls11|Tls12. If Tls12 is already present nothing is added, but Ssl3 is still
        /// cleared.
        /// </summary>
        public static void EnableStrongSecurityProtocol()
        {
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != SecurityProtocolType.Tls12)
            {
                if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls11) == SecurityProtocolType.Tls11)
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                else if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls) == SecurityProtocolType.Tls)
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                else
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
            }

            // disable SSL3 if it was in the flags
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
        }

        public async Task<ClusterAssignmentRecord> GetClusterUriAsync(
            string powerBIGlobalEndpoint,
            string userAccessToken,
            CancellationToken cancellationToken)
        {
            // Resolving a relative path against a base Uri replaces the last path segment when the
            // endpoint's path has no trailing slash, rather than extending it.
            Uri uri = new Uri(new Uri(powerBIGlobalEndpoint), "spglobalservice/GetOrInsertClusterUrisByTenantlocation");
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userAccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("x-ms-parent-activity-id", this.CurrentActivityID.ToString());

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            try
            {
                if (response.IsSuccessStatusCode)
                {
                    var payload = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<ClusterAssignmentRecord>(payload);
                }
                else
                {
                    throw Check.Fail($"Failed to get cluster uri: status={response.StatusCode}, content={await response.Content.ReadAsStringAsync()}");
                }
            }
            finally
            {
                response?.Dispose();
            }
        }

        public async Task<Workspace> GetWorkspaceAsync(string serviceEndpoint, string userAccessToken, string workspaceId, CancellationToken cancellationToken)
        {
            // Workspace IDs are compared ordinally ignoring case, so differently cased ID strings
            // still match.
            static bool match(Workspace w, string id) => string.Compare(w.Id, id, StringComparison.OrdinalIgnoreCase) == 0;

            string uri = serviceEndpoint + "/metadata/v201606/cdsa/workspaces?includeGroups=true";
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userAccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("x-ms-parent-activity-id", this.CurrentActivityID.ToString());

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            try
            {
                if (response.IsSuccessStatusCode)
                {
                    var payload = await response.Content.ReadAsStringAsync();
                    var value = JsonConvert.DeserializeObject<IEnumerable<Workspace>>(payload);
                    // Returns null when no workspace has the ID; SingleOrDefault throws
                    // InvalidOperationException if more than one does.
                    return value.SingleOrDefault(w => match(w, workspaceId));
                }
                else
                {
                    throw Check.Fail($"Failed to get workspaces list: status={response.StatusCode}, content={await response.Content.ReadAsStringAsync()}");
                }
            }
            finally
            {
                response?.Dispose();
            }
        }

        public async Task<MWCTokenResponse> GetMWCTokenAsync(string serviceEndpoint, string userAccessToken, string workspaceId, WorkspaceType workspaceType, string dataflowId, string callerCapacityId, CancellationToken cancellationToken)
        {
            {
                string uri = serviceEndpoint + $"/metadata/v201606/cdsa/dataflows/{dataflowId}/generatedataflowtoken";
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userAccessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Add("x-ms-parent-activity-id", this.CurrentActivityID.ToString());
                // The caller-capacity header is omitted for a null or empty ID, and the group
                // header below is added only for Group workspaces.
                if (!string.IsNullOrEmpty(callerCapacityId))
                {
                    request.Headers.Add("x-ms-caller-capacity-id", callerCapacityId);
                }

                if (workspaceType == WorkspaceType.Group)
                {
                    request.Headers.Add("X-PowerBI-User-GroupId", workspaceId);
                }

                var response = await this.httpClient.SendAsync(request, cancellationToken);

                try
                {
                    // The body is read before the status check because both the token
                    // deserialization and the error paths need it.
                    var payload = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<MWCTokenResponse>(payload);
                    }
                    else
                    {
                        // The error body is parsed only to decide whether the failure is the
                        // user's. When the service marks the culprit as User, a
                        // DataflowProviderException carrying the raw body and status is thrown.
                        // Any other exception from parsing, such as malformed JSON, is swallowed
                        // by the filtered catch, and control falls through to the generic failure
                        // below, which is also reached for any other culprit.
                        try
                        {
                            var deserializedErrorResponse = JsonConvert.DeserializeObject<PowerBIApiErrorResponse>(payload);

                            if (deserializedErrorResponse?.Error?.PowerBIErrorDetails?.ExceptionCulprit == ExceptionCulprit.User)
                            {
                                throw new DataflowProviderException(payload, response.StatusCode);
                            }
                        }
                        catch (Exception e) when (!(e is DataflowProviderException))
                        {
                        }

                        throw Check.Fail($"Failed to get MWC token: status={response.StatusCode}, content={payload}");
                    }
                }
                finally
                {

                    response?.Dispose();
                }
            }
        }

        public async Task<DbDataReader> InvokeDirectQueryAsync(
            string mwcEndpoint,
            string mwcToken,
            string workspaceId,
            string dataflowId,
            string query,
            IEnumerable<DataFlowParameter> parameters,
            CommandBehavior commandBehavior,
            CancellationToken cancellationToken)
        {
            // TypeHelper converts each DataFlowParameter into a service query parameter; a null
            // parameters sequence leaves Parameters null rather than an empty list.
            string uri = mwcEndpoint + $"/directquery/{dataflowId}/execute";
            var command = new DirectQueryCommand
            {
                CacheType = EntityCacheType.TablesAndDataflowTables,
                Query = query,
                CommandBehavior = commandBehavior,
                Parameters = parameters?.Select(p => TypeHelper.CreateQueryParameter(p))
                        .ToList()
            };

            //Increment the ProviderStreamingVersion when returning an Incompatible binary format
            command.ProviderStreamingVersion = 2;

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = new StringContent(JsonConvert.SerializeObject(command), System.Text.Encoding.UTF8, "application/json");
            // This call authenticates with the MWC token scheme instead of the user's bearer token
            // and asks for a binary octet-stream result.
            request.Headers.Authorization = new AuthenticationHeaderValue("MwcToken", mwcToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            request.Headers.Add("x-ms-parent-activity-id", this.CurrentActivityID.ToString());
            request.Headers.Add("x-ms-workload-resource-moniker", workspaceId);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is not
            // buffered and can be read as a stream.
            var response = await this.httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // On success the response is not disposed, because the returned reader still
                // consumes its content stream after this method returns.
                return new PagingDataReader(
                    new ReadWithCertaintyStream(await response.Content.ReadAsStreamAsync()), 512);
            }
            else
            {
                var message = await response.Content.ReadAsStringAsync();
                response.Dispose();

                ExceptionData exceptionData = null;

                // The error body is treated as serialized exception data if it parses, and any
                // exception in this block is swallowed. If deserialization succeeded but
                // decorating the message then failed, exceptionData is still non-null and is
                // thrown with its original message.
                try
                {
                    exceptionData = JsonConvert.DeserializeObject<ExceptionData>(message);

                    // appending root activityID on top of the exception data code/message
                    if (exceptionData != null)
                    {
                        var rootActivityId = exceptionData.Details
                            .Where(o => o.Code.Equals("RootActivityId", StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault()?.Message;

                        // For example, message M with code C, a RootActivityId detail R and
                        // timestamp T becomes "M (Code:C ActivityId:R Timestamp:T)", with T in
                        // universal sortable format; without a RootActivityId detail, the
                        // ActivityId part is empty.
                        exceptionData.Message = $"{exceptionData.Message} (Code:{exceptionData.Code} ActivityId:{rootActivityId} Timestamp:{exceptionData.TimeStamp:u})";
                    }

                }
                catch (Exception)
                {
                }

                if (exceptionData != null)
                {
                    // A parsed error body is converted back into an exception by ExceptionUtility
                    // and thrown, so the generic ApiException below is used only when the body did
                    // not parse.
                    throw ExceptionUtility.DeserializeFromDataContract(exceptionData);
                }
               
                var apiException = new ApiException(
                    new List<KeyValuePair<string, IList<string>>>(),
                    response.StatusCode,
                    MessageClass.Default,
                    new object[] { $"Direct query failed: {message}" });

                // It's custom for CDS. Only populate ApiException.ResponseHeaders but not ConnectionContext, because
                // ConnectionContext can only be populated when handling the http response outside of the http client.
                if (response.Headers.TryGetValues("x-ms-wrong-node", out IEnumerable<string> wrongNodeValues))
                {
                    apiException.ResponseHeaders.Add(new KeyValuePair<string, IList<string>>("x-ms-wrong-node", wrongNodeValues.ToList()));
                }

                throw apiException;
            }
        }
    }
}
