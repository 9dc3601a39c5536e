using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using System;
using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeConversationHistoryCalls
{
    public static class ExchangeConversationHistoryCallsHelper
    {
        /// <summary>
        /// Copies only the server address and user name; the password is not carried over.
        /// </summary>
        public static Boolean MigrateTargetValues(string textData, out Dictionary<string, object> properties)
        {
             // The account must be present in the stored text, since both values are read from
             // it.
             ExchangeConversationHistoryCallsTextData data = ExchangeConversationHistoryCallsTextData.DeserializeObject(textData);
            properties = new Dictionary<string, object>
            {
                { "ExchangeServer", data.ExchangeConversationHistoryCalls.Url },
                { "Username", data.ExchangeConversationHistoryCalls.Username }
            };
            return true;
        }
    }
}
