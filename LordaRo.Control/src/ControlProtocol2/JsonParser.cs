/*
 * Parses a complete UTF-8 buffer into a JsonValue tree. TryParse checks the encoding, moves onto
 * the first token and hands it to the recursive ParseValue, then requires that no further token
 * remains. ParseValue returns null on any rejection, and TryParse reports that as false.
 */
using System.Text.Json;


namespace ControlProtocol2;


// One-shot bounded reader. Duplicate keys, comments, trailing commas,
// invalid UTF-8, or nesting deeper than MaxDepth all reject.
internal static class JsonParser
{
     /// <summary>
     /// Depth limit counted by ParseValue. The reader's own MaxDepth below is higher, so this
     /// constant is the one that rejects first. Example: in [[1]] the number sits at depth 2.
     /// </summary>
     internal const int MaxDepth = 16;
     private static readonly JsonReaderOptions readerOptions = new()
     {
          CommentHandling = JsonCommentHandling.Disallow,
          AllowTrailingCommas = false,
          MaxDepth = 64,
     };


     internal static bool TryParse(
          System.ReadOnlySpan<byte> utf8, out JsonValue value)
     {
          // On failure value stays null despite the non-nullable type, so callers must check the
          // return value before using it.
          value = null!;
          if (!System.Text.Unicode.Utf8.IsValid(utf8)) return false;
          Utf8JsonReader reader = new(utf8, readerOptions);
          try
          {
               // Read moves the reader onto the first token, and ParseValue converts whatever
               // token is current.
               if (!reader.Read()) return false;
               JsonValue? parsed = ParseValue(ref reader, 0);
               // A second successful Read means a token follows the root value, as in "1 2", which
               // is rejected. Trailing whitespace produces no token.
               if (parsed is null || reader.Read()) return false;
               value = parsed;
               return true;
          }
          // Never expose JsonException.Message to a daemon-controlled caller.
          catch (JsonException) { return false; }
          catch (System.InvalidOperationException) { return false; }
     }


     /// <summary>
     /// On success the reader is left on the value's last token, either the scalar itself or the
     /// closing bracket. That is why both loops call Read before handling each member or item.
     /// </summary>
     private static JsonValue? ParseValue(ref Utf8JsonReader reader, int depth)
     {
          // Root is depth 0; containers nested deeper than MaxDepth are rejected.
          if (depth > MaxDepth) return null;
          switch (reader.TokenType)
          {
               case JsonTokenType.StartObject:
                    System.Collections.Generic.Dictionary<string, JsonValue> members =
                         new(System.StringComparer.Ordinal);
                    while (true)
                    {
                         if (!reader.Read()) return null;
                         if (reader.TokenType == JsonTokenType.EndObject)
                              return JsonValue.FromObject(members);
                         if (reader.TokenType != JsonTokenType.PropertyName) return null;
                         string? name = reader.GetString();
                         if (name is null || members.ContainsKey(name) ||
                             !reader.Read()) return null;
                         JsonValue? child = ParseValue(ref reader, depth + 1);
                         if (child is null) return null;
                         members.Add(name, child);
                    }
               case JsonTokenType.StartArray:
                    System.Collections.Generic.List<JsonValue> items = [];
                    while (true)
                    {
                         if (!reader.Read()) return null;
                         if (reader.TokenType == JsonTokenType.EndArray)
                              return JsonValue.FromArray(items);
                         JsonValue? child = ParseValue(ref reader, depth + 1);
                         if (child is null) return null;
                         items.Add(child);
                    }
               case JsonTokenType.String:
                    string? text = reader.GetString();
                    return text is null ? null : JsonValue.FromText(text);
               case JsonTokenType.Number:
                    // Preserve the original lexical token so distinct JSON
                    // numbers cannot collapse before the schema decides.
                    return JsonValue.FromNumber(System.Text.Encoding.ASCII.GetString(
                         reader.ValueSpan));
               case JsonTokenType.True: return JsonValue.TrueValue;
               case JsonTokenType.False: return JsonValue.FalseValue;
               case JsonTokenType.Null: return JsonValue.NullValue;
               default: return null;
          }
     }
}
