using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto
{
    /// <summary>
    /// Wrapper holding the single call-history plugin account.
    /// </summary>
    [Serializable]
    public class ExchangeConversationHistoryCallsTextData
    {
        public ExchangeConversationHistoryCalls ExchangeConversationHistoryCalls { get; set; }
    }
}
