/*
 * Starts the Blazor WebAssembly client on the default host, with no services added.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

await WebAssemblyHostBuilder.CreateDefault(args).Build().RunAsync();
