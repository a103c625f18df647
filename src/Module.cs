/*
 * Registers the valve plugin with the host. Its metadata identifies the plugin and sets load order
 * 30. Initialization only writes a log line, and stopping does nothing. Service configuration puts
 * the part type provider into DI, both as its own type and as IPartTypeProvider, so the equipment
 * tree can map the "SolenoidValve" type name to the SolenoidValve class.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.Valve.Parts;
using SDM.Equipment.Parts;
using SDM.Plugin.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Component.Valve;

/// <summary>阀门组件插件：提供电磁阀部件类型，接线/参数由设备树声明。</summary>
[AutoRegister]
public class ValveModule : PluginEntryBase
{
    /// <summary>
    /// A new metadata object is built on every read of this property.
    /// </summary>
    public override PluginMetadata Metadata => new PluginMetadata
    {
        Id = "Plugin.Component.Valve",
        Name = "阀门",
        Description = "单控/双控电磁阀：开关控制与到位反馈；阀间互锁走平台配置化安全检查（条件组）",
        LoadOrder = 30
    };

    protected override Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct)
    {
        Logger?.Info("阀门插件初始化完成（部件模型：设备树 SolenoidValve）");
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    /// <summary>把部件类型提供器登记进 DI（设备树按 Type="SolenoidValve" 装配）。</summary>
    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ValvePartTypeProvider>();
        services.AddSingletonAlias<IPartTypeProvider, ValvePartTypeProvider>();
    }
}

/// <summary>阀门插件提供的部件类型（电磁阀）。</summary>
[Singleton<IPartTypeProvider>]
public sealed class ValvePartTypeProvider : IPartTypeProvider
{
    /// <summary>
    /// Static, so every provider instance returns the same one-entry list.
    /// </summary>
    private static readonly PartTypeDescriptor[] Types =
    {
        new("SolenoidValve", typeof(SolenoidValve), "电磁阀（单控/双控）")
    };

    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}
