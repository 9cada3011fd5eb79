/*
 * Translates label keys such as Chart.AxisX into the text of a language, read once from the
 * Translations.txt resource (language, key and text, tab separated). An unknown key or language
 * leaves the text as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Translate
{
    public class Translate
    {
        private static readonly Translate instance = new Translate();
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public static Translate Instance { get { return instance; } }

        private Translate()
        {
            using (Stream stream = typeof(Translate).Assembly.GetManifestResourceStream("Translate.Translations.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 3)
                        texts[fields[0] + "\t" + fields[1]] = fields[2];
                }
            }
        }

        /// <summary>
        /// Replaces key with its text in the given language, when one is known.
        /// </summary>
        public void Value(ref string key, string language)
        {
            string text;
            if (texts.TryGetValue(language + "\t" + key, out text))
                key = text;
        }
    }
}
