/*
 * Tests the valve plugin against the simulated device tree. Build assembles valve V1 with one
 * fresh IoPoint per named port, so an omitted port stays unwired. Tests that need moving sensors
 * attach ValveBody, and the rest set sensor levels by hand, which lets timeouts, faults and the
 * sensor-to-state table be checked directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.Valve.Parts;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Simulation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static SDM.Equipment.Capabilities.ProcessValveState;
using static SDM.Equipment.Operation.EqpCommandStatus;

namespace Plugin.Component.Valve.Tests;

public class ValveTests
{
    /// <summary>
    /// Skips InitializeAsync, since DeviceTree.Assemble only reads the registered IPartTypeProvider
    /// services.
    /// </summary>
    private static IServiceProvider Services()
    {
        var services = new ServiceCollection();
        new ValveModule().ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    private static (SolenoidValve Valve, Dictionary<string, IoPoint> Io) Build(string timeoutMs, params string[] ports)
    {
        var io = ports.ToDictionary(port => port, _ => new IoPoint());
        var parameters = new Dictionary<string, string> { ["feedbackTimeoutMs"] = timeoutMs };
        return ((SolenoidValve)DeviceTree.Assemble(Services(), "SolenoidValve", "V1", parameters, io), io);
    }

    [Fact]
    public async Task PluginLoadsAndInitializes()
    {
        var plugin = (PluginEntryBase)Activator.CreateInstance(typeof(ValveModule).Assembly.GetTypes().Single(type => type.IsDefined(typeof(AutoRegisterAttribute))));
        plugin.Logger = new PluginLogger();
        var services = new ServiceCollection();
        plugin.ConfigureServices(services);
        // The console is redirected before InitializeAsync because PluginLogger.Info writes there,
        // so the initialization message can be asserted.
        var console = new StringWriter();
        Console.SetOut(console);
        await plugin.InitializeAsync(services.BuildServiceProvider(), default);
        Assert.Contains("阀门插件初始化完成", console.ToString());
    }

    [Fact]
    public void ProviderIsOneSingletonAndDeviceTreeRequiresOpen()
    {
        var services = Services();
        var provider = services.GetRequiredService<IPartTypeProvider>();
        // Assert.Same shows the IPartTypeProvider registration resolves to the
        // ValvePartTypeProvider singleton itself.
        Assert.Same(services.GetRequiredService<ValvePartTypeProvider>(), provider);
        Assert.Equal(typeof(SolenoidValve), provider.PartTypes.Single(type => type.TypeName == "SolenoidValve").PartType);
        // With Close and OpenSensor but no Open, Assemble throws, and its message names the
        // missing property.
        Assert.Contains("Open", Assert.Throws<InvalidOperationException>(() => Build("0", "Close", "OpenSensor")).Message);
    }

    [Fact]
    public async Task DualCoilOpensAndClosesOnItsSensorsWithinTheDefaultTimeout()
    {
        // With 20 ms of travel, each command is expected to succeed once ValveBody sets the
        // matching sensor, and the Close coil is expected to hold the inverse of Open.
        var (valve, io) = Build("-1", "Open", "Close", "OpenSensor", "CloseSensor");
        ValveBody.Attach(io["Open"], io["OpenSensor"], io["CloseSensor"], 20);
        Assert.Equal(Succeeded, (await valve.OpenAsync(new(), default)).Status);
        Assert.Equal((true, false, Open), (io["Open"].Value, io["Close"].Value, valve.State));
        Assert.Equal(Succeeded, (await valve.CloseAsync(new(), default)).Status);
        Assert.Equal((false, true, Closed), (io["Open"].Value, io["Close"].Value, valve.State));
    }

    [Fact]
    public async Task FlowActionDrivesSingleCoilAndStateFollowsLastCommand()
    {
        // Only the coil is wired, so with no feedback the State starts Unknown and then reports
        // the last command.
        var (valve, io) = Build("1000", "Open");
        IProcessValveActions actions = valve;
        Assert.Equal(Unknown, valve.State);
        Assert.Equal(Succeeded, (await actions.Open(new ActionCtx(new()), default)).Status);
        Assert.Equal((true, Open), (io["Open"].Value, valve.State));
        await actions.Close(new ActionCtx(new()), default);
        Assert.Equal((false, Closed), (io["Open"].Value, valve.State));
        // IoPoint raises Changed synchronously inside its setter, so this exception surfaces from
        // the coil write, which goes from false to true here.
        io["Open"].Changed += _ => throw new InvalidOperationException();
        Assert.Equal("ValveOutputFailed", (await actions.Open(new ActionCtx(new()), default)).ErrorCode);
    }

    [Fact]
    public void TagsAreReadLive()
    {
        var (valve, io) = Build("0", "Open", "OpenSensor", "CloseSensor");
        var tags = valve.Variables.ToDictionary(variable => variable.Tag, variable => variable.Read);
        io["OpenSensor"].Value = true;
        var names = new[] { "state", "isOpen", "isClosed", "feedbackFault" };
        // The state tag is compared as a boxed object, so it must yield the int 1, which is
        // ProcessValveState.Open, rather than the enum.
        Assert.Equal(new object[] { 1, true, false, false }, names.Select(name => tags["valve.V1." + name]()));
    }

    /// <summary>
    /// No ValveBody is attached, so sensors never change, and each case must succeed without seeing
    /// the matching sensor.
    /// </summary>
    [Theory]
    [InlineData("30", true, "CloseSensor")]
    [InlineData("30", false, "OpenSensor")]
    [InlineData("0", true, "OpenSensor")]
    public async Task SucceedsWithoutTheMatchingSensorForOppositeSensorOrZeroTimeout(string timeoutMs, bool open, string sensor)
    {
        var (valve, _) = Build(timeoutMs, "Open", sensor);
        Assert.Equal(Succeeded, (await (open ? valve.OpenAsync(new(), default) : valve.CloseAsync(new(), default))).Status);
    }

    [Fact]
    public async Task TimeoutSetsFaultCancelKeepsItConfirmationClearsIt()
    {
        // OpenSensor stays false, so opening waits the full 30 ms, fails with FeedbackTimeout and
        // sets FeedbackFault.
        var (valve, io) = Build("30", "Open", "OpenSensor");
        var timedOut = await valve.OpenAsync(new(), default);
        Assert.Equal((Failed, "FeedbackTimeout", true), (timedOut.Status, timedOut.ErrorCode, valve.FeedbackFault));
        using var cancel = new CancellationTokenSource();
        // Close drives the coil from true to false, which fires this handler and cancels
        // mid-command while the fault stays set.
        io["Open"].Changed += _ => cancel.Cancel();
        Assert.Equal((Cancelled, true), ((await valve.CloseAsync(new(), cancel.Token)).Status, valve.FeedbackFault));
        // The handler stays subscribed, but the next call passes default, so its token is
        // unaffected.
        io["OpenSensor"].Value = true;
        Assert.Equal((Succeeded, false), ((await valve.OpenAsync(new(), default)).Status, valve.FeedbackFault));
    }

    /// <summary>
    /// A null level leaves that sensor unwired. A lone sensor reading false implies the other end,
    /// e.g. a close sensor that is false alone gives Open.
    /// </summary>
    [Theory]
    [InlineData(true, false, Open)]
    [InlineData(false, true, Closed)]
    [InlineData(true, true, Fault)]
    [InlineData(false, false, Transit)]
    [InlineData(false, null, Closed)]
    [InlineData(null, false, Open)]
    public void StateFromSensors(bool? openSensor, bool? closeSensor, ProcessValveState expected)
    {
        var levels = new[] { ("OpenSensor", openSensor), ("CloseSensor", closeSensor) }.Where(sensor => sensor.Item2 != null);
        var (valve, io) = Build("0", levels.Select(sensor => sensor.Item1).Append("Open").ToArray());
        // Setting false on a new IoPoint raises no Changed, because it already reads false.
        foreach (var (port, level) in levels) io[port].Value = level.Value;
        Assert.Equal((expected, expected == Open), (valve.State, valve.IsOpen));
    }
}
