/*
 * Supplies values taken from the attributes of the assembly holding the Strings resources, the
 * user's Documents folder and shared globals, plus tables keyed by erase method. TMethod reads its
 * description from MethodBriefDescriptions and its pass count from MethodCycles, and builds its
 * display text from MethodTranslations. The translation and cycle tables are rebuilt on every
 * read. Brief descriptions and the maximum-action count are cached in public settable statics
 * after the first read, and assigning null to either makes the next read rebuild or recompute it.
 */
using System.Reflection;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Utilities;

public class Constants
{
    /// <summary>
    /// Maximum number of actions possible one time.
    /// </summary>
    public static int? _maxActionPossibleOneTime { get; set; } = null;


    public static int DISKID_NOT_DEFINED { get; set; } = -1;

    /// <summary>
    /// Constant that defines the path to SafeErase's Documents Folder.
    /// </summary>
    public static string? PathToSafeErasesMyDocumentsFolder
    {
        get
        {
            // The two parts are joined with no separator added, so any path separator has to come
            // from SharedGlobals.MyDocumentsSubfolder itself.
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                + SharedGlobals.MyDocumentsSubfolder;
        }
    }

    /// <summary>
    /// Gets the assembly file version of SafeErase
    /// </summary>
    public static string AssemblyFileVersion
    {
        get
        {
            // Reads from the assembly that holds the Strings resources, and only the first
            // file-version attribute found is used.
            object[] fileversionAttribute = Assembly.GetAssembly(
                typeof(Resources.Properties.Strings)
            )
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            AssemblyFileVersionAttribute? assemblyFileVersionAttribute = null;
            if (fileversionAttribute.Length > 0)
                assemblyFileVersionAttribute = fileversionAttribute[0] as AssemblyFileVersionAttribute;

            // With no file-version attribute, new Version(1, 0) gives "1.0".
            if (assemblyFileVersionAttribute != null)
                return assemblyFileVersionAttribute.Version;
            else
                return new Version(1, 0).ToString();
        }
    }

    /// <summary>
    /// Gets the registry path where program settings are saved
    /// </summary>
    public static string PublisherRegistryPath
    {
        get
        {
            AssemblyProductAttribute? assemblyProductAttribute = (AssemblyProductAttribute?)
                Attribute.GetCustomAttribute(
                    Assembly.GetAssembly(typeof(Resources.Properties.Strings)),
                    typeof(AssemblyProductAttribute),
                    false
                );
            // If the assembly has no product attribute, the argument is null, which string.Format
            // writes into the template as an empty string.
            return string.Format(
                SharedGlobals.PublisherRegistryPath,
                assemblyProductAttribute?.Product
            );
        }
    }

    /// <summary>
    /// Gets the major assembly version of SafeErase.
    /// </summary>
    public static uint MajorAssemblyVersion
    {
        get
        {
            object[] fileversionAttribute = Assembly.GetAssembly(
                typeof(Resources.Properties.Strings)
            )
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            AssemblyFileVersionAttribute? assemblyFileVersionAttribute = null;
            if (fileversionAttribute.Length > 0)
                assemblyFileVersionAttribute = fileversionAttribute[0] as AssemblyFileVersionAttribute;

            if (assemblyFileVersionAttribute != null)
            {
                string[] versionNr = assemblyFileVersionAttribute.Version.Split('.');
                if (versionNr.Length > 1)
                {
                    // Convert.ToUInt16 throws FormatException for a non-numeric first part and
                    // OverflowException above 65535, and this getter catches neither.
                    return Convert.ToUInt16(versionNr[0]);
                }
            }
            return 1;
        }
    }


    /// <summary>
    /// Holds one erase method's brief description, pass count and help id for display, and switches
    /// its name to the solid-erase text when IsSolidErase is set.
    /// </summary>
    public struct TMethod
    {
        /// <summary>
        /// Kurze schlagende Beschreibung der Standardisierungsmethode (Falls vorhanden)
        /// </summary>
        public readonly string Description;

        /// <summary>
        /// Enum des Tasktyps (EraseMethod)
        /// </summary>
        public readonly EraseMethod Method;

        /// <summary>
        /// Id der Hilfebeschreibung
        /// </summary>
        public readonly int HelpId;

        /// <summary>
        /// Anzahl der Durchgänge
        /// </summary>
        public readonly int Cycles;

        /// <summary>
        /// Gets a value indicating whether this instance is solid erase.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is solid erase; otherwise, <c>false</c>.
        /// </value>
        public bool IsSolidErase { get; set; }

        public TMethod(EraseMethod method)
        {
            // Both lookups throw KeyNotFoundException for a method missing from their table, and
            // the description comes from the cached table, so it is the text read when that table
            // was first built.
            Description = Constants.MethodBriefDescriptions[method];
            Method = method;
            // Every method gets the same help id, and IsSolidErase is not set here, so it starts
            // false.
            HelpId = 11;
            Cycles = Constants.MethodCycles[method];
        }

