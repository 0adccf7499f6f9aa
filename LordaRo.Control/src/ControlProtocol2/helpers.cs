namespace ControlProtocol2;

/// <summary>
/// Where a decoder refused a body: its size, its JSON syntax, its shape (which keys and kinds), or
/// a value rule that only the full pass checks.
/// </summary>
internal enum RejectionLayer
{
    Size,
    Syntax,
    Shape,
    Semantic
}

/// <summary>
/// Text shown in place of withheld values.
/// </summary>
internal static class Labels
{
    internal const string Placeholder = "[redacted]";
}

internal enum PairKind
{
    Primary,
    PrimaryAlt,
    Secondary,
    SecondaryAlt
}

/// <summary>The kind of a parsed JSON value.</summary>
internal enum JsonKind
{
    Object,
    Array,
    String,
    Number,
    True,
    False,
    Null
}
