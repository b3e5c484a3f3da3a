// Stand-in for the service platform's retry flow (Microsoft.ServicePlatform.Core.Flow) and its
// dependency-injection container (Microsoft.ServicePlatform.DependencyInjection), which hands on to Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace Microsoft.ServicePlatform.Core.Flow
{
    public enum FlowContextRetryAction
    {
        Continue,
        Fail,
    }

    /// <summary>
    /// Runs an action again, up to the given number of retries, while a handler of the exception it
    /// threw answers Continue; any other exception is rethrown at once.
    /// </summary>
    public sealed class FlowContext
    {
        private readonly List<Func<Exception, FlowContextRetryAction>> handlers = new List<Func<Exception, FlowContextRetryAction>>();
        private int retries;

        public static FlowContext GetInstance()
        {
            return new FlowContext();
        }

        public FlowContext WithRetries(int retries)
        {
            this.retries = retries;
            return this;
        }

        public FlowContext IncludeException<TException>(Func<TException, FlowContextRetryAction> handler)
            where TException : Exception
        {
            this.handlers.Add(e => e is TException exception ? handler(exception) : FlowContextRetryAction.Fail);
            return this;
        }

        public async Task<T> ExecuteWithRetry<T>(Func<Task<T>> action)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await action();
                }
                catch (Exception e) when (attempt < this.retries && this.handlers.Any(handler => handler(e) == FlowContextRetryAction.Continue))
                {
                }
            }
        }
    }
}

namespace Microsoft.ServicePlatform.DependencyInjection
{
    /// <summary>
    /// The process's one container.
    /// </summary>
    public static class UnityContainerProvider
    {
        private static readonly IUnityContainer Container = new UnityContainer();

        public static bool IsRegistered<T>()
        {
            return Container.IsRegistered<T>();
        }

        public static void RegisterType(Type from, Type to)
        {
            Container.RegisterType(from, to);
        }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }
    }
}
