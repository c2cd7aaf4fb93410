using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    /// <summary>
    /// The resource manager of the generated resource classes (Properties.Resources, Properties.Strings):
    /// looks a string up for the UI culture set by <see cref="UICulture"/> and replaces the placeholders
    /// that <see cref="AppResourceManager"/> holds. The replacements are read at lookup time, since the
    /// classes are hooked up at module load, before any replacement exists.
    /// </summary>
    public class CustomResourceManager : ResourceManager
    {
        public CustomResourceManager(string baseName, Assembly assembly)
            : base(baseName, assembly)
        {
        }

        /// <summary>
        /// Gives every generated resource class of the assembly (a class with a static <c>resourceMan</c> field)
        /// a <see cref="CustomResourceManager"/> for the same resources. Called by the module initializer
        /// of each assembly carrying resources.
        /// </summary>
        public static void Install(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                FieldInfo field = type.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
                PropertyInfo property = type.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || property == null || field.FieldType != typeof(ResourceManager))
                    continue;

                // The generated getter creates the original manager; its base name is the manifest name of the resources.
                if (property.GetValue(null) is ResourceManager original && original is not CustomResourceManager)
                    field.SetValue(null, new CustomResourceManager(original.BaseName, assembly));
            }
        }

        public override string GetString(string name, CultureInfo culture)
        {
            string text = base.GetString(name, culture ?? CultureInfo.CurrentUICulture);
            return text == null ? null : AppResourceManager.Replace(text);
        }
    }
}
