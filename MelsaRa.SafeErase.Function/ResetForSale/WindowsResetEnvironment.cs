/*
 * Answers the reset-for-sale flow's questions about this Windows machine and carries out its side
 * effects. It reads configuration switches, ReAgent.xml, the registry and WMI (MDM remote wipe,
 * storage partitions, BitLocker), reports the volume and power state, writes logs to a USB folder
 * or a network share, starts the MDM remote wipe and builds the record signing identity. Several
 * queries catch the exception kinds they expect and turn them into false, null or a message.
 * VolumeSpace, WindowsDescription and StartRemoteWipe catch nothing, so their failures reach the
 * caller. The class keeps no state beyond its two WMI constants.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using Globals = MelsaRa.SafeErase.Function.Configuration.SharedGlobals;
using Config = MelsaRa.SafeErase.Function.Configuration.SharedConfig;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The real environment: Windows, WMI, the registry and the configured log
/// target.
/// </summary>
public sealed class WindowsResetEnvironment : IResetEnvironment
{
	/// <summary>
	/// Shared by RemoteWipeAvailable and StartRemoteWipe, so the availability check binds the same
	/// WMI object that the wipe later invokes.
	/// </summary>
	private const string MdmNamespace = @"root\cimv2\mdm\dmmap";

	private const string RemoteWipePath =
		"MDM_RemoteWipe.InstanceID=\"RemoteWipe\",ParentID=\"./Vendor/MSFT\"";

	public bool FeatureEnabled =>
		ResetForSaleSwitch.IsEnabled;

	public bool PolicyAllowsFreeSpace( string? clientSid ) =>
		ErasePolicy.IsAllowed(ErasePolicy.Kind.FreeSpace, clientSid);

	public bool InRecoveryEnvironment => Config.IsRecoveryEnvironment;

	public string ModuleSource => ResetForSaleStaging.DefaultModuleSource;

	public string OemFolder => ResetForSaleStaging.DefaultOemFolder;

	/// <summary>
	/// The root of the system directory, so C:\Windows\system32 gives C:\. The literal is used only
	/// when GetPathRoot returns null.
	/// </summary>
	public string WindowsVolume =>
		Path.GetPathRoot(System.Environment.SystemDirectory) ?? @"C:\";

	public string ComputerName => System.Environment.MachineName;

	// ReAgent.xml is the registration file of the recovery environment; its
	// InstallState element reads 1 when it is enabled.
	public bool RecoveryEnvironmentEnabled()
	{
		try
		{
			var reAgentXmlPath = Path.Combine(
				System.Environment.SystemDirectory, "Recovery", "ReAgent.xml" );

			// A missing file counts as disabled without being read, and read errors are caught
			// below.
			return File.Exists( reAgentXmlPath ) &&
			       IsEnabledInReAgentXml( File.ReadAllText( reAgentXmlPath ) );
		}
		catch ( Exception exception ) when
			( exception is IOException or UnauthorizedAccessException )
		{
			return false;
		}
	}

	internal static bool IsEnabledInReAgentXml( string xml )
	{
		try
		{
			// The flag is the state attribute of a direct child of the root. A missing element or
			// attribute gives false, and the comparison is an exact string match, so a value such
			// as " 1" counts as disabled.
			return XDocument.Parse( xml ).Root?.Element( "InstallState" )
			                ?.Attribute( "state" ) is { } state &&
			       (string) state == "1";
		}
		catch ( XmlException )
		{
			return false;
		}
	}

	// A failing call means this device has no remote wipe to ask for.
	public bool RemoteWipeAvailable( out string? detail )
	{
		try
		{
			using var remoteWipe = new ManagementObject( MdmNamespace, RemoteWipePath, null );

			// Constructing a ManagementObject does not query WMI. Get binds it, and a missing
			// instance or missing rights then throws into the catch below.
			remoteWipe.Get();
			detail = null;

			return true;
		}
		catch ( Exception exception ) when ( exception is ManagementException or
			UnauthorizedAccessException or COMException )
		{
			detail = exception.Message;

			return false;
		}
	}

	public bool OnAcPower()
	{
		return PowerStatus.IsOnBattery() is false;
	}

	public (long Free, long Size) VolumeSpace( string volume )
	{
		// DriveInfo and its properties are not guarded here, so a bad or unready volume throws to
		// the caller.
		var drive = new System.IO.DriveInfo( volume );

		return ( drive.AvailableFreeSpace, drive.TotalSize );
	}

	// Partition -> disk number -> whether that disk is solid state.
	public bool? IsSsd( string volume )
	{
		try
		{
			// MSFT_Partition stores the drive letter without a colon, so C:\ becomes C. An empty
			// volume string makes the range throw, and that exception is not caught.
			var letter = volume[..1];
			using var scope = new ManagementObjectSearcher(
				@"root\Microsoft\Windows\Storage",
				"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '" + EscapeWql( letter ) + "'" );

			// Only the first matching partition is used. If no partition matches, the loop ends
			// and the method returns null.
			foreach ( ManagementBaseObject partition in scope.Get() )
			{
				using ( partition )
				{
					return DiskManagement.IsSolidStateDrive(
						Convert.ToInt32(
							partition[ "DiskNumber" ],
							CultureInfo.InvariantCulture ) );
				}
			}
		}
		catch ( Exception exception ) when ( exception is
			ManagementException or UnauthorizedAccessException or COMException
				or FormatException )
		{
			Internals.Log?.Warning( @$"Disk of {volume} unknown: {exception.Message}" );
		}

		return null;
	}

	// ProtectionStatus 1 = PROTECTION_ON. A failing query reports null.
	public bool? BitLockerOn( string volume )
	{
		try
		{
			// Win32_EncryptableVolume keeps the colon, so C:\ becomes C:, unlike IsSsd.
			var drive = volume[..2];
			using var scope = new ManagementObjectSearcher(
				@"root\cimv2\Security\MicrosoftVolumeEncryption",
				"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" +
				EscapeWql( drive ) + "'" );

			foreach ( ManagementBaseObject encryption in scope.Get() )
			{
				using ( encryption )
				{
					// Any status other than 1, including a volume that is off or unknown, gives
					// false.
					return Convert.ToUInt32(
						encryption[ "ProtectionStatus" ],
						CultureInfo.InvariantCulture ) == 1U; // PROTECTION_ON
				}
			}

			// EncryptableVolume does not exist at all: BitLocker is not a thing
			// here, which is a definite answer, not a lack of one
			return false;
		}
		catch ( Exception exception ) when ( exception is
			ManagementException or UnauthorizedAccessException or COMException
				or FormatException )
		{
			return null;
		}
	}

	public string WindowsDescription()
	{
		using var key = Registry.LocalMachine.OpenSubKey(
			@"SOFTWARE\Microsoft\Windows NT\CurrentVersion" );

		return DescribeWindows(
			key?.GetValue( "ProductName" ) as string,
			key?.GetValue( "DisplayVersion" ) as string,
			key?.GetValue( "CurrentBuild" ) as string,
			key?.GetValue( "UBR" ) is int ubr ? ubr : null );
	}

	internal static string DescribeWindows( string? productName, string? displayVersion,
		string? build, int? ubr )
	{
		// Windows 11 keeps the 10.0 family; build 22000 is its first and every
		// Windows 10 build stays below it
		var product = productName ?? "Windows";

		// Worked example: "Windows 10 Pro", "23H2", build "22631" and UBR 3007 give "Windows 11
		// Pro 23H2 (22631.3007)". A build that does not parse as a number is still printed but
		// never triggers the rename.
		if ( int.TryParse( build, NumberStyles.Integer, CultureInfo.InvariantCulture,
			    out var number ) &&
		     number >= 22000 )
		{
			product = product.Replace( "Windows 10", "Windows 11",
				StringComparison.Ordinal );
		}

		var version = string.IsNullOrEmpty( displayVersion ) ? string.Empty : $" {displayVersion}";
		// Without a build, the UBR is dropped with the parentheses, so "Windows 10 Pro" with no
		// build stays as is.
		var release = build == null
			? string.Empty
			: $" ({build}{( ubr.HasValue
				? "." + ubr.Value.ToString( CultureInfo.InvariantCulture )
				: string.Empty )})";

		return product + version + release;
	}

	public string? ProbeTarget( ResetForSaleRequest request )
	{
		try
		{
			// A non-blank USB path wins, and the share fields are ignored entirely.
			if ( string.IsNullOrWhiteSpace( request.VolumePath ) is false )
			{
				if ( Directory.Exists( request.VolumePath ) is false )
					return "The USB stick is not there";

				NetworkLogSession.ProbeFolder( request.VolumePath );

				return null;
			}

			// The finally block disposes the password whether the connection succeeds, fails or
			// throws.
			SecureString? password = ToSecureString( request.SharePassword );

			try
			{
				var connected = NetworkLogSession.Connect(
					request.SharePath,
					request.ShareUser,
					password,
					new NetworkShareConnector() );

				// The using disposes the connection right after the probe. Disposing a null
				// session in a using is a no-op.
				using var session = connected.Session;

				if ( session is null )
					return $"{connected.PathError} {connected.Failure} {connected.Win32Error} {connected.Detail}".Trim();

				NetworkLogSession.ProbeFolder( session.Path );

				return null;
			}
			finally
			{
				password?.Dispose();
			}
		}
		catch ( Exception exception ) when ( exception is IOException or
			UnauthorizedAccessException or ArgumentException )
		{
			return exception.Message;
		}
	}

	public string? SaveLogsToTarget( ResetForSaleRequest request, string summary )
	{
		try
		{
			string destination;
			// Stays null on the USB path, where the using below then does nothing. On the share
			// path the connection stays open until both the summary and the agent logs are
			// written.
			NetworkLogSession? session = null;

			if ( string.IsNullOrWhiteSpace( request.VolumePath ) is false )
			{
				destination = LogFolder.Create(
					request.VolumePath, ComputerName, DateTime.Now );
			}
			else
			{
				SecureString? password = ToSecureString( request.SharePassword );

				try
				{
					session = NetworkLogSession.Connect(
						request.SharePath,
						request.ShareUser,
						password,
						new NetworkShareConnector() ).Session;

					// A failed share connection returns null without a warning, unlike the
					// exceptions caught below.
					if ( session is null )
						return null;

					destination = session.CreateRunFolder( ComputerName, DateTime.Now );
				}
				finally
				{
					password?.Dispose();
				}
			}

			using ( session )
			{
				// The summary is written before the agent log folder under CommonApplicationData
				// is copied. If the copy throws, the summary file still remains.
				File.WriteAllText(
					Path.Combine( destination, "reset-prepare.txt" ), summary );

				LogFolder.Copy( [ Path.Combine(
					System.Environment.GetFolderPath(
						System.Environment.SpecialFolder.CommonApplicationData ),
					Globals.AgentLogRelativePath ) ], destination );
			}

			return destination;
		}
		catch ( Exception exception ) when ( exception is IOException or
			UnauthorizedAccessException or ArgumentException )
		{
			// nobody is there to read this -- leave the trace in the local log
			Internals.Log?.Warning(
				@$"Logs before the reset not saved: {exception.Message}" );

			return null;
		}
	}

	/// <summary>
	/// Unlike RemoteWipeAvailable, nothing is caught here, so any WMI or access failure propagates
	/// to the caller.
	/// </summary>
	public void StartRemoteWipe()
	{
		using var remoteWipe = new ManagementObject( MdmNamespace, RemoteWipePath, null );

		using ( var parameters = remoteWipe.GetMethodParameters( "doWipeMethod" ) )
		{
			parameters[ "param" ] = string.Empty;
			remoteWipe.InvokeMethod( "doWipeMethod", parameters, null );
		}
	}

	public RecordSigningIdentity? AuthorizationSigner( out string? problem )
	{
		try
		{
			// The store must be available because its folder backs the installation key provider.
			var store = ErasureRecordStore.ForThisComputer();

			if ( store.IsAvailable is false )
			{
				problem = "No record store";

				return null;
			}

			var settings = ErasureRecordSigningSettings.ForThisComputer();
			// The certificate is passed as a delegate over settings that are read once here, so
			// the provider reads EffectiveCertificate only when it calls the delegate.
			var signer = new ServiceSigningKeyProvider(
				new InstallationSigningKeyProvider( store.Folder ),
				() => settings.EffectiveCertificate );

			problem = null;

			return signer.GetSigningIdentity();
		}
		catch ( Exception exception ) when ( exception is
			System.Security.Cryptography.CryptographicException or
			InvalidOperationException or UnauthorizedAccessException or
			IOException )
		{
			problem = exception.Message;

			return null;
		}
	}

	public RecordProduct RecordProduct()
	{
		return ErasureRecordContext.CurrentProduct();
	}

	public RecordHost RecordHost()
	{
		return ErasureRecordContext.CurrentHost();
	}

	public RecordOperator RecordOperator( string? account )
	{
		return ReportOperatorDetails.Current().ToRecordOperator( account );
	}

	/// <summary>
	/// Backslashes are doubled before quotes are escaped. In the reverse order, the backslash added
	/// before a quote would be doubled again and the quote would end the literal. Example: O'x
	/// becomes O\'x.
	/// </summary>
	private static string EscapeWql( string value ) =>
		value.Replace( @"\", @"\\", StringComparison.Ordinal )
		     .Replace( "'", @"\'", StringComparison.Ordinal );

	/// <summary>
	/// Null stays null, so the share connects without a password. An empty string still yields an
	/// empty, read-only SecureString.
	/// </summary>
	private static SecureString? ToSecureString( string? text )
	{
		if ( text is null )
			return null;

		var secure = new SecureString();

		foreach ( var character in text )
			secure.AppendChar( character );

		secure.MakeReadOnly();

		return secure;
	}
}
