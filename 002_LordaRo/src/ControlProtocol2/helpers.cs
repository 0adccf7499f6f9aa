namespace ControlProtocol2;

internal enum SlotKind
{
    First,
    FirstAlt,
    Second,
    SecondAlt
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

internal enum Level
{
    Default,
    DefaultAlt,
    Second,
    SecondAlt,
    Third,
    ThirdAlt,
    Fourth
}
