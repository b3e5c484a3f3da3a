/*
 * Serves as the ADO.NET entry point for the dataflow provider, exposing a shared Instance and
 * creating commands, connections and parameters. Its static constructor runs before Instance is
 * first read. It creates the singleton and registers DataflowHttpClient as the IDataflowHttpClient
 * implementation in the Unity container.
 */
using System;
using System.Data.Common;

using Microsoft.ServicePlatform.DependencyInjection;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowsProviderFactory : DbProviderFactory
    {
        public static DataFlowsProviderFactory Instance;

        #region Dependency Injection Registration
        static DataFlowsProviderFactory()
        {
            Instance = new DataFlowsProviderFactory();

            // Registration happens only when nothing is registered yet, so an implementation
            // registered earlier is kept.
            if (!UnityContainerProvider.IsRegistered<IDataflowHttpClient>())
            {
                UnityContainerProvider.RegisterType(typeof(IDataflowHttpClient), typeof(DataflowHttpClient));
            }
        }
        #endregion Dependency Injection Registration

        #region DbProviderFactory Overrides
        public override DbCommand CreateCommand()
        {
            return new DataFlowCommand()
            {
                Connection = null
            };
        }

        public override DbParameter CreateParameter()
        {
            // Uses an empty name and an empty string as the value, so the DbType starts as
            // whatever TypeHelper infers for a string.
            return new DataFlowParameter(string.Empty, string.Empty);
        }

        public override DbConnection CreateConnection()
        {
            return new DataFlowConnection();
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            throw new NotImplementedException();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            throw new NotImplementedException();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            throw new NotImplementedException();
        }

        public override DbDataSourceEnumerator CreateDataSourceEnumerator()
        {
            throw new NotImplementedException();
        }
        #endregion DbProviderFactory Overrides
    }
}
