using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelsaRa.Shared.Lib.UI.MVVM;

/// <summary>Base class of view models: raises <see cref="PropertyChanged"/>.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
