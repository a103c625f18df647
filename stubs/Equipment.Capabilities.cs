// Stand-in for the SDM platform.
using SDM.Core.Resources;
using SDM.Equipment.Operation;
using System.Threading;
using System.Threading.Tasks;

namespace SDM.Equipment.Capabilities;

public interface IEquipmentCapability
{
    ResourceRef Reference { get; }
}

public enum ProcessValveState { Unknown, Open, Closed, Transit, Fault }

public interface IProcessValve : IEquipmentCapability
{
    ProcessValveState State { get; }
    bool IsOpen { get; }
    ValueTask<EqpCommandResult> OpenAsync(OperationHandle context, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> CloseAsync(OperationHandle context, CancellationToken cancellationToken);
}
