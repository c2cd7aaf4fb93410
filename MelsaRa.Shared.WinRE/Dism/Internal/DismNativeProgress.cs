/*
 * Adapts a managed IProgress and CancellationToken into the callback and cancel-event handle that
 * native DISM calls take. Dispose it after the call, since it may own a wait handle and a token
 * registration.
 */
using Microsoft.Win32.SafeHandles;
using MelsaRa.Shared.WinRE.Dism.Native;
using System.Threading;

namespace MelsaRa.Shared.WinRE.Dism.Internal;

internal sealed class DismNativeProgress : IDisposable
{
    private readonly IProgress<DismProgressInfo>? _progress;
    private readonly ManualResetEvent? _cancelEvent;
    private readonly SafeWaitHandle _cancelHandle;
    private readonly CancellationTokenRegistration _registration;

    internal DismNativeProgress(IProgress<DismProgressInfo>? progress, CancellationToken cancellationToken)
    {
        _progress = progress;

        if (progress is not null)
        {
            // Left null when there is no reporter, so native code gets no callback; while set,
            // this property keeps the delegate reachable as long as the object is.
            Callback = OnNativeProgress;
        }

        if (cancellationToken.CanBeCanceled)
        {
            _cancelEvent = new ManualResetEvent(false);
            _cancelHandle = _cancelEvent.SafeWaitHandle;
            // Cancelling the token sets the event that native code watches; the static lambda
            // receives the event through state instead of capturing it.
            _registration = cancellationToken.Register(static state => ((ManualResetEvent)state!).Set(), _cancelEvent);
            return;
        }

        // A zero handle that this object does not own stands for no cancel event, so disposing it
        // closes nothing.
        _cancelHandle = new SafeWaitHandle(IntPtr.Zero, ownsHandle: false);
    }

    internal DismProgressCallback? Callback { get; }

    internal SafeWaitHandle CancelEvent => _cancelHandle;

    private void OnNativeProgress(uint current, uint total, IntPtr userData)
    {
        // In an unchecked context, counts above int.MaxValue turn negative, e.g. 3000000000
        // becomes -1294967296.
        _progress?.Report(new DismProgressInfo((int)current, (int)total));
    }

    public void Dispose()
    {
        // The registration is disposed first so a late cancellation cannot Set an event that is
        // already disposed; without a token, both calls do nothing.
        _registration.Dispose();
        _cancelEvent?.Dispose();
    }
}
