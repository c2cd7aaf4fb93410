using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.Shared.Lib.Install;

#pragma warning disable CA1410

/// <summary>
/// Exception thrown on authentication errors.
/// </summary>
[Serializable]
public class AuthenticateProcessException : Exception
{
    /// <summary>
    /// Gets or sets the error code of the exception.
    /// </summary>
    /// <value>
    /// The error code.
    /// </value>
    public int ErrorCode { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticateProcessException" /> class.
    /// </summary>
    /// <param name="errorCode">The error code.</param>
    public AuthenticateProcessException(int errorCode)
	{
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticateProcessException" /> class.
    /// </summary>
    public AuthenticateProcessException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticateProcessException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public AuthenticateProcessException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticateProcessException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public AuthenticateProcessException(string message, Exception innerException) : base(message, innerException)
    {
    }
}


/// <summary>
/// Helper class for authenticate program processes.
/// </summary>
public static class AuthenticateProcess
{
    /// <summary>
    /// Checks if the program file is trusted.
    /// </summary>
    /// <param name="processID">The process Id.</param>
    /// <param name="sha">The expected SHA-256 hash of the file; <c>null</c> skips the comparison.</param>
    /// <exception cref="AuthenticateProcessException"></exception>
    public static void CheckIfTrusted(int processID, string? sha = null)
    {
        CheckIfTrusted(GetFilename(processID), sha);
    }


    /// <summary>
    /// Checks if the program file is trusted, with an authorized certificate and have the same issuer.
    /// </summary>
    /// <param name="filename">The full filename of the file.</param>
    /// <param name="sha">The expected SHA-256 hash of the file; <c>null</c> skips the comparison.</param>
    /// <exception cref="AuthenticateProcessException"></exception>
    public static void CheckIfTrusted(string filename, string? sha = null)
    {
        if (filename == null || string.IsNullOrEmpty(filename))
            throw new AuthenticateProcessException(20496);
        if (!File.Exists(filename))
            throw new AuthenticateProcessException(20497);
        if (!IsCertificateTrusted(filename))
            throw new AuthenticateProcessException(20512);
        if (!IsIdenticalIssuedTo(filename))
            throw new AuthenticateProcessException(20513);
        if (sha != null && !IsIdenticalSHA(filename, sha))
            throw new AuthenticateProcessException(20514);
    }

    /// <summary>
    ///   Liefert den ganzen Pfad der Datei für den Prozess mit der ProzessID.
    /// </summary>
    /// <param name="processID">Die ProzessID.</param>
    /// <returns>Der ganze Pfad der Datei.</returns>
    private static string? GetFilename(int processID)
    {
        Process process = Process.GetProcessById(processID);
        return process.MainModule?.FileName;
    }

    /// <summary>
    /// Determines whether the SHA-256 hash of the specified file matches the given one.
    /// </summary>
    /// <param name="filename">The filename.</param>
    /// <param name="sha">The expected SHA-256 hash.</param>
    /// <returns>
    ///   <c>true</c> if the hashes match, ignoring case; otherwise, <c>false</c>.
    /// </returns>
    private static bool IsIdenticalSHA(string filename, string sha)
    {
        return string.Compare(SHA.ComputeFileSha256Hash(filename), sha, true) == 0;
    }

    /// <summary>
    ///   Prüft, ob das aktuelle Programm und der Prozess von der selben Quelle stammen.
    /// </summary>
    /// <param name="filename">Der Dateiname.</param>
    /// <returns>
    ///   <c>true</c>, falls die Signierungen der Dateien übereinstimmen, ansonsten <c>false</c>.
    /// </returns>
    private static bool IsIdenticalIssuedTo(string filename)
    {
        try
        {
            string? currentProcessPath = Process.GetCurrentProcess()?.MainModule?.FileName;
            if (currentProcessPath != null)
            {
                string fileIssuedTo = GetIssuedTo(filename);
                return GetIssuedTo(currentProcessPath) == fileIssuedTo;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    ///   Liefert die Signierung der Datei.
    /// </summary>
    /// <param name="fileName">Der Dateiname.</param>
    /// <returns>Die Signierung.</returns>
    /// <exception cref="CryptographicException">The file does not contain an Authenticode signature.</exception>
    private static string GetIssuedTo(string fileName)
    {
        if (X509Certificate2.GetCertContentType(fileName) !=
            X509ContentType.Authenticode)
        {
            throw new CryptographicException(
                "The file does not contain an Authenticode signature.");
        }

        using X509Certificate2 certificate = new X509Certificate2(fileName);
        return certificate.Subject;
    }

    /// <summary>
    /// Checks if file has a trusted certificate.
    /// </summary>
    /// <param name="fileName">Filename of the file.</param>
    /// <returns>
    ///   <c>true</c> if the specified file name is certificate trusted; otherwise, <c>false</c>.
    /// </returns>
    private static bool IsCertificateTrusted(string fileName)
    {
        try
        {
            return WinTrust.IsFileSignedAndValid(fileName);
        }
        catch
        {
            return false;
        }
    }
}
