// Stand-in for the game's API, not the game: translations and string helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        private static readonly Dictionary<string, string> _entries = new();

        internal static void Load(string domain, string file)
        {
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                _entries[domain + ":" + key] = value;
        }

        /// <summary>The translation of "domain:key" (domain "game" when none is given) formatted with args, else the key.</summary>
        public static string Get(string key, params object[] args)
        {
            string full = key.Contains(':') ? key : "game:" + key;
            return _entries.TryGetValue(full, out string value) ? string.Format(value, args) : key;
        }
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static bool EndsWithOrdinal(this string text, string value) => text.EndsWith(value, StringComparison.Ordinal);
    }
}
