/*
 * Builds portable references to model entities and later matches them against a list of
 * candidates. Create records an entity type, an optional feature name and an optional geometry
 * signature. Resolve scores each candidate dictionary against such a reference and reports
 * not_found, ambiguous or resolved. The signature is a shortened SHA-256 of the geometry after
 * Normalize, so equal geometry gives equal signatures whatever the key order or tiny numeric
 * noise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CymeNia.SolidWorks.Tool
{
    internal static class EntityReferenceCommands
    {
        /// <summary>
        /// A blank feature name is stored as null. With no geometry argument the signature stays
        /// null, so the signature rule in Resolve can never add points for this reference.
        /// </summary>
        public static object Create(Arguments args)
        {
            var entityType = RequiredEither(args, "entity_type", "entityType");
            var featureName = args.String("feature_name", args.String("featureName", null));
            object geometry = args.Value("geometry");
            var signature = geometry == null ? null : GeometrySignature(geometry);
            return new
            {
                command = "create-entity-reference",
                reference = new
                {
                    entityType,
                    featureName = string.IsNullOrWhiteSpace(featureName) ? null : featureName,
                    geometrySignature = signature
                }
            };
        }

        /// <summary>
        /// Each reference key is read under both its snake_case and camelCase spelling, so the
        /// camelCase reference object from Create resolves as is.
        /// </summary>
        public static object Resolve(Arguments args)
        {
            var reference = args.ObjectMap("reference");
            var candidates = args.ObjectList("candidates");
            var entityType = Convert.ToString(Value(reference, "entity_type", "entityType", string.Empty));
            var featureName = Convert.ToString(Value(reference, "feature_name", "featureName", null));
            var geometrySignature = Convert.ToString(Value(reference, "geometry_signature", "geometrySignature", null));
            var scored = new List<ScoredCandidate>();
            foreach (var candidate in candidates)
            {
                // Weights are type 4, name 3 and signature 5, so a full match scores 12. If one
                // candidate matches type and name (7) and another matches type and signature (9),
                // the second resolves alone with score 9.
                var score = 0;
                // Convert.ToString turns a missing or null value into an empty string. A reference
                // and a candidate that both lack an entity type therefore still match for 4
                // points.
                var candidateType = Convert.ToString(Value(candidate, "entity_type", "type", string.Empty));
                var candidateName = Convert.ToString(Value(candidate, "feature_name", "name", null));
                var candidateSignature = Convert.ToString(Value(candidate, "geometry_signature", "geometrySignature", null));
                if (string.Equals(candidateType, entityType, StringComparison.Ordinal)) score += 4;
                if (!string.IsNullOrWhiteSpace(featureName) && string.Equals(candidateName, featureName, StringComparison.Ordinal)) score += 3;
                // Signatures compare case-insensitively, while type and name must match exactly.
                if (!string.IsNullOrWhiteSpace(geometrySignature)
                    && string.Equals(candidateSignature, geometrySignature, StringComparison.OrdinalIgnoreCase)) score += 5;
                // Candidates with no matching field are dropped, not kept at zero.
                if (score > 0) scored.Add(new ScoredCandidate(score, candidate));
            }
            if (scored.Count == 0)
            {
                return new
                {
                    command = "resolve-entity-reference",
                    status = "not_found",
                    reference,
                    candidates = new object[0]
                };
            }
            var bestScore = scored.Max(item => item.Score);
            var best = scored.Where(item => item.Score == bestScore).Select(item => item.Candidate).ToList();
            // A tie at the top score, even between two candidates, is reported as ambiguous with
            // all tied candidates rather than picking one.
            if (best.Count != 1)
            {
                return new
                {
                    command = "resolve-entity-reference",
                    status = "ambiguous",
                    score = bestScore,
                    reference,
                    candidates = best
                };
            }
            return new
            {
                command = "resolve-entity-reference",
                status = "resolved",
                score = bestScore,
                reference,
                match = best[0]
            };
        }

        /// <summary>
        /// Serializes the normalized value to JSON, hashes its UTF-8 bytes with SHA-256 and keeps
        /// the first 24 lowercase hex characters, which are 12 of the 32 hash bytes.
        /// </summary>
        private static string GeometrySignature(object geometry)
        {
            var normalized = Normalize(geometry);
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(normalized);
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant().Substring(0, 24);
            }
        }

        /// <summary>
        /// Strings are tested before IEnumerable, since a string would otherwise split into
        /// characters. Dictionaries are tested before IEnumerable so they keep their keys. Keys
        /// land in an ordinal SortedDictionary, so the same map in any insertion order serializes
        /// identically. If two keys convert to the same string, the later one replaces the earlier.
        /// </summary>
        private static object Normalize(object value)
        {
            if (value == null || value is string || value is bool) return value;

            if (value is IDictionary<string, object> generic)
            {
                var result = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var entry in generic)
                    result[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = Normalize(entry.Value);
                return result;
            }
            if (value is IDictionary dictionary)
            {
                var result = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (DictionaryEntry entry in dictionary)
                    result[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = Normalize(entry.Value);
                return result;
            }
            if (value is IEnumerable enumerable) return enumerable.Cast<object>().Select(Normalize).ToArray();
            // Every numeric type becomes a double rounded to six decimals, so int 5 and double
            // 5.0000001 both normalize to 5.
            if (IsNumeric(value)) return Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture), 6);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool IsNumeric(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong ||
                value is float || value is double || value is decimal;
        }

        /// <summary>
        /// A key that is present but holds null returns null, not the default.
        /// </summary>
        private static object Value(IDictionary<string, object> map, string first, string second, object defaultValue)
        {
            object value;
            if (map.TryGetValue(first, out value) || map.TryGetValue(second, out value)) return value;
            return defaultValue;
        }

        /// <summary>
        /// A blank snake_case value counts as absent, and the camelCase key is then read through
        /// RequiredString.
        /// </summary>
        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            var value = args.String(snake, null);
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return args.RequiredString(camel);
        }

        /// <summary>
        /// Pairs a score with its candidate map, so the top score can be found and its candidates
        /// returned unchanged.
        /// </summary>
        private sealed class ScoredCandidate
        {
            public ScoredCandidate(int score, IDictionary<string, object> candidate)
            {
                Score = score;
                Candidate = candidate;
            }

            public int Score { get; private set; }
            public IDictionary<string, object> Candidate { get; private set; }
        }
    }
}
