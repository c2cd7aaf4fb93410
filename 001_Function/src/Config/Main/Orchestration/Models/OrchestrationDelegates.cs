namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>A question of the engine to the user (MessageChannel.QuestionEvent).</summary>
public delegate void QuestionEvent(object? sender, MessageChannel.QuestionEventArgs e);

/// <summary>The progress of a run of the controller (Controller.EngineProgressMessage).</summary>
public delegate void EngineProgressMessage(object? sender, Controller.EngineProgressEventArgs e);

/// <summary>The end of a run of the controller (Controller.EngineFinished).</summary>
public delegate void EngineFinished(object? sender, Controller.EngineProgressEventArgs e);
