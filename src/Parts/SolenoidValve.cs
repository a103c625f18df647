/*
 * Drives a solenoid valve through one or two digital outputs and works out its state from up to
 * two optional digital feedback inputs. Open and close commands go through
 * PartOperations.ExecuteAsync. Its callback drives the coils, records the commanded direction,
 * then waits for feedback within a timeout that can be configured. State is recomputed on each
 * read: live sensor readings come first, and the last commanded direction is the fallback. The
 * feedback fault flag reflects only the outcome of the most recent wait.
 */
using SDM.Core.Resources;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Actions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Component.Valve.Parts;

/// <summary>
/// 电磁阀部件（单控/双控）：以输出端口表达"开/关"控制；反馈端可选。
/// </summary>
/// <remarks>
/// 本部件只看自己的反馈端，返回本阀的开/关/跳变/故障/未知状态；
/// 阀间互锁不在部件本体做，由平台配置化安全检查（条件组）表达。
/// </remarks>
public sealed class SolenoidValve : PartBase, IProcessValve, IProcessValveActions, IPartObservation
{
    private const int DefaultFeedbackTimeoutMs = 3000;
    private const string FeedbackTimeoutParam = "feedbackTimeoutMs";

    public Port<Do> Open { get; private set; }
    [OptionalPort] public Port<Do> Close { get; private set; }
    [OptionalPort] public Port<Di> OpenSensor { get; private set; }
    [OptionalPort] public Port<Di> CloseSensor { get; private set; }

    public ProcessValveState State => ComputeState();
    public bool FeedbackFault => _feedbackFault;
    public bool IsOpen => State == ProcessValveState.Open;

    /// <summary>
    /// A new array is built on each read, and the lambdas read State and FeedbackFault lazily, each
    /// time a tag is sampled.
    /// </summary>
    public IReadOnlyList<PartVariable> Variables => new[]
    {
        PartObservation.DeviceTag("valve", Key, "state", "状态", PartVariableType.Int, () => (int)State),
        PartObservation.DeviceTag("valve", Key, "isOpen", "已开", PartVariableType.Bool, () => IsOpen),
        PartObservation.DeviceTag("valve", Key, "isClosed", "已关", PartVariableType.Bool, () => State == ProcessValveState.Closed),
        PartObservation.DeviceTag("valve", Key, "feedbackFault", "反馈故障", PartVariableType.Bool, () => FeedbackFault)
    };

    public ValueTask<EqpCommandResult> OpenAsync(OperationHandle context, CancellationToken cancellationToken) => CommandAsync(true, context, cancellationToken);
    public ValueTask<EqpCommandResult> CloseAsync(OperationHandle context, CancellationToken cancellationToken) => CommandAsync(false, context, cancellationToken);

    ValueTask<EqpCommandResult> IProcessValveActions.Open(ActionCtx ctx, CancellationToken ct) => OpenAsync(ctx.Operation, ct);
    ValueTask<EqpCommandResult> IProcessValveActions.Close(ActionCtx ctx, CancellationToken ct) => CloseAsync(ctx.Operation, ct);

    /// <summary>
    /// The direction is recorded right after the outputs are driven and before the wait, so a valve
    /// without sensors reports the commanded state even if the wait later fails or is cancelled.
    /// </summary>
    private ValueTask<EqpCommandResult> CommandAsync(bool open, OperationHandle context, CancellationToken cancellationToken)
    {
        return PartOperations.ExecuteAsync(this, open ? "开阀" : "关阀", "ValveOutputFailed", context, cancellationToken, (resource, ct) =>
        {
            DriveOutputs(open);
            _commandedOpen = open;
            return WaitForFeedbackAsync(open, resource, ct);
        });
    }

    /// <summary>
    /// Null until the first command, which makes ComputeState return Unknown when no sensor is
    /// readable.
    /// </summary>
    private bool? _commandedOpen;
    private bool _feedbackFault;

