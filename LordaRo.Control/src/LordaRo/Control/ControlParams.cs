namespace LordaRo.Control;

// Sealed, value-equal request parameter sets.
/// <summary>Base for every request parameter set; closed to this assembly.</summary>
public abstract record RequestParams
{
    /// <summary>
    /// The private protected constructor stops types outside this assembly from deriving.
    /// </summary>
    private protected RequestParams()
    {
    }
}

/// <summary>Parameter set for methods that take none.</summary>
public sealed record EmptyParams : RequestParams
{
    /// <summary>
    /// Records compare by value, so this shared instance equals any other EmptyParams.
    /// </summary>
    public static EmptyParams Instance { get; } = new();
}

public sealed record PasswordLoginParams(string Username, SecretString Password) : RequestParams
{
    // Never print the credentials.
    public override string ToString() => "PasswordLoginParams { [redacted] }";
}

public sealed record TokenLoginParams(AccountToken Token) : RequestParams
{
    /// <summary>
    /// The token is kept out of logs for the same reason.
    /// </summary>
    public override string ToString() => "TokenLoginParams { [redacted] }";
}

public sealed record ListNodesParams(string RegionId) : RequestParams;

/// <summary>
/// ExpectedGeneration appears to be checked by the service, which can reply stale_generation.
/// </summary>
public sealed record ConnectParams(string InstanceId, ulong ExpectedGeneration,
    string GameId, string GameRegionId, string NodeId) : RequestParams;

public sealed record StartEmailVerificationParams(string Purpose, string Email, string Username,
    SecretString Password, SecretString CaptchaToken, string Locale) : RequestParams
{
    // Never print the credentials.
    public override string ToString() => "StartEmailVerificationParams { [redacted] }";
}

public sealed record ConfirmEmailVerificationParams(AccountToken ChallengeId, SecretString Code,
    SecretString Password) : RequestParams
{
    // Never print the credentials.
    public override string ToString() => "ConfirmEmailVerificationParams { [redacted] }";
}
