using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.StartupServices
{
    public class StartupServiceRegistry : IStartupServiceRegistry
    {
        private readonly List<Type> _serviceTypes = new List<Type>();

        public IStartupServiceRegistry Add<T>() where T : IStartupService
        {
            lock (_serviceTypes)
            {
                // A second Add of the same type is ignored; the order of first adds is kept.
                if (!_serviceTypes.Contains(typeof(T)))
                    _serviceTypes.Add(typeof(T));
            }
            // Returns itself so calls can chain.
            return this;
        }

        public IReadOnlyList<Type> ServiceTypes
        {
            get
            {
                lock (_serviceTypes)
                    return _serviceTypes.ToArray();
            }
        }
    }
}
