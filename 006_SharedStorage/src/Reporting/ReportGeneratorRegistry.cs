/*
 * Collects report generator types through Register. On the first GetEnabledReportGenerators call
 * it filters them by app settings, registers the chosen types as single instances in the Autofac
 * container, and resolves them. The resulting array is cached, and from then on Register throws,
 * so all registration must come first. One lock on the type list guards both registration and
 * resolution, and a generator whose name cannot be read or that fails to resolve is logged and
 * left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Logging;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Holds a list of available report generators.
    /// </summary>
    public class ReportGeneratorRegistry
    {
        private readonly IContainer _container;
        private readonly List<Type> _reportGeneratorTypes = new List<Type>();
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        /// <summary>
        /// Null until the first GetEnabledReportGenerators call; once it is set, the registry is
        /// closed to Register.
        /// </summary>
        private IReportGenerator[] _reportGenerators;

        public ReportGeneratorRegistry(IContainer container, IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _container = container;
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        public void Register<TReportGenerator>() where TReportGenerator : IReportGenerator
        {
            lock (_reportGeneratorTypes)
            {
                if (_reportGenerators != null)
                {
                    throw new InvalidOperationException($"Error registering report generator '{typeof(TReportGenerator).Name}'. Cannot register report generator after resolve.");
                }

                // Registering the same type twice throws.
                if (_reportGeneratorTypes.Contains(typeof(TReportGenerator)))
                {
                    throw new InvalidOperationException($"Report generator '{typeof(TReportGenerator).Name}' already registered.");
                }

                _reportGeneratorTypes.Add(typeof(TReportGenerator));
            }
        }

        public IReportGenerator[] GetEnabledReportGenerators()
        {
            lock (_reportGeneratorTypes)
            {
                // ToArray runs the iterator to the end inside the lock, so the container update
                // and resolving happen once and under the lock.
                return _reportGenerators ?? (_reportGenerators = EnumerateReportGenerators().ToArray());
            }
        }

        private IEnumerable<IReportGenerator> EnumerateReportGenerators()
        {
            // Only an explicit false turns reporting off; a missing or null setting leaves it on.
            if (_appSettingsSnapshot.Get<bool?>("reporting.enabled") == false)
            {
                yield break;
            }

            // A null enabled list means no allow filter. A present list limits generators to the
            // names on it, and "*" allows every name; the disabled list is applied afterwards.
            var enabledReportNames = _appSettingsSnapshot.Get("reporting.enabledReports")?.ToArray<string>()?.ToHashSet();
            var disabledReportNames = _appSettingsSnapshot.GetArray<string>("reporting.disabledReports")?.ToHashSet();

            var reportGeneratorTypesToRegister = _reportGeneratorTypes.Where(t => IsReportEnabled(t, enabledReportNames, disabledReportNames)).ToArray();

            var containerBuilder = new ContainerBuilder();
            containerBuilder.RegisterTypes(reportGeneratorTypesToRegister.ToArray()).SingleInstance();
            // The chosen types are added to the existing container before they are resolved from
            // it.
            containerBuilder.UpdateContainer(_container);

            foreach (var type in reportGeneratorTypesToRegister)
            {
                IReportGenerator reportGenerator;

                try
                {
                    reportGenerator = (IReportGenerator) _container.Resolve(type);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    ApplicationLog.WriteError($"Error resolving report generator '{type.Name}'.");
                    reportGenerator = null;
                }

                // A generator that failed to resolve is left out of the array, and the others are
                // still returned.
                if (reportGenerator != null) { yield return reportGenerator; }
            }
        }

        private bool IsReportEnabled(Type type, HashSet<string> enabledReportNames, HashSet<string> disabledReportNames)
        {
            string reportName;
            try
            {
                reportName = ReportNames.Get(type);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                ApplicationLog.WriteError($"Error getting report name from type '{type.FullName}'.");
                return false;
            }

            // Example: enabled {"A"} with disabled {"*"} gives false for A, because the disabled
            // wildcard matches every name. Enabled null with disabled {"B"} accepts A and rejects
            // B.
            if (enabledReportNames != null && !IsReportOnList(reportName, enabledReportNames))
            {
                return false;
            }

            if (IsReportOnList(reportName, disabledReportNames))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null list matches nothing; "*" matches any name.
        /// </summary>
        private static bool IsReportOnList(string reportName, HashSet<string> reportNames) => reportNames != null && (reportNames.Contains("*") || reportNames.Contains(reportName));
    }
}
