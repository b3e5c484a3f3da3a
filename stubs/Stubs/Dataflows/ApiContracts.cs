// Stand-in for the dataflow service's API contracts (Microsoft.Dataflows.Contracts.Core.ApiContracts.*):
// the JSON bodies that the provider and the dataflow service stand-in exchange.
using System;
using System.Collections.Generic;
using System.Data;

namespace Microsoft.Dataflows.Contracts.Core.ApiContracts
{
    public enum WorkspaceType
    {
        Unknown,
        Personal,
        Group,
    }

    public class ClusterAssignmentRecord
    {
        public string FixedClusterUri { get; set; }
    }

    public class Workspace
    {
        public string Id { get; set; }

        public WorkspaceType Type { get; set; }
    }

    /// <summary>
    /// A dataflow (MWC) token and where to use it.
    /// </summary>
    public class MWCTokenResponse
    {
        public string Token { get; set; }

        public DateTimeOffset ValidTo { get; set; }

        public string CapacityRolloutUrl { get; set; }

        public string CapacityObjectId { get; set; }
    }
}

namespace Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis
{
    public enum EntityCacheType
    {
        TablesAndDataflowTables,
    }
}

namespace Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis.Commands
{
    using Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis;

    public class DirectQueryCommand
    {
        public EntityCacheType CacheType { get; set; }

        public string Query { get; set; }

        public CommandBehavior CommandBehavior { get; set; }

        public List<QueryParameter> Parameters { get; set; }

        public int ProviderStreamingVersion { get; set; }
    }

    public class QueryParameter
    {
        public string Name { get; set; }

        public DbType DbType { get; set; }

        public object Value { get; set; }
    }
}
