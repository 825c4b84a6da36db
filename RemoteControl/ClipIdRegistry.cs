/*
 * Issues and tracks five-character clip IDs and maps each one to a tile GUID. Two case-insensitive
 * collections hold the state: _reserved holds every ID that is taken, and _clipIdToTileGuid links
 * assigned IDs to tiles. An ID enters by registering an existing pair, by reserving it without a
 * tile, or by random generation that retries until it misses the reserved set. Validation and
 * lookups trim and uppercase their input, so " abc23" and "ABC23" are the same ID.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BroadcastPlayout.RemoteControl
{
    /// <summary>
    /// Manages Clip IDs with mapping to tile GUIDs
    /// </summary>
    public sealed class ClipIdRegistry
    {
        /// <summary>
        /// AssignNew checks collisions against this set, not against the map, so IDs reserved
        /// without a tile are still never handed out again.
        /// </summary>
        private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Guid> _clipIdToTileGuid = new(StringComparer.OrdinalIgnoreCase);

        // Avoid confusing glyphs (0/O, 1/I). Digits start at 2 (exclude 0 and 1).
        private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// 31 symbols in 5 positions give 31^5 = 28,629,151 possible IDs.
        /// </summary>
        private const int IdLength = 5;

        public int ReservedCount => _reserved.Count;

        /// <summary>
        /// Checks a trimmed, uppercased copy: "abc23" passes, "ABCD" fails on length, and "ABC0D"
        /// fails because 0 is not in the alphabet.
        /// </summary>
        public bool IsValidClipId(string clipId)
        {
            if (string.IsNullOrWhiteSpace(clipId)) return false;
            clipId = clipId.Trim().ToUpperInvariant();
            if (clipId.Length != IdLength) return false;
            for (int i = 0; i < clipId.Length; i++)
            {
                if (Alphabet.IndexOf(clipId[i]) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// The same key always gives the same tile GUID, but each call still draws a new clip ID. A
        /// blank key gets a random one-off GUID string instead, so it never shares a tile with
        /// another call.
        /// </summary>
        public string AssignNewForKey(string stableKey)
        {
            if (string.IsNullOrWhiteSpace(stableKey))
                stableKey = Guid.NewGuid().ToString("N");

            // Derive a GUID from the key and treat it as a "tileGuid" target.
            Guid tileGuid = GuidFromString(stableKey);
            return AssignNew(tileGuid);
        }

        /// <summary>
        /// Invalid IDs are dropped without error. A valid ID becomes taken but gets no tile, so
        /// TryResolveTile will not find it.
        /// </summary>
        public void Reserve(string clipId)
        {
            clipId = clipId.Trim().ToUpperInvariant();
            if (!IsValidClipId(clipId)) return;
            _reserved.Add(clipId);
        }

        /// <summary>
        /// Returns false both for a malformed ID and for a well-formed ID with no tile mapping.
        /// </summary>
        public bool TryResolveTile(string clipId, out Guid tileGuid)
        {
            tileGuid = default;
            if (!IsValidClipId(clipId)) return false;
            return _clipIdToTileGuid.TryGetValue(clipId.Trim().ToUpperInvariant(), out tileGuid);
        }

        /// <summary>
        /// Unlike Reserve, this throws on an invalid ID. An ID that is already mapped is pointed at
        /// the new tile.
        /// </summary>
        public void RegisterExisting(Guid tileGuid, string clipId)
        {
            clipId = Normalize(clipId);
            if (!IsValidClipId(clipId))
                throw new ArgumentException("Invalid ClipID: " + clipId);

            _reserved.Add(clipId);
            _clipIdToTileGuid[clipId] = tileGuid;
        }

        /// <summary>
        /// Assign a new Clip ID for a tile that doesn't have one yet
        /// </summary>
        public string AssignNew(Guid tileGuid)
        {
            // Makes up to 100 draws, and each one is discarded only if it is already reserved.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string id = GenerateRandomId();
                if (_reserved.Contains(id)) continue;

                _reserved.Add(id);
                _clipIdToTileGuid[id] = tileGuid;
                return id;
            }
            throw new InvalidOperationException("Unable to generate unique Clip ID after many attempts.");
        }

        // ---------- helpers ----------

        private static string Normalize(string clipId)
            => clipId.Trim().ToUpperInvariant();

        /// <summary>
        /// Hashes the UTF-8 bytes of the key with SHA-256 and takes the first 16 of the 32 hash
        /// bytes as the GUID. The same key gives the same GUID in every run.
        /// </summary>
        private static Guid GuidFromString(string key)
        {
            // Deterministic 16 bytes from SHA256 (first 16 bytes)
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            Span<byte> guidBytes = stackalloc byte[16];
            bytes.AsSpan(0, 16).CopyTo(guidBytes);
            return new Guid(guidBytes);
        }

        private static string GenerateRandomId()
        {
            Span<byte> buf = stackalloc byte[IdLength];
            RandomNumberGenerator.Fill(buf);

            var sb = new StringBuilder(IdLength);
            for (int i = 0; i < IdLength; i++)
            {
                // Each random byte picks a symbol by its remainder modulo 31. For example, byte
                // 200 gives 200 % 31 = 14, which selects 'R'.
                int idx = buf[i] % Alphabet.Length;
                sb.Append(Alphabet[idx]);
            }
            return sb.ToString();
        }
    }
}
