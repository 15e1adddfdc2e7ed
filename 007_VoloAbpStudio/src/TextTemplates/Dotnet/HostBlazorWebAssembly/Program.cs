/*
 * Browser entry template: it adds the ABP application on Autofac, builds the host, initializes ABP
 * with the host's services, then runs.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using MyCompanyName.MyProjectName;
using Volo.Abp;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
var application = await builder.AddApplicationAsync<{{ config.name | string.replace "." "" }}Module>(options => options.UseAutofac());
var host = builder.Build();
await application.InitializeApplicationAsync(host.Services);
await host.RunAsync();
