// Stand-in for the SDM platform.
using SDM.Core.Resources;
using SDM.Equipment.Operation;
using SDM.Simulation;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SDM.Equipment.Parts;

public interface IPartTypeProvider
{
    IReadOnlyList<PartTypeDescriptor> PartTypes { get; }
}

public sealed record PartTypeDescriptor(string TypeName, Type PartType, string DisplayName);

public abstract class PartBase
{
    public string Key { get; internal set; }
    public IReadOnlyDictionary<string, string> Params { get; internal set; }
    public ResourceRef Reference => new(Key);
}

public sealed class OptionalPortAttribute : Attribute { }

public sealed class Do { }

public sealed class Di { }

public sealed class Port<T>(IoPoint point)
{
    internal IoPoint Point => point;
    public bool IsBound => point != null;
}

public static class PortOperations
{
    public static void DriveDualCoil(Port<Do> open, Port<Do> close, bool value)
    {
        open.Point.Value = value;
        if (close.IsBound) close.Point.Value = !value;
    }

    public static bool? TryRead(Port<Di> port) => port.IsBound ? port.Point.Value : null;

    public static async ValueTask<bool> WaitAsync(Port<Di> port, bool level, int timeoutMs, CancellationToken ct)
    {
        var seen = new TaskCompletionSource();
        Action<bool> onChanged = value => { if (value == level) seen.TrySetResult(); };
        port.Point.Changed += onChanged;
        try
        {
            if (port.Point.Value == level) return true;
            return await Task.WhenAny(seen.Task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false) == seen.Task;
        }
        finally
        {
            port.Point.Changed -= onChanged;
        }
    }
}

public static class PartOperations
{
    public static async ValueTask<EqpCommandResult> ExecuteAsync(PartBase part, string operation, string errorCode, OperationHandle context,
        CancellationToken ct, Func<ResourceRef, CancellationToken, ValueTask<EqpCommandResult>> body)
    {
        if (ct.IsCancellationRequested) return EqpCommandResult.Cancelled(part.Reference);
        try
        {
            return await body(part.Reference, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new EqpCommandResult(EqpCommandStatus.Failed, errorCode, $"{operation}失败：{ex.Message}", part.Reference, ex);
        }
    }
}

public static class PartParams
{
    public static int GetInt(IReadOnlyDictionary<string, string> parameters, string name, int defaultValue)
        => parameters.TryGetValue(name, out var text) && int.TryParse(text, out var value) ? value : defaultValue;
}

public interface IPartObservation
{
    IReadOnlyList<PartVariable> Variables { get; }
}

public enum PartVariableType { Bool, Int }

public sealed record PartVariable(string Tag, string DisplayName, PartVariableType Type, Func<object> Read);

public static class PartObservation
{
    public static PartVariable DeviceTag(string kind, string key, string name, string displayName, PartVariableType type, Func<object> read)
        => new($"{kind}.{key}.{name}", displayName, type, read);
}
