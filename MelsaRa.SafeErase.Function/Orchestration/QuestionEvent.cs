namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// A question of the engine to the user (MessageChannel.QuestionEvent).
/// </summary>
public delegate void QuestionEvent(object? sender, MessageChannel.QuestionEventArgs e);
