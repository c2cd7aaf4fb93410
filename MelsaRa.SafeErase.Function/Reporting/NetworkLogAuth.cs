using System.Net.NetworkInformation;
using Microsoft.Win32.SafeHandles;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>
/// Resultatet av en anslutning till nätverksresursen för loggar: sessionen, eller felorsaken
/// om anslutningen misslyckades.
/// </summary>
public sealed record NetworkLogConnectResult(
	NetworkLogSession? Session,
	NetworkSharePathError PathError,
	NetworkShareFailure Failure,
	int Win32Error,
	string Detail)
{
	/// <summary>
	/// Success is decided by Session alone; PathError, Failure, Win32Error and Detail are not
	/// consulted here.
	/// </summary>
	public bool Success => Session is not null;
}
