using System.Text;
using System.Text.Json;
using LordaRo.AppModel;

namespace LordaRo;

/// <summary>
/// The account service's game catalog over HTTPS: the list of games, and the region chosen for a
/// game.
/// </summary>
internal sealed class CatalogClient
{
    private const int Limit = 1024 * 1024;
    private readonly HttpClient http;

    public CatalogClient() : this(new Uri("https://account.example/"))
    {
    }

    internal CatalogClient(Uri baseAddress) =>
        http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The catalog, refused whole (InvalidDataException) when any entry fails a check.
    /// </summary>
    public async Task<List<Game>> ListAsync(CancellationToken token)
    {
        using var response = await http.GetAsync("api/catalog", HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > Limit)
        {
            throw new InvalidDataException("The catalog is too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            if (buffer.Length + read > Limit)
            {
                throw new InvalidDataException("The catalog is too large.");
            }
            buffer.Write(chunk, 0, read);
        }
        return Parse(buffer.ToArray());
    }

    public async Task SelectAsync(string gameId, string regionId, CancellationToken token)
    {
        if (!CatalogInput.IsValidId(gameId) || !CatalogInput.IsValidId(regionId))
        {
            throw new ArgumentException("The selection is not a catalog id.");
        }
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["game_id"] = gameId, ["region_id"] = regionId });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await http.PutAsync("api/catalog/selection", content, token);
        response.EnsureSuccessStatusCode();
    }

    private static List<Game> Parse(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var games = new List<Game>();
            var gameIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in document.RootElement.GetProperty("games").EnumerateArray())
            {
                var regions = new List<Region>();
                var regionIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var region in item.GetProperty("regions").EnumerateArray())
                {
                    var parsed = new Region(Id(region, "id"), Text(region, "name"), Id(region, "availability"));
                    regions.Add(regionIds.Add(parsed.Id) ? parsed : throw new InvalidDataException("A region is listed twice."));
                }
                var kind = Id(item, "item_kind");
                var game = new Game(Id(item, "id"), Text(item, "name"),
                    kind is "title" or "series" ? kind : throw new InvalidDataException("Unknown item kind."),
                    Id(item, "support_status"), item.GetProperty("acceleration_enabled").GetBoolean(), regions);
                games.Add(gameIds.Add(game.Id) ? game : throw new InvalidDataException("A game is listed twice."));
            }
            return games;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("The catalog is malformed.", exception);
        }
    }

    private static string Id(JsonElement element, string name) =>
        element.GetProperty(name).GetString() is { } value && CatalogInput.IsValidId(value)
            ? value : throw new InvalidDataException($"Bad catalog {name}.");

    private static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() is { } value && CatalogInput.IsValidText(value)
            ? value : throw new InvalidDataException($"Bad catalog {name}.");
}
