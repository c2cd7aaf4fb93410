using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Shows the wait cursor over the application until disposed.</summary>
public sealed class WaitCursor : IDisposable
{
    private readonly Cursor? _previous;

    public WaitCursor()
    {
        _previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
    }

    public void Dispose()
    {
        Mouse.OverrideCursor = _previous;
    }
}
