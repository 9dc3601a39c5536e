/*
 * Reads the Exchange calendar text and copies four connection settings from its BasicOptions
 * section into a property map, always reporting success.
 */
using System;
using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeCalendar
{
    public static class ExchangeCalendarHelper
    {
        public static Boolean MigrateTargetValues(string textData, out Dictionary<string, object> properties)
        {
            ExchangeCalendarTextData data = ExchangeCalendarTextData.DeserializeObject(textData);
            // Every value is read through BasicOptions, so that section must be present; keys are
            // added even when their values are null.
            properties = new Dictionary<string, object>
            {
                { "CredentialFormat", data.BasicOptions.CredentialFormat },
                { "ExchangeServer", data.BasicOptions.ExchangeServer },
                { "ExchangeVersion", data.BasicOptions.ExchangeVersion },
                { "MainCalendarName", data.BasicOptions.MainCalendarName }
            };
            return true;
        }
    }
}
