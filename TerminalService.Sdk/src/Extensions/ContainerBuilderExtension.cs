/*
 * Registers the terminal service with an Autofac container. The caller's delegate fills a fresh
 * TerminalServiceConfiguration, which is passed to TerminalServiceModule after the RabbitMQ client
 * module is registered.
 */
using Autofac;

namespace TerminalService.Sdk.Extensions;

public static class ContainerBuilderExtension
{
    public static ContainerBuilder AddTerminalService(this ContainerBuilder builder, System.Action<Interfaces.ITerminalServiceConfiguration> terminalServiceConfiguration)
    {
        var configuration = new Models.TerminalServiceConfiguration();
        // The delegate runs right away, so the configuration is complete before the module gets
        // it.
        terminalServiceConfiguration.Invoke(configuration);

        builder.RegisterModule<RabbitMQ.RabbitMQClientModule>();
        builder.RegisterModule(new TerminalServiceModule { Configuration = configuration });
        
        return builder;
    }
}
