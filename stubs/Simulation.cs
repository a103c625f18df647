// Stand-in for the SDM host and the valve hardware.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Parts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SDM.Simulation;

public sealed class IoPoint
{
    private volatile bool _value;

    public event Action<bool> Changed;

    public bool Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            Changed?.Invoke(value);
        }
    }
}

public static class DeviceTree
{
    public static PartBase Assemble(IServiceProvider services, string type, string key, IReadOnlyDictionary<string, string> parameters,
        IReadOnlyDictionary<string, IoPoint> wiring)
    {
        var descriptor = services.GetServices<IPartTypeProvider>().SelectMany(provider => provider.PartTypes)
            .FirstOrDefault(candidate => candidate.TypeName == type) ?? throw new InvalidOperationException($"未知部件类型：{type}");
        var part = (PartBase)Activator.CreateInstance(descriptor.PartType);
        part.Key = key;
        part.Params = parameters;
        foreach (var property in descriptor.PartType.GetProperties())
        {
            if (property.PropertyType != typeof(Port<Do>) && property.PropertyType != typeof(Port<Di>)) continue;
            var point = wiring.GetValueOrDefault(property.Name);
            if (point == null && !property.IsDefined(typeof(OptionalPortAttribute)))
                throw new InvalidOperationException($"部件 {key} 的必需端口 {property.Name} 未接线");
            property.SetValue(part, Activator.CreateInstance(property.PropertyType, point));
        }
        return part;
    }
}

public static class ValveBody
{
    // Starts closed; follows the Open coil, reaching the other end after the travel time.
    public static void Attach(IoPoint coil, IoPoint openSensor, IoPoint closeSensor, int travelMs)
    {
        closeSensor?.Value = true;
        coil.Changed += async open =>
        {
            (open ? closeSensor : openSensor)?.Value = false;
            await Task.Delay(travelMs);
            if (coil.Value == open) (open ? openSensor : closeSensor)?.Value = true;
        };
    }
}
