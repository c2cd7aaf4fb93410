using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// Everything about a job beyond what was erased: the operator details, the job's
	/// classification and the job's own details, such as the product and the computer it
	/// ran on.
	/// </summary>
	public sealed class ErasureRecordContext
	{
		/// <summary>
		/// When the job started, in UTC.
		/// </summary>
		public required DateTime StartedUtc { get; init; }

		/// <summary>
		/// When the job ended, in UTC.
		/// </summary>
		public DateTime? EndedUtc { get; init; }

		/// <summary>
		/// The method the operator selected for the job.
		/// </summary>
		public required EraseMethod SelectedMethod { get; init; }

		/// <summary>
		/// The file name of the report attached to the record, or null where the job produced
		/// no report.
		/// </summary>
		public string
			AttachmentFileName
		{
			get;
			init;
		}

		/// <summary>
		/// The operator's details, or null where the record carries no operator details.
		/// </summary>
		public ReportOperatorDetails OperatorDetails { get; init; }

		/// <summary>
		/// The FIPS 199 confidentiality impact of the job's erasures, where one is recorded.
		/// </summary>
		public RecordClassification? Classification { get; init; }

		/// <summary>
		/// Gets the FIPS 199 confidentiality impact recorded for the job's erasures.
		/// </summary>
		public static RecordClassification? GetClassification(IEnumerable<BaseTask> tasks)
		{
			return tasks
				.OfType<DiskEraseTask>()
				.Select(task => task.ErasureClassification)
				.FirstOrDefault(classification => classification.HasValue);
		}

		public Guid RecordId { get; init; } = Guid.NewGuid();

		public RecordJobType JobType { get; init; } = RecordJobType.FileErase;

		public RecordProduct Product { get; init; } = CurrentProduct();

		public RecordHost Host { get; init; } = CurrentHost();

		/// <summary>
		/// Determines the job type from the job's tasks: every disk target forms a disk erasure job,
		/// only free space tasks and no disk target form a free space erasure job, and anything else
		/// is file erasing or a mixture.
		/// </summary>
		public static RecordJobType GetJobType(IEnumerable<BaseTask> tasks)
		{
			var categories = new HashSet<RecordJobType>();
			foreach(BaseTask task in tasks)
			{
				categories.Add(task switch
				{
					DiskEraseTask diskTask => diskTask.PredefinedAndUserEraseTargets.All(target => target is DiskTarget)
						? RecordJobType.DriveErase
						: RecordJobType.Mixed,
					FreeSpaceWipingTask => RecordJobType.FreeSpaceErase,
					_ => RecordJobType.FileErase
				});
			}

			return categories.Count switch
			{
				0 => RecordJobType.FileErase,
				1 => categories.First(),
				_ => RecordJobType.Mixed
			};
		}

		/// <summary>
		/// The product now running.
		/// </summary>
		public static RecordProduct CurrentProduct()
		{
			string version = Constants.AssemblyFileVersion;
			string[] parts = version.Split('.');
			return new RecordProduct
			{
				Name = SharedGlobals.InstallDisplayName,
				Version = version,
				Build = parts.Length > 2 ? parts[2] : null,
				Edition = SharedGlobals.BaseApplicationEdition
			};
		}

		/// <summary>
		/// The computer the job is running on.
		/// </summary>
		public static RecordHost CurrentHost()
		{
			return new RecordHost
			{
				ComputerName = Environment.MachineName,
				Domain = GetDomain(),
				Os = GetOperatingSystem(),
				Environment = SharedConfig.IsFortressMode
					? RecordEnvironment.Fortress
					: SharedConfig.IsBlueCon
						? RecordEnvironment.BlueCon
						: RecordEnvironment.Standard
			};
		}

		private static string GetDomain()
		{
			try
			{
				string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				return string.IsNullOrWhiteSpace(domain) ? null : domain;
			}
			catch(Exception exc) when(exc is NetworkInformationException or InvalidOperationException)
			{
				Helper.LogException(exc);
				return null;
			}
		}

		private static string GetOperatingSystem()
		{
			Version version = Environment.OSVersion.Version;
			string versionText = $"{version.Major}.{version.Minor}.{version.Build}";
			try
			{
				using RegistryKey
					key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
				var productName = key?.GetValue("ProductName") as string;
				if(string.IsNullOrWhiteSpace(productName))
				{
					return $"Windows {versionText}";
				}

				// The product name reported by older registry values reads Windows 10 for
				// Windows 11, which the build number distinguishes.
				if(version.Build >= 22000 && productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
				{
					productName = "Windows 11" + productName.Substring("Windows 10".Length);
				}

				return FormattableString.Invariant($"{productName} {versionText}");
			}
			catch(Exception exc) when(exc is System.Security.SecurityException or UnauthorizedAccessException or IOException)
			{
				Helper.LogException(exc);
				return $"Windows {versionText}";
			}
		}
	}
}
