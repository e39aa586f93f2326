/*
 * Loads named texts once from the "text" data file into a static dictionary shared by every
 * TQTexts instance, and looks them up by name. The first constructed instance triggers loading.
 * Lookups uppercase and trim the name and keep only its last 16 characters, matching the
 * fixed-width stored names. The other members split or join looked-up texts.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace renbezo
{
    internal class TQTexts
    {
        private static readonly Dictionary<string, string> _Texts = new Dictionary<string, string>();
		private const int TEXT_NAME_LENGTH_LIMIT = 16;
		/// <summary>
		/// _Loaded is set before loading, so a load that throws is not retried by later instances.
		/// </summary>
		private static bool _Loaded = false;

        public TQTexts()
        {
            if (!_Loaded)
            {
                _Loaded = true;
                LoadTexts();
            }
        }
        
        public static void LoadTexts()
        {
            using (var file = TQData.GetFile("text"))
            using (var reader = new BinaryReader(file, Encoding.ASCII))
            {
                // Each index entry is 22 bytes: a 16-character name, an Int32 data offset and a
                // UInt16 length. The offset in the first entry, at byte 16, is where text data
                // begins, so it also marks the end of the index.
                file.Position = TEXT_NAME_LENGTH_LIMIT;
                int textsDataEndOffset = reader.ReadInt32();
                file.Position = 0;
                // A first offset of 220, for example, means entries are read while the position is
                // below 220, so ten entries.
                while (textsDataEndOffset > file.Position)
                {
                    string textName = new string(reader.ReadChars(TEXT_NAME_LENGTH_LIMIT)).Trim();
                    int textDataOffset = reader.ReadInt32();
                    int textLen = reader.ReadUInt16();
                    // The position is saved and restored so the loop resumes at the next index
                    // entry after jumping to the text data.
                    long prePosition = file.Position;
                    file.Position = textDataOffset;
                    string textData = new string(reader.ReadChars(textLen));
                    // Names are stored uppercased; a repeated name makes Dictionary.Add throw.
                    _Texts.Add(textName.ToUpperInvariant(), textData);
                    file.Position = prePosition;
                }
            }
        }

        public string this[string identifier]
        {
            get
            {
                identifier = identifier.ToUpperInvariant().Trim();
				// A 20-character identifier keeps only its last 16 characters; one of exactly 16
				// is kept whole either way.
				string key = identifier.Length < TEXT_NAME_LENGTH_LIMIT ? identifier : identifier[(identifier.Length - TEXT_NAME_LENGTH_LIMIT)..];
				if (_Texts.ContainsKey(key)) 
                    return _Texts[key];
                // Missing names return a visible placeholder instead of throwing.
                return "(Text not found: " + identifier + ")";
            }
        }

        public bool TextExists(string identifier)
        {
            identifier = identifier.ToUpperInvariant().Trim();
            string key = identifier.Length < TEXT_NAME_LENGTH_LIMIT ? identifier : identifier[(identifier.Length - TEXT_NAME_LENGTH_LIMIT)..];
            return _Texts.ContainsKey(key);
        }

        /// <summary>
        /// Lines are split on '\n' only.
        /// </summary>
        public string[] GetAsLines(string identifier) => this[identifier].Split('\n');

        public string GetCombination(params string[] identifiers)
        {
            var buffer = new StringBuilder();
            for (int i = 0; i < identifiers.Length; i++)
                buffer.Append(this[identifiers[i]]);
            return buffer.ToString();
        }

        public string[] GetCombinationAsLines(params string[] identifiers)
        {
            return GetCombination(identifiers).Split('\n');
        }
    }
}
