/*
 * Turns a report generator's type into a report name by removing the trailing "ReportGenerator"
 * from the type's simple name. The instance and generic lookups both pass through the Type
 * overload. That overload checks the type once and caches the name per type. The public name adds
 * a "Report" suffix when the name lacks one, so ActivityReportGenerator becomes "Activity" and
 * then "ActivityReport".
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;


namespace Shared.Storage.Reporting
{
    public static class ReportNames
    {
        private static readonly string ReportGeneratorTypeSuffix = "ReportGenerator";

        private static readonly ConcurrentDictionary<Type, string> _reportNameByType =
            new ConcurrentDictionary<Type, string>();


        public static string Get( IReportGenerator reportGenerator )
        {
            if ( reportGenerator == null )
                throw new ArgumentNullException( nameof( reportGenerator ) );

            return Get( reportGenerator.GetType() );
        }

        public static string Get<T>() where T : IReportGenerator
        {
            return Get( typeof( T ) );
        }

        public static string GetPublicName( IReportGenerator reportGenerator )
        {
            return GetPublicName( Get( reportGenerator ) );
        }

        public static string GetPublicName( string reportName )
        {
            if ( !reportName.EndsWith( "Report" ) )
                return reportName + "Report";

            return reportName;
        }

        public static string Get( Type type )
        {
            // A type that fails a check throws from the factory and is not cached, so every later
            // lookup of it throws again. Under concurrent first calls the factory may run more
            // than once, but each run gives the same name.
            return _reportNameByType.GetOrAdd( type, t =>
            {
                if ( !t.ImplementsInterface<IReportGenerator>() )
                    throw new ArgumentException(
                        $"Type '{type.FullName}' does not implement interface '{typeof( IReportGenerator ).FullName}'." );

                if ( !t.Name.EndsWith( ReportGeneratorTypeSuffix ) )
                    throw new ArgumentException(
                        $"Type name '{type.FullName}' should end with '{ReportGeneratorTypeSuffix}'." );

                // A type named exactly "ReportGenerator" passes the suffix check but would strip
                // down to an empty name, so it is rejected here.
                if ( t.Name == ReportGeneratorTypeSuffix )
                    throw new ArgumentException( $"Type name '{type.FullName}' does not contain report name." );

                return t.Name.RemoveEnd( ReportGeneratorTypeSuffix );
            } );
        }
    }
}
