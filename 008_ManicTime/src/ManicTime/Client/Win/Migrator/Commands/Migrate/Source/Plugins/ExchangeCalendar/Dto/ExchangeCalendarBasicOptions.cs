using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto
{
    /// <summary>
    /// Connection options of an Exchange calendar account, as stored.
    /// </summary>
    [Serializable]
    public class ExchangeCalendarBasicOptions
    {
        public string CredentialFormat { get; set; }
        public string ExchangeServer { get; set; }
        public string ExchangeVersion { get; set; }
        public string MainCalendarName { get; set; }
    }
}
