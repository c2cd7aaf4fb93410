namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The names of the product that the parts of SafeErase share.
/// </summary>
public static class SharedGlobals
{
  /// <summary>The name of the product.</summary>
  public const string ApplicationName = "MelsaRa SafeErase";

  /// <summary>The name of the installation as shown in the list of installed programs.</summary>
  public const string InstallDisplayName = "MelsaRa SafeErase";

  /// <summary>The edition on which every installation is based.</summary>
  public const string BaseApplicationEdition = "Professional";

  /// <summary>The name of the rescue product of which the BlueCon edition is part.</summary>
  public const string BlueConName = "MelsaRa BlueCon";

  /// <summary>The file name (without extension) of the command line program.</summary>
  public const string CommandLineBaseName = "SafeEraseCmd";

  /// <summary>The service name of the agent.</summary>
  public const string AgentName = "MelsaRaSafeEraseAgent";

  /// <summary>The log file of the agent, below the common application data folder.</summary>
  public const string AgentLogRelativePath = @"MelsaRa\SafeErase\Logs\SafeEraseAgent.log";

  /// <summary>The name of the folder of the logs beside the reports.</summary>
  public const string LogsFolderName = "Logs";

  /// <summary>The subfolder of the documents folder, appended to its path as it is.</summary>
  public const string MyDocumentsSubfolder = @"\MelsaRa SafeErase";

  /// <summary>The registry path of the publisher, {0} is the product.</summary>
  public const string PublisherRegistryPath = @"MelsaRa\{0}";

  /// <summary>The policy value that allows the erase of whole disks and partitions.</summary>
  public const string Policy_Allow_TotalEraseRegKeyName = "AllowTotalErase";

  /// <summary>The policy value that allows the erase of free space.</summary>
  public const string Policy_Allow_FreeSpaceWipingRegKeyName = "AllowFreeSpaceWiping";

  /// <summary>The caption of the browsing history dialog of the Internet Explorer, English.</summary>
  public const string DeleteBrowsingHistoryWindowCaptionEN = "Delete Browsing History";

  /// <summary>The caption of the browsing history dialog of the Internet Explorer, German.</summary>
  public const string DeleteBrowsingHistoryWindowCaptionDE = "Browserverlauf löschen";

  /// <summary>The public key of the licence client. The maker's key is not part of this source.</summary>
  public const string PK = "";
}
