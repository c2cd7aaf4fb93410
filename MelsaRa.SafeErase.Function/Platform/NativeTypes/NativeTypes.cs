using System;

namespace MelsaRa.SafeErase.Function.Platform.NativeTypes;

/// <summary>
/// The flags of SetThreadExecutionState (kernel32).
/// </summary>
[Flags]
public enum EXECUTION_STATE : uint
{
    ES_SYSTEM_REQUIRED = 0x00000001,
    ES_CONTINUOUS = 0x80000000
}

/// <summary>
/// The flags of SHEmptyRecycleBin (shell32).
/// </summary>
[Flags]
public enum RecycleFlag : uint
{
    SHERB_NOCONFIRMATION = 0x00000001,
    SHERB_NOSOUND = 0x00000004
}

/// <summary>
/// What the C runtime hands to its invalid parameter handler.
/// </summary>
public struct InvalidParameterHandlerData
{
    public string Expression;
    public string Function;
    public string File;
    public uint Line;
}
