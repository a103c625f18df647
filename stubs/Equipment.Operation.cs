// Stand-in for the SDM platform.
using SDM.Core.Resources;
using System;

namespace SDM.Equipment.Operation;

public sealed class OperationHandle { }

public enum EqpCommandStatus { Succeeded, Failed, Cancelled }

public sealed record EqpCommandResult(EqpCommandStatus Status, string ErrorCode, string Message, ResourceRef Resource, Exception Exception)
{
    public static EqpCommandResult Succeeded(ResourceRef resource) => new(EqpCommandStatus.Succeeded, null, null, resource, null);
    public static EqpCommandResult Cancelled(ResourceRef resource) => new(EqpCommandStatus.Cancelled, null, null, resource, null);
}
