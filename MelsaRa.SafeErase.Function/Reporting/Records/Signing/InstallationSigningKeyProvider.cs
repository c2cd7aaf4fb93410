using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// The key of the installation. It is created on first use and kept in the TPM or in the
/// key store of the computer. Its certificate is stored in a file.
/// </summary>
public sealed class InstallationSigningKeyProvider : IRecordSigningKeyProvider
{
    public const string DefaultKeyName = "OO SafeErase Erasure Record Signing";
    public const string CertificateFileName = "SigningCertificate.cer";

    private const string SecurityDescriptorProperty = "Security Descr";
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

    private readonly string _certificateFolder;
    private readonly string _keyName;
    private readonly bool _machineKey;
    private readonly bool _preferTpm;
    private readonly bool _restrictToSystem;
    /// <summary>
    /// The lock makes concurrent first calls share one key and one certificate instead of each
    /// creating its own.
    /// </summary>
    private readonly object _lock = new();
    private RecordSigningIdentity? _identity;

    public InstallationSigningKeyProvider(
        string certificateFolder,
        string keyName = DefaultKeyName,
        bool machineKey = true,
        bool preferTpm = true,
        bool restrictToSystem = true)
    {
        _certificateFolder = certificateFolder ?? throw new ArgumentNullException(nameof(certificateFolder));
        _keyName = keyName;
        _machineKey = machineKey;
        _preferTpm = preferTpm;
        _restrictToSystem = restrictToSystem;
    }

    /// <summary>The file in which the public key of the installation is stored.</summary>
    public string CertificatePath => Path.Combine(_certificateFolder, CertificateFileName);

    private CngKeyOpenOptions OpenOptions => _machineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;

    /// <inheritdoc />
    public RecordSigningIdentity GetSigningIdentity()
    {
        lock (_lock)
        {
            // Once built, the identity is returned for the life of the instance. The key store and
            // the file are not read again, and expiry is not checked again.
            if (_identity is not null)
            {
                return _identity;
            }

            CngKey key = OpenOrCreateKey(out var storage);
            // The CngKey is not disposed here because the returned certificate uses it for
            // signing.
            var ecdsa = new ECDsaCng(key);
            X509Certificate2 certificate = LoadOrCreateCertificate(ecdsa, storage);
            _identity = new RecordSigningIdentity(certificate, storage);
            return _identity;
        }
    }

    /// <summary>
    /// Deletes the key of the installation. The next signed report gets a new key and
    /// a new certificate.
    /// </summary>
    internal void DeleteKey()
    {
        lock (_lock)
        {
            // The cache is cleared first, so the next call rebuilds the identity even if a delete
            // throws. The certificate file is left in place; its public key no longer matches, so
            // it gets replaced.
            _identity = null;
            // The key may be in either provider, so both are checked.
            foreach (CngProvider provider in new[] { PlatformProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider })
            {
                if (!Exists(provider))
                {
                    continue;
                }

                using CngKey key = CngKey.Open(_keyName, provider, OpenOptions);
                key.Delete();
            }
        }
    }

