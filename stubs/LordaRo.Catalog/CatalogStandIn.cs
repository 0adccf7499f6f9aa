// Stand-in for the account web service's game catalog (not the product). Serves the catalog
// file as it stands and takes a region selection, over HTTP on 127.0.0.1 only.
using System.Net;
using System.Text.Json;

namespace LordaRo.Catalog;

internal sealed class CatalogStandIn : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly byte[] catalog;
    private readonly TextWriter log;
    private readonly Task serving;

    private CatalogStandIn(int port, byte[] catalog, TextWriter log)
    {
        this.catalog = catalog;
        this.log = log;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        serving = Task.Run(ServeAsync);
    }

    internal static CatalogStandIn Start(int port, string catalogFile, TextWriter log) =>
        new(port, File.ReadAllBytes(catalogFile), log);

    public async ValueTask DisposeAsync()
    {
        listener.Stop();
        await serving.ConfigureAwait(false);
        listener.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            using var response = context.Response;
            // One request a connection: a kept-alive connection the listener drops may otherwise
            // be reused by the client.
            response.KeepAlive = false;
            var request = context.Request;
            if (request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/api/catalog")
            {
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(catalog).ConfigureAwait(false);
            }
            else if (request.HttpMethod == "PUT" && request.Url?.AbsolutePath == "/api/catalog/selection")
            {
                response.StatusCode = (int)Select(request.InputStream);
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
            }
        }
    }

    // A selection names a game of the catalog that can be accelerated and one of its regions that
    // can be chosen.
    private HttpStatusCode Select(Stream body)
    {
        try
        {
            using var selection = JsonDocument.Parse(body);
            var gameId = selection.RootElement.GetProperty("game_id").GetString();
            var regionId = selection.RootElement.GetProperty("region_id").GetString();
            using var document = JsonDocument.Parse(catalog);
            var game = document.RootElement.GetProperty("games").EnumerateArray()
                .FirstOrDefault(item => item.GetProperty("id").GetString() == gameId);
            if (game.ValueKind == JsonValueKind.Undefined)
            {
                return HttpStatusCode.NotFound;
            }
            var selectable = game.GetProperty("acceleration_enabled").GetBoolean() &&
                game.GetProperty("regions").EnumerateArray().Any(region =>
                    region.GetProperty("id").GetString() == regionId &&
                    region.GetProperty("availability").GetString() is "unverified" or "publisher_listed");
            if (!selectable)
            {
                return HttpStatusCode.Conflict;
            }
            log.WriteLine($"selection: {gameId} in {regionId}");
            return HttpStatusCode.NoContent;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return HttpStatusCode.BadRequest;
        }
    }
}
