using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MelsaRa.Shared.Lib.Install;


/// <summary>
///   A product's feed manifest (<i>manifest.json</i>): the published version, how it
///   is packaged and one package per architecture.
/// </summary>
/// <remarks>
///   <code>
///   {
///     "schemaVersion": 1,
///     "version": "2.1.0.517",
///     "styleName": "Portable",
///     "changelog": "https://.../changes.html",
///     "packages": [ { "architecture": "x64", "fileName": "Tool.exe", "size": 1234, "sha256": "..." } ],
///     "versions": [ { "version": "2.0.0.400", "packages": [ ... ] } ]
///   }
///   </code>
///   <c>versions</c> is the optional change log of earlier versions; <c>changelog</c>
///   is optional.
/// </remarks>
public sealed class ToolManifest
{
   /// <summary>
   ///   The <c>schemaVersion</c> this build understands (<see cref="ToolManifestClient.SchemaPathSegment" />).
   /// </summary>
   public const int SchemaVersion = 1;


   private readonly List<ToolPackage> _packages;


   private ToolManifest(Version version, Uri? changelog, ToolPackagingStyle style, string styleName, List<ToolPackage> packages)
   {
      Version = version;
      Changelog = changelog;
      Style = style;
      StyleName = styleName;
      _packages = packages;
   }


   /// <summary>
   ///   The published version.
   /// </summary>
   public Version Version { get; }


   /// <summary>
   ///   The release notes of <see cref="Version" />, if the feed names them.
   /// </summary>
   public Uri? Changelog { get; }


   /// <summary>
   ///   How the packages are delivered.
   /// </summary>
   public ToolPackagingStyle Style { get; }


   /// <summary>
   ///   <see cref="Style" /> as the manifest spells it.
   /// </summary>
   public string StyleName { get; }


   /// <summary>
   ///   The packages of <see cref="Version" />, at most one per architecture.
   /// </summary>
   public IEnumerable<ToolPackage> Packages => _packages;


   /// <summary>
   ///   The name of an architecture in the feed - in the manifest and as the URL and
   ///   staging directory segment.
   /// </summary>
   public static string ArchitectureName(ToolArchitecture architecture)
   {
      return architecture switch
      {
         ToolArchitecture.X86 => "x86",
         ToolArchitecture.X64 => "x64",
         ToolArchitecture.Arm64 => "arm64",
         _ => throw new ArgumentOutOfRangeException(nameof(architecture), architecture, null)
      };
   }


   /// <summary>
   ///   The package built for this machine's processor, or <see langword="null" /> if
   ///   the version is not published for it.
   /// </summary>
   public ToolPackage? FindPackageForThisMachine()
   {
      ToolArchitecture? machine = RuntimeInformation.OSArchitecture switch
      {
         Architecture.X86 => ToolArchitecture.X86,
         Architecture.X64 => ToolArchitecture.X64,
         Architecture.Arm64 => ToolArchitecture.Arm64,
         _ => null
      };

      return _packages.FirstOrDefault(package => package.Architecture == machine);
   }


   public override string ToString()
   {
      return $"{Version} {StyleName} ({string.Join(", ", _packages.Select(package => package.ArchitectureName))})";
   }


