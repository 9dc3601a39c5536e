using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// Starts the registered services one after the other, resolving each from the container
    /// only when its turn comes (so it sees what the services before it registered), and stops
    /// the started ones in reverse order.
    /// </summary>
    public class StartupServiceController
    {
        private readonly IStartupServiceRegistry _registry;
        private readonly IComponentContext _componentContext;
        private readonly List<IStartupService> _startedServices = new List<IStartupService>();

        public StartupServiceController(IStartupServiceRegistry registry, IContainer container)
        {
            _registry = registry;
            _componentContext = container;
        }

        /// <summary>
        /// Returns Success when every service said to go on; otherwise the first other result.
        /// </summary>
        public async Task<StartupServiceStartResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            foreach (var serviceType in _registry.ServiceTypes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var service = (IStartupService)_componentContext.Resolve(serviceType);
                lock (_startedServices)
                    _startedServices.Add(service);
                var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
                if (result != StartupServiceStartResult.Continue)
                    return result;
            }
            return StartupServiceStartResult.Success;
        }

        /// <summary>
        /// Stops the started services, newest first; a service that fails to stop is logged and
        /// the others still stop. The timeout bounds the whole stop.
        /// </summary>
        public async Task StopAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            IStartupService[] services;
            lock (_startedServices)
            {
                services = Enumerable.Reverse(_startedServices).ToArray();
                _startedServices.Clear();
            }
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                foreach (var service in services)
                {
                    try
                    {
                        await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }
        }
    }
}
