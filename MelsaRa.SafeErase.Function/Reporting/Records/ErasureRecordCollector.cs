using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// Collects the facts about one erasing job for the end-of-job record, one target
	/// at a time, as the erasing engines run.
	///
	/// The collector is shared by every erasing task of the job, and the erasing of more than one
	/// target can run in parallel. It therefore serializes all mutation behind its own lock.
	/// Targets are tracked by reference.
	/// </summary>
	public sealed class ErasureRecordCollector
	{
		/// <summary>
		/// The unit, in bytes, of the progress reported by the physical disk erasing engine,
		/// which reports sectors rather than bytes.
		/// </summary>
		internal const int EngineSectorSize = 512;

		private readonly Func<IEnumerable<DriveProperty>>
			_drives;

		private readonly object _lock = new object();

		private readonly List<Entry> _entries = new List<Entry>();

		/// <param name="selectedMethod">The erasing method selected for the job.</param>
		/// <param name="drives">
		/// Provides the currently attached drives, in place of <see
		/// cref="Platform.Eal.GetAllDriveProperties"/> in tests.
		/// </param>
		public ErasureRecordCollector(EraseMethod selectedMethod, Func<IEnumerable<DriveProperty>> drives = null)
		{
			SelectedMethod = selectedMethod;
			_drives = drives ?? GetAllDriveProperties;
		}

		/// <summary>
		/// The method the operator selected. Per-target overrides are described relative to it.
		/// </summary>
		public EraseMethod SelectedMethod { get; }

		/// <summary>
		/// Describes the method <paramref name="effectiveMethod"/> in a NIST SP 800-88 categorized
		/// structure, as the record requires, relative to the selected method.
		///
		/// A whole disk is categorized as solid erasing and every other target as a standard
		/// method; the solid erase method is marked as overriding the selection for an SSD.
		/// </summary>
		internal RecordMethod DescribeMethod(RecordTargetKind kind, EraseMethod effectiveMethod)
		{
			NistMethod nistMethod = kind == RecordTargetKind.PhysicalDisk
				? NistMethod.Solid
				: NistMethod.StandardMethod;

			return ErasureMethodIds.Describe(
				effectiveMethod,
				nistMethod,
				SelectedMethod,
				effectiveMethod == EraseMethod.Solid
					? RecordOverrideReason.SolidEraseForSsd
					: null);
		}

		/// <summary>
		/// Records that a target's erasing has begun. The first call for a target establishes it;
		/// later calls for the same target are ignored, so both the disk erasing task's own
		/// notifications and the free space erasing engine's notifications can be routed here.
		/// </summary>
		public void BeginTarget(EraseTarget target, RecordTargetKind kind, EraseMethod effectiveMethod)
		{
			// A disk and a partition on it each carry the device's properties, so the device is
			// taken from the target itself where it carries one, and looked up otherwise.
			StorageDeviceInfo
				device = (target as DiskTarget)?.Device
				?? (target as PartitionTarget)?.Device
				?? LookUpDevice(target);
			lock(_lock)
			{
				if(Find(target) != null)
				{
					return;
				}
				_entries.Add(new Entry(target, kind, effectiveMethod, device));
			}
		}

		/// <summary>
		/// Records the cumulative number of bytes written to the target so far, keeping the
		/// largest value reported.
		/// </summary>
		public void ReportProgress(EraseTarget target, long bytesWritten)
		{
			lock(_lock)
			{
				Entry
					entry = Find(target);
				if(entry != null && (!entry.BytesWritten.HasValue || bytesWritten > entry.BytesWritten.Value))
				{
					entry.BytesWritten = bytesWritten;
				}
			}
		}

		/// <summary>
		/// Converts a position within one pass, in whole sectors, to cumulative bytes across all
		/// passes, which is the unit the record uses for the written data. A position past the
		/// end of the pass is capped at the pass's size.
		/// </summary>
		public void ReportSectorProgress(
			EraseTarget target,
			int passCurrent,
			long sectorCurrent,
			long sectorTotal)
		{
			if(passCurrent <= 0 || sectorTotal <= 0)
			{
				return;
			}
			ReportProgress(
				target,
				((passCurrent - 1) * sectorTotal + Math.Min(sectorCurrent, sectorTotal)) * EngineSectorSize);
		}

		/// <summary>
		/// Records an erasing failure; a target that has any recorded errors is reported as
		/// failed.
		/// </summary>
		public void ReportError(EraseTarget target, string message, uint win32Error = 0)
		{
			lock(_lock)
			{
				Entry
					entry = Find(target);
				entry?.Errors.Add(
					new RecordError
					{
						Message = string.IsNullOrWhiteSpace(message) ? "Error" : message,
						Code = win32Error == 0 ? null : FormattableString.Invariant($"0x{win32Error:X8}")
					});
			}
		}

		/// <summary>
		/// Records that the target's erasing finished successfully.
		/// </summary>
		public void Complete(EraseTarget target)
		{
			lock(_lock)
			{
				Entry
					entry = Find(target);
				if(entry != null)
				{
					entry.Completed = true;
				}
			}
		}

		/// <summary>
		/// Records the end of the target's erasing; a target that did not complete is marked as
		/// stopped when the erasing was stopped.
		/// </summary>
		public void End(EraseTarget target, bool stopped)
		{
			lock(_lock)
			{
				Entry
					entry = Find(target);
				if(entry != null && !entry.Completed)
				{
					entry.Stopped |= stopped;
				}
			}
		}

		/// <summary>
		/// Records a target that was part of the job but will not be erased, with the reason.
		/// Skipped targets are reported as such rather than as failed.
		/// </summary>
		public void Skip(EraseTarget target, RecordTargetKind kind, string reason)
		{
			BeginTarget(target, kind, SelectedMethod);
			lock(_lock)
			{
				Entry
					entry = Find(target);
				if(entry == null)
				{
					return;
				}
				entry.Skipped = true;
				entry.Errors.Add(new RecordError { Message = reason });
			}
		}

		/// <summary>
		/// True when nothing was recorded, which is the case for a job that erases no targets.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				lock(_lock)
				{
					return _entries.Count == 0;
				}
			}
		}

		/// <summary>
		/// Builds the record's targets from everything recorded.
		/// </summary>
		public List<RecordTarget> BuildTargets()
		{
			lock(_lock)
			{
				return _entries.Select(BuildTarget).ToList();
			}
		}

		/// <summary>
		/// Builds one record target, resolving the outcome of its erasing. A record never carries
		/// a target whose outcome is unknown: a target that reached no outcome is reported as
		/// failed.
		/// </summary>
		private RecordTarget BuildTarget(Entry entry)
		{
			RecordTargetResult
				result = entry.Skipped
					? RecordTargetResult.Skipped
					: entry.Errors.Count > 0
						? RecordTargetResult.Failed
						: entry.Completed
							? RecordTargetResult.Success
							: entry.Stopped
								? RecordTargetResult.Stopped
								: RecordTargetResult.Failed;

			var errors = new List<RecordError>(entry.Errors);
			if(result == RecordTargetResult.Failed && errors.Count == 0)
			{
				errors.Add(new RecordError { Message = "The erasure did not complete." });
			}

			RecordMethod
				method = DescribeMethod(entry.Kind, entry.EffectiveMethod);

			return new RecordTarget
			{
				Kind = entry.Kind,
				Manufacturer = entry.Device?.Manufacturer ?? FallbackManufacturer(entry.Target),
				Model = entry.Device?.Model,
				SerialNumber = entry.Device?.SerialNumber
					?? NullIfEmpty(SerialNumberOf(entry.Target)),
				Firmware = entry.Device?.Firmware
					?? NullIfEmpty((entry.Target as DiskTarget)?.Revision),
				BusType = GetBusTypeName(entry.Device?.StorageBusType ?? 0, BusTypeOf(entry.Target)),
				MediaType = GetMediaType(DiskTypeOf(entry.Target)),
				CapacityBytes = GetCapacity(entry),
				LogicalSectorSize = entry.Device != null && entry.Device.LogicalSectorSize > 0
					? entry.Device.LogicalSectorSize
					: (int?)null,
				AssetTag = entry.AssetTag,
				Partition = entry.Target is PartitionTarget part
					? new RecordPartition
					{
						OffsetBytes = part.StartCluster >= 0 ? part.StartCluster : (long?)null,
						SizeBytes = part.Size > 0 ? part.Size : (long?)null,
						FileSystem = NullIfEmpty(part.FileSystem),
						Volume = NullIfEmpty(part.VolumeLetter)
					}
					: null,
				Method = method,
				Result = result,
				BytesWritten = GetBytesWritten(entry, result, method),
				Errors = errors,
				Verification = new RecordVerification
				{
					Method = VerificationMethod.CompletionStatus,
					Result = result == RecordTargetResult.Success
						? VerificationResult.Passed
						: result == RecordTargetResult.Failed
							? VerificationResult.Failed
							: VerificationResult.NotPerformed,
					Note = CompletionStatusNote
				},
				Disposition = entry.Disposition
			};
		}

		/// <summary>Carries the exact claim the verification result makes.</summary>
		internal const string CompletionStatusNote =
			"Write completion verified: every write finished without an error reported by the device. The data was not read back.";

		/// <summary>
		/// How much was written to the target. Free space erasing reports no amount, and a skipped
		/// target was not written at all. A target erased successfully had its whole size written
		/// once per pass of its method; anything else reports the progress recorded.
		/// </summary>
		private static long? GetBytesWritten(Entry entry, RecordTargetResult result, RecordMethod method)
		{
			if(entry.Kind == RecordTargetKind.FreeSpace || result == RecordTargetResult.Skipped)
			{
				return entry.Kind == RecordTargetKind.FreeSpace ? (long?)null : 0;
			}
			if(result == RecordTargetResult.Success && entry.Target.Size > 0)
			{
				return entry.Target.Size * method.Passes.Count;
			}
			return entry.BytesWritten;
		}

		/// <summary>
		/// The physical capacity of the target: the device's, where it is known, or the size of
		/// a physical disk. A partition's size is shown in the record's partition details rather
		/// than as capacity.
		/// </summary>
		private static long? GetCapacity(Entry entry)
		{
			StorageDeviceInfo device = entry.Device;
			if(device != null && device.CapacityBytes > 0)
			{
				return device.CapacityBytes;
			}

			return entry.Target is DiskTarget disk && entry.Target.Size > 0
				? disk.Size
				: (long?)null;
		}

		/// <summary>
		/// Looks up the properties of the physical device behind a disk or partition target among
		/// the attached drives, by disk number and, where the target has one, serial number.
		/// </summary>
		private StorageDeviceInfo LookUpDevice(EraseTarget target)
		{
			int diskId = target is DiskTarget disk
				? disk.DiskId
				: target is PartitionTarget partition
					? partition.DiskId
					: -1;
			if(diskId < 0)
			{
				return null;
			}

			try
			{
				string serial = SerialNumberOf(target);
				DriveProperty drive = _drives()
					.FirstOrDefault(d =>
						d.DiskNumber == diskId
						&& (string.IsNullOrWhiteSpace(serial)
							|| string.Equals(d.SerialNumber?.Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase)));
				return drive == null ? null : StorageDeviceInfo.From(drive);
			}
			catch(Exception exc)
			{
				Helper.LogException(exc);
				return null;
			}
		}

		private Entry Find(EraseTarget target)
		{
			return target == null ? null : _entries.Find(e => ReferenceEquals(e.Target, target));
		}

		private static string SerialNumberOf(EraseTarget target)
		{
			return target is DiskTarget disk
				? disk.SerialNumber
				: (target as PartitionTarget)?.SerialNumber;
		}

		private static Browser.Configuration.Models.XmlDiskType DiskTypeOf(EraseTarget target)
		{
			return target is DiskTarget disk
				? disk.DiskType
				: (target as PartitionTarget)?.DiskType
					?? Browser.Configuration.Models.XmlDiskType.Unknown;
		}

		private static Browser.Configuration.Models.XmlBusType BusTypeOf(EraseTarget target)
		{
			return target is DiskTarget disk
				? disk.BusType
				: (target as PartitionTarget)?.BusType
					?? Browser.Configuration.Models.XmlBusType.ebtUnknown;
		}

		private static string FallbackManufacturer(EraseTarget target)
		{
			return NullIfEmpty((target as DiskTarget)?.VendorName);
		}

		/// <summary>
		/// Names a Windows storage bus type value. Values above the known range are named as
		/// other bus types; where no bus type is reported, the gathered disk information's bus
		/// type is used instead.
		/// </summary>
		public static string GetBusTypeName(
			int
				storageBusType,
			Browser.Configuration.Models.XmlBusType fallback = Browser.Configuration.Models.XmlBusType.ebtUnknown)
		{
			string name = storageBusType switch
			{
				1 => "SCSI",
				2 => "ATAPI",
				3 => "ATA",
				4 => "1394",
				5 => "SSA",
				6 => "FibreChannel",
				7 => "USB",
				8 => "RAID",
				9 => "iSCSI",
				10 => "SAS",
				11 => "SATA",
				12 => "SD",
				13 => "MMC",
				14 => "Virtual",
				15 => "FileBackedVirtual",
				16 => "StorageSpaces",
				17 => "NVMe",
				18 => "SCM",
				19 => "UFS",
				_ => null
			};

			if(name != null)
			{
				return name;
			}
			return storageBusType > 0
				? FormattableString.Invariant($"Other ({storageBusType})")
				: fallback switch
				{
					Browser.Configuration.Models.XmlBusType.ebtBusTypeUsb => "USB",
					Browser.Configuration.Models.XmlBusType.ebtBusTypeSd => "SD",
					Browser.Configuration.Models.XmlBusType.ebtBusTypeMmc => "MMC",
					Browser.Configuration.Models.XmlBusType.ebtBusTypeFileBackedVirtual => "FileBackedVirtual",
					_ => null
				};
		}

		/// <summary>
		/// Describes a disk's broad media type.
		/// </summary>
		public static RecordMediaType GetMediaType(Browser.Configuration.Models.XmlDiskType diskType)
		{
			return diskType switch
			{
				Browser.Configuration.Models.XmlDiskType.HDD => RecordMediaType.HDD,
				Browser.Configuration.Models.XmlDiskType.SSD => RecordMediaType.SSD,
				Browser.Configuration.Models.XmlDiskType.FLOPPY => RecordMediaType.Floppy,
				_ => RecordMediaType.Unknown
			};
		}

		private static string NullIfEmpty(string text)
		{
			return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
		}

		/// <summary>
		/// Everything recorded for a single erasing target, kept until the record is built.
		/// </summary>
		private sealed class Entry
		{
			public Entry(
				EraseTarget target,
				RecordTargetKind
					kind,
				EraseMethod effectiveMethod,
				StorageDeviceInfo
					device)
			{
				Target = target;
				Kind = kind;
				EffectiveMethod = effectiveMethod;
				Device = device;
				AssetTag = NullIfEmpty((target as DiskTarget)?.AssetTag);
				Disposition = (target as DiskTarget)?.Disposition;
				Errors = new List<RecordError>();
			}

			public EraseTarget Target { get; }
			public RecordTargetKind Kind { get; }
			public EraseMethod EffectiveMethod { get; }
			public StorageDeviceInfo Device { get; }
			public string AssetTag { get; }
			public RecordDisposition? Disposition { get; }
			public long? BytesWritten { get; set; }
			public bool Completed { get; set; }
			public bool Stopped { get; set; }
			public bool Skipped { get; set; }
			public List<RecordError> Errors { get; }
		}
	}
}
