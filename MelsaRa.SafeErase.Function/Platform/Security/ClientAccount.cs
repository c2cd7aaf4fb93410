namespace MelsaRa.SafeErase.Function.Platform.Security;

/// <summary>
/// The account of a client of the agent service, as the pipe server identifies it per connection.
/// </summary>
public record ClientAccount(string? Sid, string? Name, bool IsAdministrator);
