using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
	/// <summary>
	/// Maps the erase methods to the stable method IDs written into erasure records, and describes a method with its passes.
	/// </summary>
	public static class ErasureMethodIds
	{
		/// <summary>Every erase method with its record ID.</summary>
		public static IReadOnlyDictionary<EraseMethod, string> All
		{
			get { return Ids; }
		}

		/// <summary>Returns the record ID of a method.</summary>
		/// <param name="method">The erase method.</param>
		/// <returns>The stable method ID.</returns>
		public static string GetId(EraseMethod method)
		{
			if (!Ids.TryGetValue(method, out string? id))
			{
				throw new ArgumentOutOfRangeException(nameof(method), method, "No erasure record ID for this method.");
			}

			return id;
		}

		/// <summary>Finds the method for a record ID; an ID shared by several methods resolves to the plain random method.</summary>
		/// <param name="id">The stable method ID.</param>
		/// <param name="method">The method, when found.</param>
		/// <returns>Whether the ID is known.</returns>
		public static bool TryGetMethod(string id, out EraseMethod method)
		{
			if (string.Equals(id, Ids[EraseMethod.Random], StringComparison.Ordinal))
			{
				method = EraseMethod.Random;
				return true;
			}

			foreach (KeyValuePair<EraseMethod, string> entry in Ids)
			{
				if (string.Equals(entry.Value, id, StringComparison.Ordinal))
				{
					method = entry.Key;
					return true;
				}
			}

			method = EraseMethod.Zeros;
			return false;
		}

		/// <summary>Describes the passes of a method in order; an undefined method has none.</summary>
		/// <param name="method">The erase method.</param>
		/// <returns>The passes.</returns>
		public static List<RecordPass> GetPasses(EraseMethod method)
		{
			if (!EraseMethodInfo.IsDefined(method))
			{
				return new List<RecordPass>();
			}

			return EraseMethodFactory.CreateFillMethods(method, null).Select(ToPass).ToList();
		}

		/// <summary>Builds the method block of a record; the selected method and the reason are only written when the selection differs from the method used.</summary>
		/// <param name="effectiveMethod">The method that was used.</param>
		/// <param name="nistMethod">The NIST method it maps to.</param>
		/// <param name="selectedMethod">The method that was selected, if any.</param>
		/// <param name="overrideReason">Why the selection was overridden, if it was.</param>
		/// <returns>The method block.</returns>
		public static RecordMethod Describe(EraseMethod effectiveMethod, NistMethod nistMethod, EraseMethod? selectedMethod = null, RecordOverrideReason? overrideReason = null)
		{
			bool overridden = selectedMethod.HasValue && GetId(selectedMethod.Value) != GetId(effectiveMethod);

			return new RecordMethod
			{
				Id = GetId(effectiveMethod),
				SelectedId = overridden ? GetId(selectedMethod!.Value) : null,
				OverrideReason = overridden ? overrideReason : null,
				NistMethod = nistMethod,
				Technique = RecordTechnique.Overwrite,
				Passes = GetPasses(effectiveMethod)
			};
		}

		private static RecordPass ToPass(IFillMethod fill)
		{
			return fill switch
			{
				FillChar fillChar => new RecordPass { Pattern = RecordPassPattern.Fixed, Value = fillChar.FillByte.ToString("X2") },
				FillUserPattern userPattern => new RecordPass { Pattern = RecordPassPattern.Fixed, Value = Convert.ToHexString(userPattern.Pattern.Span) },
				FillRandom => new RecordPass { Pattern = RecordPassPattern.Random },
				_ => throw new NotSupportedException("Fill method " + fill.GetType().Name + " cannot be described in the erasure record.")
			};
		}

		private static readonly IReadOnlyDictionary<EraseMethod, string> Ids = new Dictionary<EraseMethod, string>
		{
			{ EraseMethod.Zeros, "Zeros1" },
			{ EraseMethod.Random, "Random1" },
			{ EraseMethod.Solid, "Random1" },
			{ EraseMethod.Nsa3, "Nsa3" },
			{ EraseMethod.Bsi, "Bsi6" },
			{ EraseMethod.Nsa7, "Nsa7" },
			{ EraseMethod.Gutmann, "Gutmann35" }
		};
	}
}
