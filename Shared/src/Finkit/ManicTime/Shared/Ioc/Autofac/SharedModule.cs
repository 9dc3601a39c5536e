using System;
using System.Reactive.Subjects;
using Autofac;
using Autofac.Features.ResolveAnything;
using Finkit.ManicTime.Shared.StartupServices;

namespace Finkit.ManicTime.Shared.Ioc.Autofac
{
    /// <summary>
    /// The framework's services: the startup service chain (a startup service is made from its
    /// type when nothing else registers it), temp files, and one event stream per event type,
    /// which components publish to as IObserver&lt;T&gt; and read as IObservable&lt;T&gt;.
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
        }
    }
}
