/*
 * Builds and signs the erasure record for a reset-for-sale run. CreateTemplate prepares the record
 * before the run. Complete then overwrites the job times and status and fills in one free-space
 * target and the reset details. Sign serializes the finished record canonically and signs it with
 * the order's key, and FileName derives the file name from the record. Complete replaces
 * Job.StartedUtc, so Sign and FileName need to come after it.
 */
using System;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// ErasureRecord för återställningen inför försäljning: Windows återställs och det fria
/// utrymmet på den nya Windows-volymen skrivs över i WinRE (logisk sanering enligt NIST SP 800-88).
/// </summary>
public static class ResetRecord
{
	public const string TrimDeleteNotification = "DeleteNotification";
	public const string TrimFileLevel = "FileLevel";

	/// <summary>
	/// Passed to CreateSelfSigned in Sign when the certificate is built.
	/// </summary>
	public const string KeyUnit = "Ephemeral key, reset for sale";

	internal const string NoteFreeSpace =
		"Windows was reset (\"Remove everything\") and the free space of the new Windows volume, " +
		"including cluster tips and free file system records, was overwritten in WinRE. " +
		"NIST SP 800-88: a logical sanitization of the free space, not a sanitization of the whole medium.";

	/// <summary>
	/// Starts with a space because Complete appends it to NoteFreeSpace, and does so only for SSDs.
	/// </summary>
	internal const string NoteSsd =
		" On an SSD, overwriting free space is no NIST sanitization (Clear or Purge): cells the " +
		"controller keeps in reserve are not reached. The overwritten clusters were released " +
		"with TRIM; whether the SSD then erases them is up to the SSD.";

	internal const string VerificationNote =
		"Write completion verified: every write finished without an error reported by the device. " +
		"The data was not read back.";

	public const string FileExtension = ".oose";

	/// <summary>
	/// Mallen skapas innan körningen; status är Aborted tills Complete() fyller i utfallet.
	/// </summary>
	public static ErasureRecord CreateTemplate(
		Guid recordId,
		DateTime preparedUtc,
		RecordProduct product,
		RecordHost host,
		RecordOperator recordOperator,
		string windowsBefore)
	{
		// Sets fields on the caller's host object, so the caller's instance changes too.
		host.Environment = RecordEnvironment.WindowsReset;
		host.Os = windowsBefore;

		return new ErasureRecord
		{
			RecordId = recordId,
			Product = product,
			Host = host,
			Operator = recordOperator,
			Job = new RecordJob
			{
				Type = RecordJobType.ResetForSale,
				StartedUtc = preparedUtc,
				Status = RecordStatus.Aborted
			},
			Method = ErasureMethodIds.Describe(EraseMethod.Zeros, NistMethod.Logical, null, null)
		};
	}

	/// <summary>
	/// Fyller i mallen med utfallet av körningen: ett mål (det fria utrymmet) och
	/// uppgifterna om återställningen.
	/// </summary>
	public static ErasureRecord Complete(ErasureRecord template, ResetJob job, ResetOutcome outcome)
	{
		ArgumentNullException.ThrowIfNull(template);
		ArgumentNullException.ThrowIfNull(job);
		ArgumentNullException.ThrowIfNull(outcome);

		// Success needs completion and zero errors; completed with errors gives Error; not
		// completed gives Aborted whatever the errors. For example, Completed true with one error
		// yields Error, a Failed target and a Failed verification.
		var completed = outcome.Completed && outcome.Errors.Count == 0;

		// The template's prepared time is replaced by the run's own start; the prepared time
		// survives in Reset.PreparedUtc.
		template.Job.StartedUtc = outcome.StartedUtc;
		template.Job.EndedUtc = outcome.EndedUtc;
		template.Job.Status = completed
			? RecordStatus.Success
			: outcome.Completed
				? RecordStatus.Error
				: RecordStatus.Aborted;

		var errors = new List<RecordError>();
		foreach (var error in outcome.Errors)
		{
			errors.Add(new RecordError { Message = error });
		}

		// Any earlier targets are replaced by exactly one free-space target.
		template.Targets = new List<RecordTarget>
		{
			new()
			{
				// IsSsd false is recorded as HDD; a volume such as C:\ is stored as C:, and an
				// empty one as null.
				Kind = RecordTargetKind.FreeSpace,
				MediaType = outcome.IsSsd ? RecordMediaType.SSD : RecordMediaType.HDD,
				Partition = new RecordPartition
				{
					SizeBytes = outcome.VolumeSizeBytes,
					FileSystem = outcome.FileSystem,
					Volume = string.IsNullOrEmpty(outcome.Volume)
						? null
						: outcome.Volume.TrimEnd('\\')
				},
				Result = completed ? RecordTargetResult.Success : RecordTargetResult.Failed,
				BytesWritten = outcome.BytesWritten,
				Errors = errors,
				Verification = new RecordVerification
				{
					Method = VerificationMethod.CompletionStatus,
					Result = completed ? VerificationResult.Passed : VerificationResult.Failed,
					Note = VerificationNote
				}
			}
		};

		// An empty WindowsBefore is stored as null.
		template.Reset = new RecordReset
		{
			Method = job.ResetMethod,
			WindowsBefore = string.IsNullOrEmpty(job.WindowsBefore)
				? null
				: job.WindowsBefore,
			PreparedUtc = job.CreatedUtc,
			// Trim är null på en hårddisk.
			Trim = outcome.IsSsd ? outcome.Trim : null,
			Note = outcome.IsSsd
				? NoteFreeSpace + NoteSsd
				: NoteFreeSpace,
			Authorization = job.Authorization
		};

		return template;
	}

	/// <summary>
	/// Signerar den kanoniska JSON:en med orderns nyckel och ett självsignerat certifikat.
	/// </summary>
	public static byte[] Sign(ErasureRecord record, ResetJob job, DateTime nowUtc)
	{
		// A missing key fails before any key or certificate is made.
		if (string.IsNullOrEmpty(job.RecordKey))
		{
			throw new InvalidOperationException("The order has no key for the record.");
		}

		// A fresh ECDsa object takes the Base64 PKCS#8 private key from the order; a self-signed
		// certificate for it, built with KeyUnit, the time and the computer name, forms an
		// identity marked Ephemeral.
		var key = System.Security.Cryptography.ECDsa.Create();
		key.ImportPkcs8PrivateKey(Convert.FromBase64String(job.RecordKey), out _);

		var identity = new RecordSigningIdentity(
			RecordCertificates.CreateSelfSigned(key, KeyUnit, nowUtc, job.ComputerName),
			RecordSigningKeyStorage.Ephemeral);

		// The signature covers the canonical serialization, so changes made to the record after
		// this call are not covered.
		return RecordCms.Sign(ErasureRecordSerializer.SerializeCanonical(record), identity, nowUtc);
	}

	/// <summary>
	/// Gives ErasureRecord_, the start time as yyyyMMdd_HHmmss, an underscore, the record id as 32
	/// hex digits without hyphens, then .oose.
	/// </summary>
	public static string FileName(ErasureRecord record)
	{
		return $"ErasureRecord_{record.Job.StartedUtc.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture)}" +
		       $"_{record.RecordId:N}{FileExtension}";
	}
}
