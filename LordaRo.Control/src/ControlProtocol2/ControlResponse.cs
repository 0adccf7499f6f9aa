using LordaRo.Control;

namespace ControlProtocol2;

// --- Control channel --------------------------------------------------------

/// <summary>Control response. Exactly one of Result/Error is non-null, same RequestId.</summary>
internal sealed record ControlResponse(string RequestId, object? Result, ResponseCode? Error)
{
    /// <summary>
    /// Success depends only on Error, so a null Result still counts as Ok.
    /// </summary>
    public bool Ok => Error is null;
}