   /// <summary>
   ///   Parses a manifest.
   /// </summary>
   /// <param name="utf8Json">
   ///   The manifest's content.
   /// </param>
   /// <exception cref="ToolManifestException">
   ///   The content is not a valid manifest (see <see cref="ToolManifestException.Error" />).
   /// </exception>
   public static ToolManifest Parse(byte[] utf8Json)
   {
      JsonDocument document;

      try
      {
         document = JsonDocument.Parse(utf8Json);
      }
      catch (JsonException exception)
      {
         throw new ToolManifestException(ToolManifestError.InvalidJson, $"The manifest is not JSON: {exception.Message}");
      }

      using (document)
      {
         JsonElement root = document.RootElement;

         if (root.ValueKind != JsonValueKind.Object)
         {
            throw new ToolManifestException(ToolManifestError.MissingField, "The manifest is not a JSON object.");
         }

         if (!root.TryGetProperty("schemaVersion", out JsonElement schema) || schema.ValueKind != JsonValueKind.Number)
         {
            throw Missing("schemaVersion");
         }

         if (!schema.TryGetInt32(out int schemaVersion) || schemaVersion != SchemaVersion)
         {
            throw new ToolManifestException(ToolManifestError.UnsupportedSchema, $"Schema version {schema.GetRawText()} is not supported (only {SchemaVersion}).");
         }

         Version version = ReadVersion(root, ToolManifestError.InvalidVersion);

         string styleName = ReadString(root, "styleName");
         ToolPackagingStyle? style = Enum.GetValues<ToolPackagingStyle>().Cast<ToolPackagingStyle?>()
                                         .FirstOrDefault(value => string.Equals(value.ToString(), styleName, StringComparison.OrdinalIgnoreCase));

         if (style == null)
         {
            throw new ToolManifestException(ToolManifestError.UnsupportedStyle, $"Packaging style '{styleName}' is not known.");
         }

         Uri? changelog = null;

         if (root.TryGetProperty("changelog", out JsonElement changelogElement) && changelogElement.ValueKind != JsonValueKind.Null)
         {
            if (changelogElement.ValueKind != JsonValueKind.String || !Uri.TryCreate(changelogElement.GetString(), UriKind.Absolute, out changelog))
            {
               throw Missing("changelog");
            }
         }

         List<ToolPackage> packages = ReadPackages(root, version);

         if (root.TryGetProperty("versions", out JsonElement versions))
         {
            if (versions.ValueKind != JsonValueKind.Array)
            {
               throw Missing("versions");
            }

            foreach (JsonElement entry in versions.EnumerateArray())
            {
               if (entry.ValueKind != JsonValueKind.Object)
               {
                  throw new ToolManifestException(ToolManifestError.InvalidChangelog, "A change-log entry is not an object.");
               }

               ReadPackages(entry, ReadVersion(entry, ToolManifestError.InvalidChangelog));
            }
         }

         return new ToolManifest(version, changelog, style.Value, styleName, packages);
      }
   }


   private static ToolManifestException Missing(string field)
   {
      return new ToolManifestException(ToolManifestError.MissingField, $"The manifest field '{field}' is missing or of the wrong type.");
   }


   private static string ReadString(JsonElement element, string field)
   {
      if (!element.TryGetProperty(field, out JsonElement value) || value.ValueKind != JsonValueKind.String)
      {
         throw Missing(field);
      }

      return value.GetString()!;
   }


   private static Version ReadVersion(JsonElement element, ToolManifestError error)
   {
      string text = ReadString(element, "version");

      // major.minor[.build[.revision]], digits only.
      if (text.Any(c => c != '.' && !char.IsAsciiDigit(c)) || !Version.TryParse(text, out Version? version))
      {
         throw new ToolManifestException(error, $"'{text}' is not a version (major.minor[.build[.revision]]).");
      }

      return version;
   }


   private static List<ToolPackage> ReadPackages(JsonElement element, Version version)
   {
      if (!element.TryGetProperty("packages", out JsonElement array) || array.ValueKind != JsonValueKind.Array)
      {
         throw Missing("packages");
      }

      List<ToolPackage> packages = new();

      foreach (JsonElement entry in array.EnumerateArray())
      {
         ToolPackage package = ReadPackage(entry, version);

         // The first entry of an architecture is the one served.
         if (packages.Any(known => known.Architecture == package.Architecture))
         {
            throw new ToolManifestException(ToolManifestError.DuplicateArchitecture, $"Version {version} lists {package.ArchitectureName} more than once.");
         }

         packages.Add(package);
      }

      if (packages.Count == 0)
      {
         throw new ToolManifestException(ToolManifestError.NoPackages, $"Version {version} lists no packages.");
      }

      return packages;
   }


