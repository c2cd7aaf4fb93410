namespace MelsaRa.Shared.Lib.Base.Localization
{
    /// <summary>
    /// The placeholders of the resource strings (e.g. <c>#APPNAME#</c>) and their values for this application.
    /// Every string looked up through a <see cref="CustomResourceManager"/> gets them replaced.
    /// </summary>
    public class AppResourceManager
    {
        private static volatile KeyValuePair<string, string>[] _replacements = Array.Empty<KeyValuePair<string, string>>();

        /// <summary>The placeholders and their values; <see cref="Finish"/> ends the filling.</summary>
        public class ReplacementTexts
        {
            private readonly List<KeyValuePair<string, string>> _texts = new List<KeyValuePair<string, string>>();

            internal KeyValuePair<string, string>[] Texts { get; private set; }

            public void AddReplacement(string placeholder, string value)
            {
                if (Texts != null)
                    throw new InvalidOperationException("The replacement texts are finished.");
                _texts.Add(new KeyValuePair<string, string>(placeholder, value ?? string.Empty));
            }

            public void Finish()
            {
                Texts = _texts.ToArray();
            }
        }

        /// <summary>Makes the texts the placeholders of every lookup from now on.</summary>
        public void SetReplacements(ReplacementTexts texts)
        {
            if (texts.Texts == null)
                texts.Finish();
            _replacements = texts.Texts;
        }

        internal static string Replace(string text)
        {
            if (text.IndexOf('#') < 0)
                return text;
            foreach (KeyValuePair<string, string> replacement in _replacements)
                text = text.Replace(replacement.Key, replacement.Value, StringComparison.Ordinal);
            return text;
        }
    }
}
