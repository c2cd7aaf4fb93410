namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>The progress of a run of the controller (Controller.EngineProgressMessage).</summary>
public delegate void EngineProgressMessage(object? sender, Controller.EngineProgressEventArgs e);

/// <summary>The end of a run of the controller (Controller.EngineFinished).</summary>
public delegate void EngineFinished(object? sender, Controller.EngineProgressEventArgs e);
