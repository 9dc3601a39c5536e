using System;
using System.Reactive.Subjects;
using Autofac;
using Autofac.Features.ResolveAnything;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Finkit.ManicTime.Shared.Ioc.Autofac
{
    /// <summary>
    /// The framework's services: the startup service chain (a startup service is made from its
    /// type when nothing else registers it), temp files, and one event stream per event type,
    /// which components publish to as IObserver&lt;T&gt; and read as IObservable&lt;T&gt;. ILogger&lt;T&gt;
    /// and ILoggerFactory's loggers write to the application log.
    /// </summary>
    public class SharedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterGeneric(typeof(Subject<>)).As(typeof(IObservable<>)).As(typeof(IObserver<>)).SingleInstance();
            builder.RegisterType<StartupServiceRegistry>().As<IStartupServiceRegistry>().SingleInstance();
            builder.RegisterType<StartupServiceController>().SingleInstance();
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(t => typeof(IStartupService).IsAssignableFrom(t)));
            builder.RegisterType<TempFileHandler>().SingleInstance();
            builder.RegisterGeneric(typeof(ApplicationLogLogger<>)).As(typeof(ILogger<>)).SingleInstance();
            builder.RegisterType<ApplicationLogLoggerFactory>().As<ILoggerFactory>().SingleInstance();
        }
    }
}