    private void DriveOutputs(bool open)
    {
        // 双控按"开=Open 线圈 / 关=Close 线圈"映射。
        PortOperations.DriveDualCoil(Open, Close, open);
    }

    private async ValueTask<EqpCommandResult> WaitForFeedbackAsync(bool open, ResourceRef resource, CancellationToken cancellationToken)
    {
        int timeoutMs = FeedbackTimeoutMs;
        // A timeout of 0, or no bound sensor at all, means there is nothing to confirm, so the
        // command succeeds at once and any earlier fault is cleared.
        if (timeoutMs <= 0 || (!OpenSensor.IsBound && !CloseSensor.IsBound))
        {
            _feedbackFault = false;
            return EqpCommandResult.Succeeded(resource);
        }

        bool observed;
        // The sensor that turns true at the target is preferred; otherwise the opposite sensor is
        // awaited to turn false. For example, opening with only CloseSensor bound waits for
        // CloseSensor to read false.
        if (open && OpenSensor.IsBound)
        {
            observed = await PortOperations.WaitAsync(OpenSensor, true, timeoutMs, cancellationToken).ConfigureAwait(false);
        }
        else if (!open && CloseSensor.IsBound)
        {
            observed = await PortOperations.WaitAsync(CloseSensor, true, timeoutMs, cancellationToken).ConfigureAwait(false);
        }
        else if (open && CloseSensor.IsBound)
        {
            observed = await PortOperations.WaitAsync(CloseSensor, false, timeoutMs, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            observed = await PortOperations.WaitAsync(OpenSensor, false, timeoutMs, cancellationToken).ConfigureAwait(false);
        }

        // A cancelled wait returns Cancelled and leaves _feedbackFault as it was before.
        if (cancellationToken.IsCancellationRequested)
        {
            return EqpCommandResult.Cancelled(resource);
        }

        _feedbackFault = !observed;
        return observed ? EqpCommandResult.Succeeded(resource) : new EqpCommandResult(EqpCommandStatus.Failed, "FeedbackTimeout", $"阀反馈等待超时（{timeoutMs}ms）。", resource, null);
    }

    /// <summary>
    /// With both sensors readable: open-only gives Open, close-only gives Closed, both true gives
    /// Fault, and both false gives Transit. With one sensor, that reading alone decides the state.
    /// With neither, the last commanded direction decides it.
    /// </summary>
    private ProcessValveState ComputeState()
    {
        bool? openLive = PortOperations.TryRead(OpenSensor);
        bool? closeLive = PortOperations.TryRead(CloseSensor);
        if (openLive.HasValue && closeLive.HasValue)
        {
            if (openLive.Value && !closeLive.Value) return ProcessValveState.Open;
            if (!openLive.Value && closeLive.Value) return ProcessValveState.Closed;
            if (openLive.Value) return ProcessValveState.Fault;
            return ProcessValveState.Transit;
        }

        if (openLive.HasValue) return openLive.Value ? ProcessValveState.Open : ProcessValveState.Closed;
        if (closeLive.HasValue) return closeLive.Value ? ProcessValveState.Closed : ProcessValveState.Open;
        return _commandedOpen switch
        {
            true => ProcessValveState.Open,
            false => ProcessValveState.Closed,
            _ => ProcessValveState.Unknown,
        };
    }

    /// <summary>
    /// Negative values fall back to 3000 ms, while 0 is kept and turns off the feedback wait. For
    /// example, a configured value of -5 yields 3000.
    /// </summary>
    private int FeedbackTimeoutMs
    {
        get
        {
            int configured = PartParams.GetInt(Params, FeedbackTimeoutParam, DefaultFeedbackTimeoutMs);
            return configured < 0 ? DefaultFeedbackTimeoutMs : configured;
        }
    }

    /// <summary>
    /// Maps the capability's reference to the part's own Reference.
    /// </summary>
    ResourceRef IEquipmentCapability.Reference => Reference;
}
