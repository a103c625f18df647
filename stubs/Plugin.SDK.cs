// Stand-in for the SDM platform.
using Microsoft.Extensions.DependencyInjection;
using SDM.Plugin.Abstractions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SDM.Plugin.SDK;

public sealed class PluginLogger
{
    public void Info(string message) => Console.WriteLine(message);
}

public abstract class PluginEntryBase
{
    public abstract PluginMetadata Metadata { get; }
    public PluginLogger Logger { get; set; }

    public virtual void ConfigureServices(IServiceCollection services) { }

    public Task InitializeAsync(IServiceProvider services, CancellationToken ct) => OnInitializedAsync(services, ct);

    protected virtual Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct) => Task.CompletedTask;

    public virtual Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
