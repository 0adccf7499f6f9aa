/*
 * Immutable tree node built by JsonParser. Kind decides which payload is set: Text for String and
 * Number, Members for Object, Items for Array, and none for True, False and Null.
 */
namespace ControlProtocol2;


internal sealed class JsonValue
{
     /// <summary>
     /// Private, so only the factories below create instances. The three literal kinds exist only
     /// as the shared singletons and can be compared by reference. Members and Items hold the
     /// passed collections themselves.
     /// </summary>
     private JsonValue(JsonKind kind, string? text = null,
               System.Collections.Generic.Dictionary<string, JsonValue>? members = null,
               System.Collections.Generic.List<JsonValue>? items = null)
     {
          Kind = kind; Text = text; Members = members; Items = items;
     }
     internal JsonKind Kind { get; }
     internal string? Text { get; }
     internal System.Collections.Generic.Dictionary<string, JsonValue>? Members { get; }
     internal System.Collections.Generic.List<JsonValue>? Items { get; }
     internal static JsonValue FromText(string value) => new(JsonKind.String, text: value);
     internal static JsonValue FromNumber(string value) => new(JsonKind.Number, text: value);
     internal static JsonValue FromObject(System.Collections.Generic.Dictionary<string, JsonValue> value) =>
          new(JsonKind.Object, members: value);
     internal static JsonValue FromArray(System.Collections.Generic.List<JsonValue> value) =>
          new(JsonKind.Array, items: value);
     internal static readonly JsonValue TrueValue = new(JsonKind.True);
     internal static readonly JsonValue FalseValue = new(JsonKind.False);
     internal static readonly JsonValue NullValue = new(JsonKind.Null);
}