        /// <summary>
        /// Translated Text for the erase method.
        /// </summary>
        public readonly string Name
        {
            get
            {
                // IsSolidErase overrides the method's own translation even when Method is not
                // EraseMethod.Solid.
                if (!this.IsSolidErase)
                    return Constants.MethodTranslations[Method];
                else
                    return Strings.Method_SolidErase;
            }
        }

        /// <summary>
        /// Cycle count converted into language dependent text.
        /// </summary>
        public readonly string CyclesText
        {
            get { return Cycles.ToString(); }
        }

        public override readonly string ToString()
        {
            // For example, Gutmann with 35 cycles formats Cycles_Template_N with 35, while Zeros
            // with 1 cycle uses Cycles_Template_1, and the result is appended after a single
            // space.
            return Name
                + " "
                + string.Format(
                    Cycles > 1 ? Strings.Cycles_Template_N : Strings.Cycles_Template_1,
                    Cycles
                );
        }
    }


    public static Dictionary<EraseMethod, string> MethodTranslations
    {
        get
        {
            // A new dictionary is built on each read, so every access picks up the resource
            // strings in effect at that moment.
            return new Dictionary<EraseMethod, string>
            {
                {
                    EraseMethod.Zeros,
                    Strings.OverwriteWithZeros
                },
                {
                    EraseMethod.Random,
                    Strings.Method_NistClear
                },
                {
                    EraseMethod.Nsa3,
                    LegacyName(Strings.Method_Dod)
                },
                {
                    EraseMethod.Bsi,
                    LegacyName(Strings.Method_BsiPrevious)
                },
                {
                    EraseMethod.Nsa7,
                    LegacyName(Strings.Method_DodEce)
                },
                {
                    EraseMethod.Gutmann,
                    LegacyName(Strings.Method_Gutmann)
                },
                {
                    EraseMethod.Solid,
                    Strings.Method_SolidErase
                }
            };
        }
    }

    /// <summary>
    /// Marks a standardised-method name as a legacy name.
    /// </summary>
    public static string LegacyName(string name)
    {
        // The name is placed into the Method_LegacyName template, and the translations of Nsa3,
        // Bsi, Nsa7 and Gutmann pass through here.
        return string.Format(Strings.Method_LegacyName, name);
    }


    public static string ProductName
    {
        get { return SharedGlobals.ApplicationName; }
    }

    public static Dictionary<EraseMethod, int> MethodCycles
    {
        get
        {
            // Any count above 1 makes TMethod.ToString use the plural template, so that template
            // applies to Nsa3, Bsi, Nsa7 and Gutmann.
            return new Dictionary<EraseMethod, int>
            {
                { EraseMethod.Zeros, 1 },
                { EraseMethod.Random, 1 },
                { EraseMethod.Nsa3, 3 },
                { EraseMethod.Bsi, 6 },
                { EraseMethod.Nsa7, 7 },
                { EraseMethod.Gutmann, 35 },
                { EraseMethod.Solid, 1 },
            };
        }
    }

    public static Dictionary<EraseMethod, string>? _methodBriefDescriptions { get; set; } = null;

    /// <summary>
    /// Kurze schlagende Beschreibung der Standardisierungsmethode (Falls vorhanden)
    /// </summary>
    public static Dictionary<EraseMethod, string> MethodBriefDescriptions
    {
        get
        {
            // Once built, this table is returned as is, and a dictionary assigned through the
            // public setter replaces it for every later reader.
            if (_methodBriefDescriptions != null)
                return _methodBriefDescriptions;

            _methodBriefDescriptions = new Dictionary<EraseMethod, string>
            {
                {
                    EraseMethod.Zeros,
                    Strings.OverwriteWithZerosBriefDescription
                },
                {
                    EraseMethod.Random,
                    Strings.Method_NistClear_Description
                },
                {
                    EraseMethod.Nsa3,
                    Strings.Method_Dod_Description
                },
                {
                    EraseMethod.Bsi,
                    Strings.Method_BsiPrevious_Description
                },
                {
                    EraseMethod.Nsa7,
                    Strings.Method_DodEce_Description
                },
                {
                    EraseMethod.Gutmann,
                    Strings.Method_Gutmann_Description
                },
                {
                    EraseMethod.Solid,
                    Strings.UseSolidHint
                }
            };
            return _methodBriefDescriptions;
        }
    }

    public static int GetMaxActionPossibleOneTime()
    {
        // A cached value is returned without running the code below.
        if (_maxActionPossibleOneTime != null)
            return (int)_maxActionPossibleOneTime;

        try
        {
            // Both the normal path and the exception path store 1, so the result is 1 unless the
            // property was assigned another value first.
            _maxActionPossibleOneTime = 1;

        }
        catch (Exception ex)
        {
            _maxActionPossibleOneTime = 1;
            Helper.LogException(ex);
        }
        return (int)_maxActionPossibleOneTime;
    }

}
