/*
 * An Autofac module that registers the SDK's services and clients, with HTTP client setup using a
 * one-minute timeout and Configuration.Server as base URL. Configuration must be set before the
 * container is built, since both the HTTP setup and the ITerminalServiceConfiguration registration
 * read it.
 */
using System;
using Autofac;
using Clients.General.HttpClient.Extensions;
using TerminalService.Sdk.Clients;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Services;

namespace TerminalService.Sdk
{
    internal class TerminalServiceModule : Module
    {
        public ITerminalServiceConfiguration Configuration { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.AddHttpClientFabric(conf =>
            {
                conf.Timeout = TimeSpan.FromMinutes(1);
                conf.BaseUrl = Configuration.Server;
            });
            
            builder.Register(ctx => Configuration).As<ITerminalServiceConfiguration>();
            // Only TerminalService is shared as one instance. The others use Autofac's default of
            // a new instance per resolve.
            builder.RegisterType<Services.TerminalService>().As<ITerminalService>().SingleInstance();
            builder.RegisterType<DeviceService>().As<IDeviceService>();
            builder.RegisterType<FileSystemService>().As<IFileSystemService>();
            builder.RegisterType<TerminalClient>().As<ITerminalClient>();
            builder.RegisterType<LocationClient>().As<ILocationClient>();
        }
    }
}
