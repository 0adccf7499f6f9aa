/*
 * Keeps the user's favorites and per-game region choices in a private file, and loads reference
 * artwork listed in an embedded index. Load and Save both pass preferences through Sanitize
 * against the current catalog, so unknown game ids and unselectable regions are dropped on the way
 * in and out. LoadArtwork reads the index and accepts only files whose size and SHA-256 match it,
 * within per-file, count and total-size caps. Expected failures return empty preferences, a false
 * save, or artwork with the failing entry left out. If the index itself fails, no artwork is
 * returned at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LordaRo.Control;

namespace LordaRo
{
    /// <summary>
    /// Serialized shape of library.dat. Sanitize replaces both collections, so a null read from
    /// JSON is tolerated.
    /// </summary>
    internal sealed class Preferences
    {
        [JsonPropertyName("favorites")]
        public HashSet<string> Favorites { get; set; } = new();

        /// <summary>Preferred region by catalog game identifier.</summary>
        [JsonPropertyName("regions")]
        public Dictionary<string, string> Regions { get; set; } = new();
    }

    /// <summary>
    /// Locally stored favorites and preferred regions, and bundled artwork
    /// verified against the embedded index.
    /// </summary>
    internal static class LocalLibrary
    {
        /// <summary>
        /// 64 KiB cap on the serialized JSON. It is passed as the read limit and checked before
        /// Save writes.
        /// </summary>
        private const int PreferenceLimit = 65536;
        internal const string ArtworkIndexResource = "LordaRo.ArtworkIndex.json";
        private static readonly string PreferencePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordaRo", "library.dat");

        public static Preferences Load(IReadOnlyList<Game> games)
        {
            try{
                // The .json path next to library.dat is passed as the legacy source alongside the
                // .dat target.
                ReadOnlySpan<byte> bytes = PrivateUserFile.ReadOrMigrate(PreferencePath,
                    Path.ChangeExtension(PreferencePath, ".json"), "library",
                    PreferenceLimit);
                // MaxDepth 8 bounds nesting. The expected shape needs only two levels: the root
                // object and its collections.
                var options = new JsonSerializerOptions { MaxDepth = 8 };
                return Sanitize(JsonSerializer.Deserialize<Preferences>(bytes, options) ?? new(), games);
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or JsonException or ArgumentException
                or CryptographicException or InvalidDataException) { return new(); }
        }

        internal static Preferences Sanitize(Preferences preferences, IReadOnlyList<Game> games)
        {
            // Game ids must be unique, because a duplicate makes ToDictionary throw
            // ArgumentException, which Load's filter catches. A region entry survives only when
            // its game is known and available and the stored value is the id of one of that game's
            // selectable regions. Favorites need only a known game, so an unavailable favorite
            // keeps its star but loses its region.
            var known = games.ToDictionary(game => game.Id);
            return new Preferences
            {
                Favorites = (preferences.Favorites ?? new()).Where(known.ContainsKey).ToHashSet(),
                Regions = (preferences.Regions ?? new()).Where(pair =>
                        known.TryGetValue(pair.Key, out Game? game) && game.Available &&
                        game.Regions.Any(region => region.Id == pair.Value && region.Selectable))
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
            };
        }

        public static bool Save(Preferences preferences, IReadOnlyList<Game> games)
        {
            try{
                // Sanitizing before serialization keeps stale ids out of the file even when the
                // caller's copy still holds them.
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Sanitize(preferences, games));
                if (bytes.Length > PreferenceLimit)
                {
                    return false;
                }
                PrivateUserFile.Write(PreferencePath, "library", bytes, true);
                return true;
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or CryptographicException) { return false; }
        }

        public static Dictionary<string, byte[]> LoadArtwork(IReadOnlyList<Game> games)
        {
            var artwork = new Dictionary<string, byte[]>();
            // A missing property or a wrong JSON value type on the index or on any asset escapes
            // to the outer catch, which clears everything loaded so far.
            try
            {
                string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Games");
                using Stream? stream = typeof(LocalLibrary).Assembly
                    .GetManifestResourceStream(ArtworkIndexResource);
                if (stream is null) { return artwork; }
                // The embedded index is capped at 1 MiB and must declare schema_version 1, or no
                // artwork is returned.
                byte[] indexBytes = ReadBounded(stream, 1024 * 1024);
                using var index = JsonDocument.Parse(indexBytes,
                    new JsonDocumentOptions { MaxDepth = 8 });
                if (index.RootElement.GetProperty("schema_version").GetInt32() != 1)
                {
                    return artwork;
                }
                // Only catalog entries of kind "title" can receive artwork.
                var knownTitles = games.Where(game => game.ItemKind == "title")
                    .Select(game => game.Id).ToHashSet();
                var assets = index.RootElement.GetProperty("assets");
                // More than 1024 entries rejects the whole index.
                if (assets.GetArrayLength() > 1024) { return artwork; }
                long total = 0;
                foreach (JsonElement asset in assets.EnumerateArray())
                {
                    string game = asset.GetProperty("game_id").GetString() ?? "";
                    string file = asset.GetProperty("file").GetString() ?? "";
                    string expected = asset.GetProperty("sha256").GetString() ?? "";
                    // An entry is skipped when its game is not a known title or already has
                    // accepted artwork, or when usage is not reference_preview. It is also skipped
                    // when the file is not a plain name of at most 128 characters ending in .jpg,
                    // .jpeg or .png, or when the hash is not 64 hex digits. The leading letter or
                    // digit and the absence of separators keep the path inside the Games folder.
                    if (!knownTitles.Contains(game) || artwork.ContainsKey(game) ||
                        asset.GetProperty("usage").GetString() != "reference_preview" ||
                        !Regex.IsMatch(file, @"\A[A-Za-z0-9][A-Za-z0-9._-]*\.(jpg|jpeg|png)\z",
                            RegexOptions.IgnoreCase) ||
                        file.Length > 128 ||
                        !Regex.IsMatch(expected, @"\A[0-9a-fA-F]{64}\z")) { continue; }

                    string path = Path.Combine(folder, file);
                    try
                    {
                        byte[] bytes = ReadBounded(path, 4 * 1024 * 1024);
                        // Both the byte count and the SHA-256 must match the index, with hex case
                        // ignored. Reads over 4 MiB throw InvalidDataException, which skips only
                        // this asset.
                        if (bytes.Length != asset.GetProperty("bytes").GetInt64() ||
                            !Convert.ToHexString(SHA256.HashData(bytes))
                                .Equals(expected, StringComparison.OrdinalIgnoreCase)) { continue; }
                        // An image that would push the total past 30 MiB is skipped, but a smaller
                        // later image may still fit.
                        if (total + bytes.Length > 30 * 1024 * 1024) { continue; }
                        artwork[game] = bytes;
                        total += bytes.Length;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (InvalidDataException) { }
                }
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or KeyNotFoundException or FormatException or
                InvalidDataException)
            { artwork.Clear(); }
            return artwork;
        }

        private static byte[] ReadBounded(string path, int limit)
        {
            using FileStream stream = File.OpenRead(path);
            return ReadBounded(stream, limit);
        }

        /// <summary>
        /// The upfront Length check rejects oversize input before reading. The running check also
        /// stops a stream that yields more than its reported length. Exactly limit bytes is
        /// accepted.
        /// </summary>
        private static byte[] ReadBounded(Stream stream, int limit)
        {
            if (stream.Length > limit) { throw new InvalidDataException(); }
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > limit) { throw new InvalidDataException(); }
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }
}
