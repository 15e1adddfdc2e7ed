/*
 * Builds the web host on Autofac with the root module, initializes ABP after Build, then runs.
 */
using MyCompanyName.MyProjectName;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseAutofac();
await builder.AddApplicationAsync<{{ config.name | string.replace "." "" }}Module>();
var app = builder.Build();
await app.InitializeApplicationAsync();
await app.RunAsync();