    private CngKey OpenOrCreateKey(out RecordSigningKeyStorage storage)
    {
        // An existing key is always reused, with the TPM checked first. _preferTpm only matters
        // when a new key is created.
        foreach (CngProvider provider in new[] { PlatformProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            if (!Exists(provider))
            {
                continue;
            }

            storage = provider == PlatformProvider ? RecordSigningKeyStorage.Tpm : RecordSigningKeyStorage.MachineKeyStore;
            return CngKey.Open(_keyName, provider, OpenOptions);
        }

        // If creation in the TPM fails, the error is logged and the key is created in the software
        // store instead. The TPM key is created without the LocalSystem-only descriptor.
        if (_preferTpm)
        {
            try
            {
                storage = RecordSigningKeyStorage.Tpm;
                return CngKey.Create(CngAlgorithm.ECDsaP256, _keyName, CreationParameters(PlatformProvider, CngPropertyOptions.None));
            }
            catch (CryptographicException ex)
            {
                // The Platform Crypto Provider is unavailable, use the key store of the computer.
                Helper.LogException(ex);
            }
        }

        storage = RecordSigningKeyStorage.MachineKeyStore;
        // _restrictToSystem applies only to keys created in the software store.
        return CngKey.Create(CngAlgorithm.ECDsaP256, _keyName,
            CreationParameters(CngProvider.MicrosoftSoftwareKeyStorageProvider, _restrictToSystem ? DaclSecurityInformation : CngPropertyOptions.None));
    }

    /// <summary>
    /// Any CryptographicException from the provider counts as "no key", so an unusable provider is
    /// simply skipped.
    /// </summary>
    private bool Exists(CngProvider provider)
    {
        try
        {
            return CngKey.Exists(_keyName, provider, OpenOptions);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private CngKeyCreationParameters CreationParameters(CngProvider provider, CngPropertyOptions descriptorOptions)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            // The private key is not exported, the public key is the proof.
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = _machineKey ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
        };

        // Options of zero mean no security descriptor is attached.
        if (descriptorOptions != 0)
        {
            // The key may only be used by LocalSystem.
            var descriptor = new CommonSecurityDescriptor(
                isContainer: false,
                isDS: false,
                flags: ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected,
                owner: new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                group: null,
                systemAcl: null,
                // Room for one entry in the DACL.
                discretionaryAcl: new DiscretionaryAcl(false, false, 1));
            descriptor.DiscretionaryAcl.AddAccess(
                AccessControlType.Allow,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                unchecked((int)0x10000000), // GENERIC_ALL
                InheritanceFlags.None,
                PropagationFlags.None);

            // BinaryLength gives the exact size, so GetBinaryForm fills the buffer completely.
            byte[] descriptorBytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(descriptorBytes, 0);
            parameters.Parameters.Add(new CngProperty(SecurityDescriptorProperty, descriptorBytes, descriptorOptions));
        }

        return parameters;
    }

    /// <summary>
    /// Loads the certificate of the installation from the file or creates a new one,
    /// if the file is missing, has expired or its public key is not the one of the key
    /// that was just opened.
    /// </summary>
    private X509Certificate2 LoadOrCreateCertificate(ECDsaCng key, RecordSigningKeyStorage storage)
    {
        string path = CertificatePath;
        // The file is reused only if it holds this key's public key and has not expired. Otherwise
        // a new certificate is written over it.
        if (File.Exists(path))
        {
            try
            {
                var loaded = X509CertificateLoader.LoadCertificateFromFile(path);
                using ECDsa? publicKey = loaded.GetECDsaPublicKey();
                // The public keys are compared as SubjectPublicKeyInfo bytes, because the file may
                // belong to a key that was deleted and created again. NotAfter is local time, like
                // DateTime.Now.
                if (publicKey is not null
                    && publicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo())
                    && loaded.NotAfter > DateTime.Now)
                {
                    return loaded.CopyWithPrivateKey(key);
                }
            }
            catch (CryptographicException ex)
            {
                // An unreadable file is logged and replaced. Only CryptographicException is
                // caught; IO errors propagate.
                Helper.LogException(ex);
            }
        }

        string note = storage == RecordSigningKeyStorage.Tpm ? "Installation key (TPM)" : "Installation key (key store)";
        using X509Certificate2 created = RecordCertificates.CreateSelfSigned(key, note, DateTimeOffset.UtcNow);
        // The folder is created if it is missing. Only the public certificate (RawData) is
        // written; the private key stays in the provider.
        Directory.CreateDirectory(_certificateFolder);
        File.WriteAllBytes(path, created.RawData);

        // The certificate is loaded again from the bytes because created is disposed when the
        // method returns.
        X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(created.RawData);
        return certificate.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// The Microsoft Platform Crypto Provider, which keeps the key in the TPM.
    /// .NET has no name constant for it.
    /// </summary>
    private static readonly CngProvider PlatformProvider = new("Microsoft Platform Crypto Provider");
}
