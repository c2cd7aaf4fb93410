using System.Runtime.InteropServices;
using System.Security;

using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// A validated network log location.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The session owns the one connection backing the location, made to the server share by its UNC name.
    /// </para>
    /// <para>
    /// Connect before the run starts and keep the session until every log for it has been written. Once the session has been disposed,
    /// <see cref="CreateRunFolder(string, DateTime)"/> refuses to write.
    /// </para>
    /// </remarks>
    public sealed class NetworkLogSession : IDisposable
    {
        /// <summary>
        /// Only Connect creates a session, and only once both the connection and the probe have
        /// succeeded.
        /// </summary>
        private readonly INetworkShareConnector _connector;
        /// <summary>
        /// Cleared at the start of Dispose, so a second Dispose returns early and CreateRunFolder
        /// refuses to write afterwards.
        /// </summary>
        private bool _connected;


        private NetworkLogSession(INetworkShareConnector connector, string path, string remoteName)
        {
            _connector = connector;

            Path = path;
            RemoteName = remoteName;

            _connected = true;
        }


        /// <summary>
        /// The normalized path logs are written into.
        /// </summary>
        public string Path { get; }


        /// <summary>
        /// The UNC of the server share only; the folder itself is part of <see cref="Path"/>.
        /// </summary>
        public string RemoteName { get; }


        /// <summary>
        /// Whether the connection is still in place.
        /// </summary>
        public bool IsConnected => _connected;


        /// <summary>
        /// Validates <paramref name="input"/>, optionally connects with the supplied credentials, and verifies that logs can be written.
        /// </summary>
        /// <param name="input">The user supplied path; must be a UNC path of at least <c>\\server\share</c>.</param>
        /// <param name="userName">
        /// The logon name. <see langword="null"/> or blank uses the current identity.
        /// </param>
        /// <param name="password">The logon password; <see langword="null"/> sends an empty one.</param>
        /// <param name="connector">The network API.</param>
        public static NetworkLogConnectResult Connect(string input, string? userName, SecureString? password, INetworkShareConnector connector)
        {
            ArgumentNullException.ThrowIfNull(connector);

            // Validate first: refusing a bad path needs no connection.
            if (!NetworkLogShare.TryNormalize(input, out string path, out string remoteName, out NetworkSharePathError pathError))
            {
                return new(null, pathError, NetworkShareFailure.None, 0, null);
            }

            if (!SafeIsNetworkAvailable(connector))
            {
                return new(null, NetworkSharePathError.None, NetworkShareFailure.NoNetwork, 0, null);
            }

            // A blank name becomes null so the current identity is used, and surrounding spaces
            // never reach the logon.
            string? user = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();

            int error;
            nint buffer = nint.Zero;

            try
            {
                // With a user name a password buffer is always passed, an empty one when there is no password.
                if (user is not null)
                {
                    // Either way the buffer is unmanaged memory owned here, so it is zeroed and
                    // freed below, whatever Connect does.
                    buffer = password is null
                        ? Marshal.StringToHGlobalUni(string.Empty)
                        : Marshal.SecureStringToGlobalAllocUnicode(password);
                }

                error = connector.Connect(remoteName, user, buffer);
            }
            finally
            {
                // The buffer stays zero when no user name was given, so there is nothing to free.
                if (buffer != nint.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(buffer);
                }
            }

            if (error != 0)
            {
                // The raw code travels with its classification and system text, so an unmapped
                // code can still be reported.
                return new(null, NetworkSharePathError.None, NetworkLogShare.Classify(error), error, SystemMessage(error));
            }

            try
            {
                connector.Probe(path);

                return new(new(connector, path, remoteName), NetworkSharePathError.None, NetworkShareFailure.None, 0, null);
            }
            catch (Exception ex)
            {
                // The mapping must not outlive a session nobody will ever own.
                Helper.LogException(ex);

                // The result of this disconnect is not checked; the probe failure is what gets
                // reported.
                connector.Disconnect(remoteName);

                // Only UnauthorizedAccessException counts as access denied; any other probe
                // failure is Other, carrying its HResult.
                NetworkShareFailure failure = ex is UnauthorizedAccessException ? NetworkShareFailure.AccessDenied : NetworkShareFailure.Other;

                return new(null, NetworkSharePathError.None, failure, ex.HResult, ex.Message);
            }
        }


        /// <summary>
        /// Creates this run's folder under the share.
        /// </summary>
        /// <exception cref="InvalidOperationException">The connection is gone; connect again before writing more logs.</exception>
        public string CreateRunFolder(string computerName, DateTime time)
        {
            if (!_connected)
            {
                throw new InvalidOperationException(RemoteName + " is no longer connected.");
            }

            return _connector.CreateFolder(Path, computerName, time);
        }


        /// <summary>
        /// Drops the connection. Repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            if (!_connected)
            {
                return;
            }

            // Cleared before disconnecting, so a disconnect that fails or throws is never retried
            // by a later Dispose.
            _connected = false;

            try
            {
                int error = _connector.Disconnect(RemoteName);

                // The mapping may already be gone. Disposing must still succeed.
                if (error != 0)
                {
                    ServiceInterface.WriteToLog($"Disconnecting {RemoteName} failed: {error}");
                }
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
            }
        }


        /// <summary>
        /// Writes and removes a file in the logs folder of <paramref name="path"/>, to tell a read-only share from a sound one
        /// before the operator commits to a run that can no longer be logged.
        /// </summary>
        public static void ProbeFolder(string path)
        {
            string folder = System.IO.Path.Combine(path, SharedGlobals.LogsFolderName);

            // An existing logs folder is left as it is; creating it is part of the test.
            Directory.CreateDirectory(folder);

            // With CreateNew and a fresh random name, no existing file is ever overwritten.
            // DeleteOnClose removes it when the scope ends, so a passing probe leaves only the
            // folder. Nothing is written; creating the file is the test.
            using var _ = new FileStream(System.IO.Path.Combine(folder, $"~selog-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }


        private static bool SafeIsNetworkAvailable(INetworkShareConnector connector)
        {
            try
            {
                return connector.IsNetworkAvailable();
            }
            catch (Exception ex)
            {
                // Reporting that nothing is online would refuse a share one could plainly reach; an unknown answer is
                // better settled by the connection attempt itself.
                Helper.LogException(ex);

                // Returning true means an unavailable check never blocks a connection attempt on
                // its own.
                return true;
            }
        }


        private static string SystemMessage(int error)
        {
            try
            {
                return new System.ComponentModel.Win32Exception(error).Message;
            }
            catch
            {
                // Falls back to the code in hex, e.g. 1219 gives "0x4C3".
                return $"0x{error:X}";
            }
        }
    }
}
