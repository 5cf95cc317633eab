using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace dalsaNo.Helpers
{
    public static class BrandCatalog
    {
        // Canonical brand list. Keep this list curated to brands that
        // represent genuinely distinct products rather than every bit of text
        // that happens to appear on a label, so that fuzzy import matching
        // doesn't latch onto generic words as if they were brand names.
        public static readonly string[] Names = new[]
        {
            "OPI",
            "DND",
            "SNS",
            "CND",
            "Gelish",
            "Voesh",
            "iGel",
            "Chisel",
            "NuRevolution",
            "NotPolish",
            "Cre8tion",
            "Essie",
            "IBD",
            "Kiara Sky",
            "Aprés",
            "WaveGel",
            "Bare Soak",
            "LaPalm",
            "Posh",
            "ANC",
            "Young Nails",
            "Light Elegance",
            "Akzentz",
            "Valentino",
            "Entity",
            "Orly",
            "China Glaze",
            "Morgan Taylor",
            "Artistic",
            "LeChat",
            "NexGen",
            "Cuccio",
            "Bio Seaweed",
            "Dadi'Oil"
        };

        private static readonly Dictionary<string, string> ByKey = BuildKeys();
        /// <summary>
        /// Keys are ordered longest first so that a longer brand wins over a shorter one it
        /// contains.
        /// </summary>
        private static readonly (string Key, string Canonical)[] LongestFirst =
            ByKey.Select(p => (p.Key, p.Value)).OrderByDescending(p => p.Key.Length).ToArray();

        /// <summary>
        /// Returns null for null or blank input. Text that is not a known brand comes back trimmed
        /// as it was, not null.
        /// </summary>
        public static string Canonical(string brand)
        {
            var raw = (brand ?? string.Empty).Trim();
            if (raw.Length == 0)
                return null;

            return ByKey.TryGetValue(Compact(raw), out var canonical)
                ? canonical
                : raw;
        }

        /// <summary>
        /// Compares stored data with the currently selected ComboBox item
        /// by their canonical brand names.
        /// </summary>
        public static bool Same(string stored, string selected)
        {
            // Two blank values never count as the same brand.
            var a = Canonical(stored);
            var b = Canonical(selected);
            return a != null && b != null
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the canonical brand only when the whole value is itself a
        /// catalog entry, so descriptive comments do not overwrite vendor.
        /// </summary>
        public static string KnownName(string text)
        {
            var raw = (text ?? string.Empty).Trim();
            // Single-character input is refused before lookup. Unlike Canonical, an unknown brand
            // gives null here.
            if (raw.Length < 2)
                return null;

            return ByKey.TryGetValue(Compact(raw), out var canonical)
                ? canonical
                : null;
        }

        public static string FromProduct(
            string name, string sku = null, string alias = null, string vendor = null)
        {
            // Fields are tried in the order name, alias, sku, vendor, and the first one with a
            // brand wins.
            return FromText(name) ?? FromText(alias) ?? FromText(sku) ?? FromText(vendor);
        }

        public static string FromText(string text)
        {
            var raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0)
                return null;

            var compact = Compact(raw);

            // Prefer product/trademark prefixes like OPI-Red, Sns-...,
            // Bareit..., and KiaraSky-... before a word boundary match.
            foreach (var item in LongestFirst)
            {
                // Keys shorter than 3 characters are skipped in both passes, so no key under 3
                // characters can match by text.
                if (item.Key.Length < 3)
                    continue;

                // The prefix pass checks both raw text and compacted text. This lets "Kiara-Sky
                // Red" match through "kiarasky" even though the punctuation differs.
                if (raw.StartsWith(item.Canonical, StringComparison.OrdinalIgnoreCase)
                    || compact.StartsWith(item.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Canonical;
                }
            }

            // Then a whole-word match, longest known brand first.
            foreach (var item in LongestFirst)
            {
                if (item.Key.Length < 3)
                    continue;

                // Both forms are tried. A regex word boundary on the raw text catches spaced
                // names, while HasToken on the compacted text catches names whose separators were
                // removed.
                if (Regex.IsMatch(
                        raw,
                        $@"\b{Regex.Escape(item.Canonical)}\b",
                        RegexOptions.IgnoreCase)
                    || HasToken(compact, item.Key))
                {
                    return item.Canonical;
                }
            }

            return null;
        }

        /// <summary>
        /// Boundary-aware instead of raw Contains: a key embedded inside a
        /// longer word does not count as a match.
        /// </summary>
        private static bool HasToken(string compact, string key)
        {
            var lower = key.ToLowerInvariant();
            var start = 0;

            while (start <= compact.Length - lower.Length)
            {
                var i = compact.IndexOf(lower, start, StringComparison.Ordinal);
                if (i < 0)
                    return false;

                // Only letters count as a boundary breach, so digits or symbols next to a key
                // still allow a match.
                var prevLetter = i > 0 && char.IsLetter(compact[i - 1]);
                var end = i + lower.Length;
                var nextLetter = end < compact.Length && char.IsLetter(compact[end]);
                if (!prevLetter && !nextLetter)
                    return true;

                // After a failed boundary check the search moves on by one character, so
                // overlapping occurrences are still examined.
                start = i + 1;
            }

            return false;
        }

        private static Dictionary<string, string> BuildKeys()
        {
            // The lookup ignores case, and each name is stored both compacted and as written.
            // Later aliases overwrite earlier entries that have the same key.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var name in Names)
            {
                dict[Compact(name)] = name;
                dict[name] = name;
            }

            // Common short/legacy spellings that map to a canonical catalog entry.
            dict["kiara"] = "Kiara Sky";
            dict["kiarasky"] = "Kiara Sky";
            dict["apres"] = "Aprés";
            dict["wavegel"] = "WaveGel";
            dict["nurevolution"] = "NuRevolution";
            dict["notpolish"] = "NotPolish";
            dict["igel"] = "iGel";
            // The bare key "bare" maps any standalone "bare" to Bare Soak.
            dict["bare"] = "Bare Soak";
            dict["baresoaking"] = "Bare Soak";
            dict["lapalm"] = "LaPalm";
            dict["youngnails"] = "Young Nails";
            dict["lightelegance"] = "Light Elegance";
            dict["chinaglaze"] = "China Glaze";
            dict["morgantaylor"] = "Morgan Taylor";
            dict["bioseaweed"] = "Bio Seaweed";
            dict["dadioil"] = "Dadi'Oil";

            return dict;
        }

        private static string Compact(string value)
        {
            // Removes whitespace, dots, both apostrophe forms and hyphens, then lowercases. For
            // example, "Dadi'Oil" becomes "dadioil".
            return Regex.Replace(value, @"[\s\.'’\-]+", string.Empty).ToLowerInvariant();
        }
    }
}
