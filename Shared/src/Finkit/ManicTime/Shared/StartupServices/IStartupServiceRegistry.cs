using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// The services to start, in the order they are added.
    /// </summary>
    public interface IStartupServiceRegistry
    {
        IStartupServiceRegistry Add<T>() where T : IStartupService;

        IReadOnlyList<Type> ServiceTypes { get; }
    }
}
