/*
 * Loads the Plugin.Component.Valve assembly, creates its one AutoRegister-marked entry and takes
 * it through ConfigureServices, InitializeAsync and StopAsync. In between, it assembles valve V1
 * over simulated hardware from command-line wiring, then prints each command's result and every
 * observation variable. Arguments are comma-separated port names, feedbackTimeoutMs, travel time
 * in ms, and then the commands.
 */
#:project ../src/Plugin.Component.Valve.csproj
#:property PublishAot=false
// The start: see README.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// Single throws unless exactly one type carries the attribute.
var entryType = Assembly.Load("Plugin.Component.Valve").GetTypes().Single(type => type.IsDefined(typeof(AutoRegisterAttribute)));
var plugin = (PluginEntryBase)Activator.CreateInstance(entryType)!;
plugin.Logger = new PluginLogger();
Console.WriteLine($"{plugin.Metadata.Id}：{plugin.Metadata.Name}（{plugin.Metadata.Description}）");
var services = new ServiceCollection();
plugin.ConfigureServices(services);
using var provider = services.BuildServiceProvider();
await plugin.InitializeAsync(provider, default);

// Each listed port gets its own IoPoint, and a repeated name makes ToDictionary throw.
var wiring = args[0].Split(',').ToDictionary(port => port, _ => new IoPoint());
var parameters = new Dictionary<string, string> { ["feedbackTimeoutMs"] = args[1] };
var valve = DeviceTree.Assemble(provider, "SolenoidValve", "V1", parameters, wiring);
// Sensors that are not listed pass null, so the simulated body only moves the wired ones.
ValveBody.Attach(wiring["Open"], wiring.GetValueOrDefault("OpenSensor"), wiring.GetValueOrDefault("CloseSensor"), int.Parse(args[2]));
var actions = (IProcessValveActions)valve;
foreach (var command in args.Skip(3))
{
    var ctx = new ActionCtx(new());
    // Any command other than "open" runs Close.
    var result = await (command == "open" ? actions.Open(ctx, default) : actions.Close(ctx, default));
    Console.WriteLine($"{command}: {result.Status} {result.ErrorCode} {result.Message}");
    foreach (var variable in ((IPartObservation)valve).Variables)
        Console.WriteLine($"  {variable.Tag} ({variable.DisplayName}) = {variable.Read()}");
}
await plugin.StopAsync(default);
