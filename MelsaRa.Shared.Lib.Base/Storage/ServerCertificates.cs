using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// What the server of an endpoint presents when asked — found out in advance,
/// without trusting anything, so that an administrator can decide to trust it.
/// </summary>
/// <remarks>
/// A handler's validation callback only runs when a request is made, so it
/// can't be read out in advance. This is fetched beforehand instead, and its
/// fingerprint is what <see cref="ServerCertificates.Apply"/> later accepts.
/// </remarks>
public sealed record ServerCertificateInfo(X509Certificate2 Certificate, SslPolicyErrors Errors)
{
	/// <summary>The certificate's fingerprint.</summary>
	public string Sha256 => ServerCertificates.Sha256Of(Certificate);
}

public static class ServerCertificates
{
	/// <summary>The fingerprint of a certificate: SHA-256 over its DER encoding, as hex.</summary>
	/// <remarks>
	/// <para>
	/// The same value a browser shows as the certificate's SHA-256 fingerprint,
	/// so whatever an administrator pasted in is compared, value for value, to
	/// what the server actually presented.
	/// </para>
	/// <para>
	/// The fingerprint of the chain's leaf certificate, not of the whole chain: the leaf is what a
	/// browser pins and what rotates when the certificate is renewed.
	/// </para>
	/// </remarks>
	public static string Sha256Of(X509Certificate certificate)
	{
		ArgumentNullException.ThrowIfNull(certificate);

		return Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
	}

	/// <summary>Whether the presented certificate is the one an administrator trusted.</summary>
	/// <remarks>
	/// The pin is a fingerprint, not a name or a chain: it matches exactly
	/// the certificate that was typed in.
	/// </remarks>
	public static bool Matches(X509Certificate? certificate, string? trustedSha256)
	{
		var trusted = Normalize(trustedSha256);
		// An empty pin never matches, so a blank setting can't accept an arbitrary certificate.
		return certificate is not null && trusted.Length > 0
			&& string.Equals(Sha256Of(certificate), trusted, StringComparison.Ordinal);
	}

	/// <summary>Makes an <see cref="HttpClientHandler"/> trust the pinned certificate of an endpoint.</summary>
	/// <remarks>
	/// <para>
	/// Only when the endpoint has a certificate to pin: for every other it returns
	/// without registering anything, so the handler keeps exactly the behaviour it
	/// is used to — the operating system's verdict on the certificate's chain.
	/// </para>
	/// <para>
	/// When it has one, a certificate the operating system accepts is still
	/// accepted, and the pinned certificate is accepted in addition, even when
	/// its chain doesn't validate.
	/// </para>
	/// </remarks>
	public static void Apply(HttpClientHandler handler, StorageEndpoint? endpoint)
	{
		ArgumentNullException.ThrowIfNull(handler);

		var trusted = Normalize(endpoint?.TrustedCertificateSha256);

		// No pin leaves the handler's validation untouched.
		if (trusted.Length == 0) return;

		handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors)
			// Valid as it is, or exactly the pinned one.
			=> errors == SslPolicyErrors.None || Matches(certificate, trusted);
	}

	/// <summary>The certificate the server at a location presents.</summary>
	/// <remarks>
	/// <para>
	/// The one way a source's certificate is found out in advance: both this and
	/// <see cref="Apply"/> read <see cref="Sha256Of"/> out of the same DER encoding,
	/// so a fingerprint shown by one is the one the other accepts.
	/// </para>
	/// <para>
	/// Only the TLS handshake is performed, and nothing is sent over the
	/// connection. Once the timeout has passed, the attempt is cancelled in
	/// whichever state the handshake was in.
	/// </para>
	/// </remarks>
	public static async Task<ServerCertificateInfo> FetchAsync(string location, TimeSpan timeout,
		CancellationToken cancellationToken = default)
	{
		var address = (location ?? string.Empty).Trim();
		if (address.IndexOf("://", StringComparison.Ordinal) < 0) address = "https://" + address;

		var target = new Uri(address);

		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// One token covers both the connect and the handshake, so the timeout bounds the whole
		// fetch.
		deadline.CancelAfter(timeout);

		using var client = new TcpClient();
		await client.ConnectAsync(target.Host, target.Port, deadline.Token).ConfigureAwait(false);

		X509Certificate2? presented = null;
		SslPolicyErrors found = SslPolicyErrors.None;

		// SNI settles which certificate comes back at all — without it most
		// servers would answer for their other sites.
		using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
			(_, certificate, _, errors) =>
			{
				// Copied into an X509Certificate2 because that is the type the returned record
				// holds.
				presented = certificate is null ? null : new X509Certificate2(certificate);
				found = errors;

				// Accepting every certificate lets the handshake finish, so an untrusted server's
				// certificate and errors are reported instead of aborting the fetch.
				return true;
			});

		await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = target.Host },
			deadline.Token).ConfigureAwait(false);

		// If the callback never saw a certificate, there is nothing to pin, so this fails rather
		// than returning an empty result.
		return presented is null
			? throw new AuthenticationException($"The server '{target.Host}' presented no certificate.")
			: new ServerCertificateInfo(presented, found);
	}

	private static string Normalize(string? sha256)
	{
		// Empty means no pin; Apply and Matches then accept nothing through the pin.
		if (string.IsNullOrWhiteSpace(sha256)) return string.Empty;

		// Upper case and without separators, whichever way it was written.
		var builder = new System.Text.StringBuilder(64);
		// Only hex digits are kept, so "ab:cd" and "AB CD" both become "ABCD", the same form
		// Convert.ToHexString produces.
		foreach (var character in sha256)
			if (Uri.IsHexDigit(character))
				builder.Append(char.ToUpperInvariant(character));

		return builder.ToString();
	}
}
