/*
 * Deletes one kind of browsing data (cookies, history or cache) from an IE/Edge Legacy
 * WebCacheV01.dat through IEHelper. Validate first checks that the path is non-blank and a
 * WebCache database, then that the requested kind names one of the three. ExecuteAsync runs the
 * matching IEHelper call on a thread-pool thread and collects the library's messages. It then
 * turns the integer result into an OperationResult carrying a payload.
 */
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Browser.WebCache;

namespace MelsaRa.SafeErase.Agent.Operations {
	/// <summary>
	/// Operation to delete browsing data from WebCacheV01.dat
	/// </summary>
	public class DelFromWebcacheV01Operation : BaseAgentOperation {
		private readonly string _path;
		private readonly string _toDelete;

		public DelFromWebcacheV01Operation(string requestId, string path, string toDelete)
			: base(requestId, "DelFromWebcacheV01") {
			// Null is rejected at construction; empty or blank values pass here and are reported
			// by Validate instead.
			_path = path ?? throw new ArgumentNullException(nameof(path));
			_toDelete = toDelete ?? throw new ArgumentNullException(nameof(toDelete));
		}

		public override bool Validate(out string errorMessage) {
			// Validate path
			if (string.IsNullOrWhiteSpace(_path)) {
				errorMessage = "WebCache path cannot be empty.";
				return false;
			}

			// Only a genuine WebCacheV01.dat may be processed
			if (!IEHelper.IsWebCacheDatabase(_path)) {
				errorMessage = "Not a WebCacheV01.dat of IE/Edge Legacy: " + _path;
				return false;
			}

			// Validate toDelete type
			if (string.IsNullOrWhiteSpace(_toDelete)) {
				errorMessage = "Delete type (toDelete) cannot be empty.";
				return false;
			}

			// This is a substring test, not an exact match: 'Cookies' or 'clearHistory' are
			// accepted because they contain a known word.
			string toDeleteLower = _toDelete.ToLowerInvariant();
			if (!toDeleteLower.Contains("cookie") &&
				!toDeleteLower.Contains("history") &&
				!toDeleteLower.Contains("cache")) {
				errorMessage = $"Unknown delete type: {_toDelete}. Must be 'cookie', 'history', or 'cache'.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken) {
			// The token only cancels a task that has not started yet; the delegate never checks
			// it, so a deletion already running completes.
			return Task.Run(() => {
				try {
					Logger?.LogInformation("Deleting {ToDelete} from WebCache: {Path}",
						_toDelete, _path);

					// Redirect the library's internal messages to the agent log and collect them for the result
					List<string> logMessages = [];
					// Every message is logged at debug level and kept for the result payload, and
					// the function always returns true.
					bool LogFunc(string message) {
						Logger?.LogDebug("WebCache: {Message}", message);
						logMessages.Add(message);
						return true;
					}

					int result;
					// The checks run in this order, so a value containing both 'cookie' and
					// 'history' deletes only cookies.
					if (_toDelete.Contains("Cookie", StringComparison.OrdinalIgnoreCase)) {
						result = IEHelper.DelCookiesFromWebCacheV01(_path, LogFunc);
					} else if (_toDelete.Contains("History", StringComparison.OrdinalIgnoreCase)) {
						result = IEHelper.DelHistoryFromWebCacheV01(_path, LogFunc);
					} else if (_toDelete.Contains("Cache", StringComparison.OrdinalIgnoreCase)) {
						result = IEHelper.DelCacheFromWebCacheV01(_path, LogFunc);
					} else {
						// Unreachable: Validate() has already rejected any other toDelete value
						Logger?.LogError("Unknown WebCache delete request: {ToDelete}", _toDelete);
						return OperationResult.Failed("Unknown delete type: " + _toDelete);
					}

					// Built before the result is judged, so the payload with the code and the
					// collected messages is returned on failure as well as on success.
					Dictionary<string, object> resultPayload = AgentProtocol.CreateWebCacheResultPayload(
						result, _path, _toDelete, logMessages);

					// Only result 0 is success; non-zero values are failures
					if (result == 0) {
						Logger?.LogInformation("Successfully deleted {ToDelete} from WebCache", _toDelete);
						return OperationResult.Successful(resultPayload);
					} else {
						Logger?.LogWarning("WebCache deletion returned non-zero result: {Result}", result);
						return OperationResult.Failed($"WebCache deletion failed with result code: {result}", resultPayload);
					}
				} catch (Exception ex) {
					Logger?.LogError(ex, "Failed to delete from WebCache: path={Path}, toDelete={ToDelete}",
						_path, _toDelete);
					// An exception becomes a failed result without payload, so messages collected
					// before it are not returned.
					return OperationResult.Failed($"Failed to delete from WebCache: {ex.Message}");
				}
			}, cancellationToken);
		}
	}
}
