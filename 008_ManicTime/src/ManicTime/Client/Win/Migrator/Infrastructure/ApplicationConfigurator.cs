/*
 * Collects assemblies and ready-made instances through chained calls, then Configure builds one
 * Autofac container and wraps it in a service locator. Configure also registers the container
 * itself and the SQLite provider and connection string factory as singletons. All With calls must
 * come before Configure, which may succeed only once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

using Autofac;
using Autofac.Builder;

using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Sqlite;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
	public class ApplicationConfigurator
	{
		/// <summary>
		/// Keeps insertion order, so assembly modules register in the order they were added.
		/// </summary>
		readonly List<Assembly> assembliesWithComponents = new List<Assembly>();
		/// <summary>
		/// Keyed by the instance itself, so repeated calls for one object add to a single list of
		/// service types.
		/// </summary>
		readonly Dictionary<object, List<Type>> instances = new Dictionary<object, List<Type>>();
		bool configured;

		public ApplicationConfigurator WithAssembly(Assembly assembly)
		{
			if (!assembliesWithComponents.Contains(assembly))
			{
				assembliesWithComponents.Add(assembly);
			}
			else
			{
				throw new InvalidOperationException($"{assembly} already set");
			}

			return this;
		}

		public ApplicationConfigurator WithInstance(object instance)
		{
			return WithInstance(instance, instance.GetType());
		}

		public ApplicationConfigurator WithInstance<TService>(object instance)
		{
			return WithInstance(instance, typeof(TService));
		}

		public ApplicationConfigurator WithInstance(object instance, params Type[] serviceTypes)
		{
			if (instance == null)
				throw new ArgumentNullException("instance");

			List<Type> types;

			if (!instances.TryGetValue(instance, out types))
			{
				types = new List<Type>();

				instances.Add(instance, types);
			}

			// Duplicates are kept: two calls with typeof(A) give a list of [A, A].
			types.AddRange(serviceTypes);

			return this;
		}

		public IServiceLocator Configure()
		{
			if (configured)
				throw new InvalidOperationException("Already configured");

			IContainer container = null;

			var builder = new ContainerBuilder();

			instances.Each(t => builder.RegisterInstance(t.Key)
				.As(t.Value.ToArray()));

			// The lambda captures the local variable, which is still null here; it resolves to the
			// built container because resolution can only happen after Build assigns it.
			// ExternallyOwned stops the container from disposing itself.
			builder.Register(c => container).As<IContainer>()
				.SingleInstance()
				.ExternallyOwned();

			builder.RegisterType<SqliteDatabaseProvider>().AsSelf().As<ISqliteDatabaseProvider>()
				.SingleInstance();
			builder.RegisterType<SqliteConnectionStringFactory>().As<ISqliteConnectionStringFactory>()
				.SingleInstance();

			RegisterAssemblies(builder);

			container = builder.Build();

			// The flag is set only after Build returns, so if Build throws, Configure can be
			// called again.
			configured = true;

			return new AutofacContainerServiceLocator(container);
		}


		void RegisterAssemblies(ContainerBuilder builder)
		{
			foreach (var assembly in assembliesWithComponents)
				builder.RegisterAssemblyModules(assembly);
		}
	}
}
