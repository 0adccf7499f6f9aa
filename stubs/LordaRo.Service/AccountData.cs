// Stand-in for the LordaRo Windows service (not the product): the accounts, exit regions and
// nodes it serves, read from a small data file.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordaRo.Service;

internal sealed class AccountData
{
    [JsonPropertyName("accounts")]
    public List<Account> Accounts { get; set; } = [];

    [JsonPropertyName("regions")]
    public List<Region> Regions { get; set; } = [];

    /// <summary>
    /// Issued tokens, held with the accounts, so a restarted service still accepts them.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, (Account Account, DateTime Expires)> Tokens { get; } = new(StringComparer.Ordinal);

    /// <summary>The file that keeps <see cref="Tokens"/> for the program's next run, if any.</summary>
    [JsonIgnore]
    public string? TokensPath { get; private set; }

    internal static AccountData Load(string path, string? tokensPath = null)
    {
        var data = JsonSerializer.Deserialize<AccountData>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("The accounts file is empty.");
        data.TokensPath = tokensPath;
        if (File.Exists(tokensPath))
        {
            foreach (var (token, held) in JsonSerializer.Deserialize<Dictionary<string, HeldToken>>(File.ReadAllBytes(tokensPath))!)
            {
                if (data.Accounts.Find(a => a.Uid == held.Uid) is { } account)
                {
                    data.Tokens[token] = (account, held.Expires);
                }
            }
        }
        return data;
    }

    internal void SaveTokens()
    {
        if (TokensPath is not null)
        {
            File.WriteAllBytes(TokensPath, JsonSerializer.SerializeToUtf8Bytes(
                Tokens.ToDictionary(t => t.Key, t => new HeldToken(t.Value.Account.Uid, t.Value.Expires))));
        }
    }

    internal sealed record HeldToken(string Uid, DateTime Expires);

    internal sealed class Account
    {
        [JsonPropertyName("uid")]
        public string Uid { get; set; } = "";

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        [JsonPropertyName("password")]
        public string Password { get; set; } = "";

        [JsonPropertyName("email_verified")]
        public bool EmailVerified { get; set; }

        [JsonPropertyName("device_limit")]
        public ulong DeviceLimit { get; set; } = 1;

        // Every account starts unpaid; only StandInService.GrantPlan changes these.
        [JsonIgnore]
        public string Plan { get; set; } = "none";

        [JsonIgnore]
        public DateTime PaidUntil { get; set; }

        [JsonIgnore]
        public bool Paid => Plan != "none" && PaidUntil > DateTime.UtcNow;
    }

    internal sealed class Region
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("nodes")]
        public List<Node> Nodes { get; set; } = [];
    }

    internal sealed class Node
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("available")]
        public bool Available { get; set; }
    }
}
