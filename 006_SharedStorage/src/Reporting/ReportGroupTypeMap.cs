/*
 * Converts between change-log schema names and ReportGroupType values in both directions. The
 * document schema splits into websites and ordinary documents, so GetSchemaName maps both WebSite
 * and Document back to the document schema. A round trip therefore does not always return the
 * starting value.
 */
using System;
using Finkit.ManicTime.Shared.DocumentTracking;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
    public static class ReportGroupTypeMap
    {
        public static ReportGroupType GetGroupType(string schemaName, string groupType, string folderKey)
        {
            if (schemaName == ChangeLogSchemas.Application.Type.Name)
            {
                return ReportGroupType.Application;
            }

            if (schemaName == ChangeLogSchemas.Document.Type.Name)
            {
                // A document counts as a website when its group type says so, or when it has no
                // group type and its folder key equals a fixed websites folder key, ignoring case.
                // The && binds tighter than the ||.
                if (groupType == DocumentTypes.WebSite || groupType == null && String.Equals(folderKey, "ManicTime/WebSites", StringComparison.OrdinalIgnoreCase))
                {
                    return ReportGroupType.WebSite;
                }

                return ReportGroupType.Document;
            }

            if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                return ReportGroupType.ComputerUsage;
            }

            if (schemaName == ChangeLogSchemas.Tag.Type.Name)
            {
                return ReportGroupType.Tag;
            }

            // Any other schema name, null included, gives Unknown.
            return ReportGroupType.Unknown;
        }

        public static string GetSchemaName(ReportGroupType groupType)
        {
            switch (groupType)
            {
                case ReportGroupType.Application: return ChangeLogSchemas.Application.Type.Name;
                case ReportGroupType.Document: return ChangeLogSchemas.Document.Type.Name;
                case ReportGroupType.WebSite: return ChangeLogSchemas.Document.Type.Name;
                case ReportGroupType.ComputerUsage: return ChangeLogSchemas.ComputerUsage.Type.Name;
                case ReportGroupType.Tag: return ChangeLogSchemas.Tag.Type.Name;
                // Unknown and any other value give null.
                default: return null;
            }
        }
    }
}
