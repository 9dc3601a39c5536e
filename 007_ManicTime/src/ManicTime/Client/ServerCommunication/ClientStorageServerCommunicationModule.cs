/*
 * Registers the server-communication helpers with an Autofac container, each as a single shared
 * instance, so every resolve returns the same object; the retry policy is registered only under
 * its interface, so it is resolved as IServerHttpRetryPolicy.
 */
using Autofac;
using ManicTime.Client.HttpRequestSending;

namespace ManicTime.Client.ServerCommunication;

public class ClientStorageServerCommunicationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
        builder.RegisterType<ServerHttpHeaders>().SingleInstance();
        builder.RegisterType<TestServerConnection>().SingleInstance();
        builder.RegisterType<ServerHttpRetryPolicy>().As<IServerHttpRetryPolicy>().SingleInstance();
        builder.RegisterType<HttpRequestSenderCache>().SingleInstance();
        builder.RegisterType<UrlCache>().SingleInstance();
        builder.RegisterType<ApiVersionCache>().SingleInstance();
        builder.RegisterType<ServerVersionCache>().SingleInstance();
    }
}