   private static ToolPackage ReadPackage(JsonElement entry, Version version)
   {
      ToolManifestException Invalid(string reason) => new(ToolManifestError.InvalidPackage, $"A package of version {version} {reason}.");

      if (entry.ValueKind != JsonValueKind.Object)
      {
         throw Invalid("is not an object");
      }

      string? Text(string field) => entry.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

      string architectureName = Text("architecture") ?? throw Invalid("has no architecture");
      string fileName = Text("fileName") ?? throw Invalid("has no fileName");
      string sha256 = Text("sha256") ?? throw Invalid("has no sha256");

      if (!entry.TryGetProperty("size", out JsonElement sizeElement) || sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out long size) || size < 0)
      {
         throw Invalid("has no size");
      }

      ToolArchitecture? architecture = Enum.GetValues<ToolArchitecture>().Cast<ToolArchitecture?>()
                                           .FirstOrDefault(value => string.Equals(ArchitectureName(value!.Value), architectureName, StringComparison.OrdinalIgnoreCase));

      if (architecture == null)
      {
         throw Invalid($"names the unknown architecture '{architectureName}'");
      }

      // The file name becomes a URL segment and a file in the staging directory.
      if (fileName.Length == 0 || fileName is "." or ".." || fileName.IndexOfAny(['/', '\\', ':']) >= 0 || fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
      {
         throw Invalid($"has the file name '{fileName}', which is not a plain file name");
      }

      if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
      {
         throw Invalid($"has the SHA-256 '{sha256}', which is not 64 hexadecimal digits");
      }

      return new ToolPackage(architecture.Value, fileName, size, sha256);
   }
}


/// <summary>
///   One package of a <see cref="ToolManifest" />: the file for one architecture.
/// </summary>
public sealed class ToolPackage
{
   internal ToolPackage(ToolArchitecture architecture, string fileName, long size, string sha256)
   {
      Architecture = architecture;
      FileName = fileName;
      Size = size;
      Sha256 = sha256;
   }


   /// <summary>
   ///   The processor the package is built for.
   /// </summary>
   public ToolArchitecture Architecture { get; }


   /// <summary>
   ///   <see cref="Architecture" /> as the feed names it (<see cref="ToolManifest.ArchitectureName" />).
   /// </summary>
   public string ArchitectureName => ToolManifest.ArchitectureName(Architecture);


   /// <summary>
   ///   The package's file name.
   /// </summary>
   public string FileName { get; }


   /// <summary>
   ///   The package's size in bytes.
   /// </summary>
   public long Size { get; }


   /// <summary>
   ///   The package's SHA-256, hexadecimal.
   /// </summary>
   public string Sha256 { get; }
}


/// <summary>
///   What a product's manifest means for its installed version.
/// </summary>
public sealed class ToolUpdateCheck(Guid productId, ToolManifest manifest, ToolPackage? package, Version? installedVersion)
{
   public Guid ProductId { get; } = productId;

   public ToolManifest Manifest { get; } = manifest;

   /// <summary>
   ///   The package serving this machine, or <see langword="null" />.
   /// </summary>
   public ToolPackage? Package { get; } = package;

   /// <summary>
   ///   The installed version, or <see langword="null" /> for "not installed".
   /// </summary>
   public Version? InstalledVersion { get; } = installedVersion;
}


/// <summary>
///   Thrown for a manifest that is not a valid one.
/// </summary>
public sealed class ToolManifestException(ToolManifestError error, string message) : Exception(message)
{
   public ToolManifestError Error { get; } = error;
}


/// <summary>
///   Thrown for a downloaded or staged package that fails its checks.
/// </summary>
public sealed class ToolPackageVerificationException(ToolPackageVerificationFailure failure, string filePath, string message) : Exception(message)
{
   public ToolPackageVerificationFailure Failure { get; } = failure;

   public string FilePath { get; } = filePath;
}
