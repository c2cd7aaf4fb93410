namespace MelsaRa.SafeErase.Agent.Operations;

/// <summary>
/// The result of an agent operation: success flag, optional payload data and error message.
/// </summary>
public class OperationResult
{
    public bool Success { get; set; }
    public Dictionary<string, object>? Data { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// A successful result leaves ErrorMessage null, and data stays optional.
    /// </summary>
    public static OperationResult Successful(Dictionary<string, object>? data = null) =>
        new() { Success = true, Data = data };

    /// <summary>
    /// A failed result still allows data to be attached alongside the message.
    /// </summary>
    public static OperationResult Failed(string errorMessage, Dictionary<string, object>? data = null) =>
        new() { Success = false, ErrorMessage = errorMessage, Data = data };
}
