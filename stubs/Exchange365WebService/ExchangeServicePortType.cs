using System.ServiceModel;
using System.ServiceModel.Channels;

// Stand-in for the EWS client proxy: the one EWS operation 001 needs, as a raw SOAP exchange.
namespace Oblatix.ManicTime.Client.Exchange365WebService
{
    [ServiceContract(Namespace = ExchangeServicePortTypeClient.MessagesNamespace)]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = ExchangeServicePortTypeClient.MessagesNamespace + "/FindItem", ReplyAction = "*")]
        Message FindItem(Message request);
    }
}
