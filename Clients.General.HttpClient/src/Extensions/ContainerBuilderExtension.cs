/*
 * Registers the HTTP client module on an Autofac builder, either from ready options or by letting
 * a callback fill in fresh options, and returns the builder for chaining.
 */
using Autofac;
using Clients.General.HttpClient.DI;
using Clients.General.HttpClient.Models.Configurations;
using System;

namespace Clients.General.HttpClient.Extensions
{
    public static class ContainerBuilderExtension
    {
        public static ContainerBuilder AddHttpClientFabric(this ContainerBuilder containerBuilder, HttpClientOptions options)
        {
            containerBuilder.RegisterModule(new AutofacHttpClientModule
            {
                HttpClientOptions = options
            });
            return containerBuilder;
        }
        public static ContainerBuilder AddHttpClientFabric(this ContainerBuilder containerBuilder, Action<HttpClientOptions> options)
        {
            var module = new AutofacHttpClientModule()
            {
                HttpClientOptions = new HttpClientOptions()
            };
            // The callback edits the defaults (empty base URL, 60-second timeout) before the
            // module is registered.
            options(module.HttpClientOptions);

            containerBuilder.RegisterModule(module);
            return containerBuilder;
        }
    }
}
