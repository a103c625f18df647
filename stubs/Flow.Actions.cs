// Stand-in for the SDM platform.
using SDM.Equipment.Operation;
using System.Threading;
using System.Threading.Tasks;

namespace SDM.Flow.Actions;

public sealed record ActionCtx(OperationHandle Operation);

public interface IProcessValveActions
{
    ValueTask<EqpCommandResult> Open(ActionCtx ctx, CancellationToken ct);
    ValueTask<EqpCommandResult> Close(ActionCtx ctx, CancellationToken ct);
}
