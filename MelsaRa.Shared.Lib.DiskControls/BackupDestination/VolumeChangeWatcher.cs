using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>Raises a dedicated request when Windows reports a local volume change inside a hosted WPF element's window.</summary>
/// <param name="owner">Hosted WPF element whose window receives Win32 device-change notifications.</param>
/// <param name="onVolumesChanged">Callback invoked on the WPF dispatcher after the settle delay.</param>
internal sealed class VolumeChangeWatcher
{
  private const int WM_DEVICECHANGE = 0x0219;
  private const int DBT_DEVICEARRIVAL = 0x8000;
  private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
  private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(1200);

  private readonly FrameworkElement _owner;
  private readonly Action _onVolumesChanged;
  private HwndSource _hookedSource;
  private DispatcherTimer _settleTimer;

  /// <summary>Initializes the watcher to start hooking after <paramref name="owner"/> loads.</summary>
  /// <param name="owner">Hosted WPF element whose window is observed.</param>
  /// <param name="onVolumesChanged">UI-callback raised after a settled volume change.</param>
  public VolumeChangeWatcher(FrameworkElement owner, Action onVolumesChanged)
  {
    _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    _onVolumesChanged = onVolumesChanged ?? throw new ArgumentNullException(nameof(onVolumesChanged));

    _owner.Loaded += (_, _) => Start();
    _owner.Unloaded += (_, _) => Stop();
  }

  /// <summary>Attaches the HwndSource hook when hosted.</summary>
  private void Start()
  {
    if (_hookedSource is not null) return;
    // Without a window or handle nothing is hooked, and the next Loaded retries.
    if (Window.GetWindow(_owner) is not { } window) return;
    _hookedSource = PresentationSource.FromVisual(window) as HwndSource;
    if (_hookedSource is null)
    {
      var handle = new WindowInteropHelper(window).Handle;
      if (handle == IntPtr.Zero) return;
      _hookedSource = HwndSource.FromHwnd(handle);
    }
    _hookedSource?.AddHook(WindowHook);
  }

  /// <summary>Detaches the hook and stops any pending callback.</summary>
  private void Stop()
  {
    // Unloading drops a pending callback.
    _settleTimer?.Stop();
    _settleTimer = null;
    _hookedSource?.RemoveHook(WindowHook);
    _hookedSource = null;
  }

  private IntPtr WindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
  {
    if (msg != WM_DEVICECHANGE) return IntPtr.Zero;
    // Only completed arrivals and removals count; other device-change events such as removal
    // queries are ignored.
    if (wParam.ToInt32() is not (DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE)) return IntPtr.Zero;

    // One settle timer; repeated messages move it forward instead of piling up.
    if (_settleTimer is null)
    {
      _settleTimer = new DispatcherTimer { Interval = SettleDelay };
      _settleTimer.Tick += (_, _) =>
      {
        // Stopping inside the tick makes each burst raise the callback once; the timer is kept and
        // reused.
        _settleTimer?.Stop();
        _onVolumesChanged();
      };
    }
    // Restarting resets the interval, so a burst of device messages yields one callback 1200 ms
    // after the last message.
    _settleTimer.Stop();
    _settleTimer.Start();

    // Leaving handled false and returning zero lets other hooks still see the message.
    return IntPtr.Zero;
  }
}
