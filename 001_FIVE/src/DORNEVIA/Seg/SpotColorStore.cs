/*
 * Gives each spot name a stable six-digit hex color and stores the name-to-color map as JSON at
 * DefaultPath. One lazily loaded, case-insensitive cache is shared by all callers under a single
 * lock. ColorForName reads it, gives any unseen name the next palette entry and writes the whole
 * map back, while SetAll replaces the map outright. Index-based lookups ignore the cache and wrap
 * around the fixed palette. Read and write failures are swallowed, so colors then last only in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Stores and resolves distinct spot colors, keyed by spot name.
    /// </summary>
    public static class SpotColorStore
    {
        /// <summary>
        /// Read only on the first load and on every save; changing it after the cache is filled
        /// does not reload, but later saves go to the new path.
        /// </summary>
        public static string DefaultPath { get; set; } = Path.Combine(Path.GetTempPath(), "FIVE_SpotColors.json");

        /// <summary>
        /// Bright primaries + max-saturation secondaries, ordered so the first
        /// eight are perceptually distinct for frequent detections 1–8.
        /// </summary>
        public static readonly (string Name, string Hex)[] Palette =
        {
            ("Yellow", "FFFF00"), ("Magenta", "FF00FF"), ("White", "FFFFFF"), ("Orange", "FF8C00"),
            ("Purple", "8000FF"), ("Red", "FF0000"), ("Green", "00FF00"), ("Blue", "0000FF"),
        };

        private static readonly string[] DefaultPalette = BuildHexPalette();

        private static string[] BuildHexPalette()
        {
            var pal = new string[Palette.Length];
            for (int i = 0; i < Palette.Length; i++)
                pal[i] = Palette[i].Hex;
            return pal;
        }

        public static string ColorForIndex(int index)
        {
            int n = Palette.Length;
            // Double modulo keeps negative indexes in range: index -1 with 8 colors gives (-1 + 8)
            // % 8 = 7, so Blue.
            int i = ((index % n) + n) % n;
            return Palette[i].Hex;
        }

        public static (byte R, byte G, byte B) RgbForIndex(int index)
        {
            string hex = ColorForIndex(index);
            return (Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16));
        }

        private static readonly object _lock = new();
        private static Dictionary<string, string>? _cache;

        /// <summary>
        /// Callers hold _lock. A missing, unreadable or malformed file leaves an empty map, which
        /// the next save writes over the file.
        /// </summary>
        private static Dictionary<string, string> LoadInternal()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(DefaultPath))
                {
                    string json = File.ReadAllText(DefaultPath);
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    // Rebuilt with a case-insensitive comparer; keys that differ only in case make
                    // this constructor throw, which falls into the empty-map path below.
                    _cache = loaded != null
                        ? new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            return _cache;
        }

        private static void SaveInternal(Dictionary<string, string> map)
        {
            try { File.WriteAllText(DefaultPath, JsonSerializer.Serialize(map)); }
            catch { /* ignore persistence errors */ }
        }

        /// <summary>Current name → hex assignments (for UI listing).</summary>
        public static IReadOnlyDictionary<string, string> Snapshot()
        {
            // Returns a copy, so callers cannot change the cache outside the lock.
            lock (_lock) return new Dictionary<string, string>(LoadInternal(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hex color for a spot name (6-hex, no '#'). A new name is assigned the
        /// next palette color, cycling through the palette.
        /// </summary>
        public static string ColorForName(string name)
        {
            string key = string.IsNullOrWhiteSpace(name) ? "Spot" : name.Trim();
            lock (_lock)
            {
                var map = LoadInternal();
                // A stored value that fails IsHex is treated as absent and gets a fresh palette
                // color.
                if (map.TryGetValue(key, out string? existing)
                    && IsHex(existing)) return Normalize(existing);
                // The color comes from how many names are already stored: with three names, a
                // fourth gets index 3, Orange, and the ninth wraps back to Yellow. A replaced
                // invalid entry counts toward this number.
                string hex = DefaultPalette[map.Count % DefaultPalette.Length];
                map[key] = hex;
                SaveInternal(map);
                return hex;
            }
        }

        public static (byte R, byte G, byte B) Rgb(string name)
        {
            string hex = Normalize(ColorForName(name));
            return (
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        public static void SetAll(IReadOnlyDictionary<string, string>? colors)
        {
            lock (_lock)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (colors != null)
                {
                    foreach (var kv in colors)
                    {
                        // Blank keys and non-hex values are dropped. Keys are trimmed, so a later
                        // key that matches an earlier one by case overwrites it.
                        if (!string.IsNullOrWhiteSpace(kv.Key) && IsHex(kv.Value))
                            map[kv.Key.Trim()] = Normalize(kv.Value);
                    }
                }
                _cache = map;
                SaveInternal(map);
            }
        }

        /// <summary>
        /// Checks that at least six characters remain and that the first six are hex digits.
        /// </summary>
        private static bool IsHex(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim().TrimStart('#');
            if (t.Length < 6) return false;
            for (int i = 0; i < 6; i++)
                if (!Uri.IsHexDigit(t[i])) return false;
            return true;
        }

        private static string Normalize(string? s)
        {
            s = (s ?? "").Trim().TrimStart('#');
            // Falls back to Yellow, the first palette color.
            if (s.Length < 6) return "FFFF00";
            return s.Substring(0, 6).ToUpperInvariant();
        }
    }
}
