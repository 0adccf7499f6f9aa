/*
 * Tests the game catalog end to end. Each test starts a CatalogStandIn HTTP server on a free
 * loopback port, serving a JSON catalog file, and talks to it through a CatalogClient. The
 * listing, selection and malformed-catalog cases go through the client alone. The preference and
 * artwork cases pass the listed games to LocalLibrary, which checks saved favorites, regions and
 * images against that list. Every server that Start launches is recorded in a shared list so that
 * DisposeAsync can shut them all down when the test ends.
 */
using System.Net;
using System.Net.Sockets;
using LordaRo.Catalog;

namespace LordaRo.Tests;

/// <summary>The game library: the catalog through its stand-in, and the local preferences.</summary>
public sealed class GameLibraryTests : IAsyncDisposable
{
    private readonly List<CatalogStandIn> started = [];

    public async ValueTask DisposeAsync()
    {
        foreach (var catalog in started)
        {
            await catalog.DisposeAsync();
        }
    }

    private CatalogClient Start(string file)
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so the
        // catalog server can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // TextWriter.Null is passed as the server's writer, so anything it writes there is
        // dropped.
        started.Add(CatalogStandIn.Start(port, file, TextWriter.Null));
        // The client uses the IPv4 loopback literal, the same address the port was probed on.
        return new CatalogClient(new Uri($"http://127.0.0.1:{port}/"));
    }

    /// <summary>
    /// The default catalog is the catalog.json copied beside the test assembly.
    /// </summary>
    private CatalogClient Start() => Start(Path.Combine(AppContext.BaseDirectory, "catalog.json"));

    [Fact]
    public async Task ListingGivesTheGamesWithTheirAvailabilityAndRegions()
    {
        // Games are keyed by id so each one can be checked by name, and ToDictionary would throw
        // on a repeated id.
        var games = (await Start().ListAsync(CancellationToken.None)).ToDictionary(game => game.Id);
        Assert.True(games["sky-arena"].Available);
        Assert.False(games["legends-saga"].Available);
        Assert.True(games["harbor-party"].Available);
        Assert.False(games["old-frontier"].Available);
        // Only selectable regions count here, and they must come back as exactly jp then us, in
        // that order.
        Assert.Equal(["jp", "us"], games["sky-arena"].Regions.Where(region => region.Selectable).Select(region => region.Id));
        Assert.Equal("series", games["harbor-party"].ItemKind);
    }

    [Fact]
    public async Task ASelectionIsAcceptedAndABadOneRefused()
    {
        var catalog = Start();
        await catalog.SelectAsync("sky-arena", "jp", CancellationToken.None);
        // A region the game doesn't offer, or a game listed as unavailable above, gets 409
        // Conflict; an unknown id gets 404 instead.
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<HttpRequestException>(() => catalog.SelectAsync("sky-arena", "eu", CancellationToken.None))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<HttpRequestException>(() => catalog.SelectAsync("old-frontier", "jp", CancellationToken.None))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => catalog.SelectAsync("no-such-game", "jp", CancellationToken.None))).StatusCode);
        // An id containing a space is refused with ArgumentException rather than with an HTTP
        // status.
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.SelectAsync("sky arena", "jp", CancellationToken.None));
    }

    /// <summary>
    /// Each case breaks the catalog in one way: an id with a space, an unknown item_kind, a string
    /// where a boolean belongs, a repeated id, or a control character in a name. Each must fail the
    /// whole listing rather than drop only the bad game.
    /// </summary>
    [Theory]
    [InlineData("""{"games":[{"id":"a b","name":"A","item_kind":"title","support_status":"supported","acceleration_enabled":true,"regions":[]}]}""")]
    [InlineData("""{"games":[{"id":"a","name":"A","item_kind":"mod","support_status":"supported","acceleration_enabled":true,"regions":[]}]}""")]
    [InlineData("""{"games":[{"id":"a","name":"A","item_kind":"title","support_status":"supported","acceleration_enabled":"yes","regions":[]}]}""")]
    [InlineData("""{"games":[{"id":"a","name":"A","item_kind":"title","support_status":"supported","acceleration_enabled":true,"regions":[]},{"id":"a","name":"B","item_kind":"title","support_status":"supported","acceleration_enabled":true,"regions":[]}]}""")]
    [InlineData("""{"games":[{"id":"a","name":"A\u0007","item_kind":"title","support_status":"supported","acceleration_enabled":true,"regions":[]}]}""")]
    public async Task AMalformedCatalogIsRefusedWhole(string json)
    {
        // The case's JSON goes into a temporary file for the server to serve, and the finally
        // block deletes that file even when the assertion fails.
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, json);
            await Assert.ThrowsAsync<InvalidDataException>(() => Start(file).ListAsync(CancellationToken.None));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task PreferencesKeepOnlyWhatTheCatalogAllowsAndSurviveASave()
    {
        var games = await Start().ListAsync(CancellationToken.None);
        // The entries mix allowed ones with an unknown game, a game listed as unavailable, and a
        // region that is not offered.
        var preferences = new Preferences
        {
            Favorites = ["sky-arena", "gone-game"],
            Regions = new() { ["sky-arena"] = "jp", ["legends-saga"] = "jp", ["harbor-party"] = "nowhere", ["gone-game"] = "jp" },
        };
        // Of all these entries, only the sky-arena favorite and its jp region survive Sanitize.
        var kept = LocalLibrary.Sanitize(preferences, games);
        Assert.Equal(["sky-arena"], kept.Favorites);
        Assert.Equal(new Dictionary<string, string> { ["sky-arena"] = "jp" }, kept.Regions);

        // Save receives the unfiltered preferences, yet what Load returns must equal the filtered
        // result.
        Assert.True(LocalLibrary.Save(preferences, games));
        var loaded = LocalLibrary.Load(games);
        Assert.Equal(kept.Favorites, loaded.Favorites);
        Assert.Equal(kept.Regions, loaded.Regions);
    }

    [Fact]
    public async Task ArtworkGoesToEachListedTitleAndNoSeries()
    {
        var games = await Start().ListAsync(CancellationToken.None);
        var artwork = LocalLibrary.LoadArtwork(games);
        // Only two games get artwork, and harbor-party, the series, is not one of them. The keys
        // are sorted because dictionary order isn't guaranteed.
        Assert.Equal(["old-frontier", "sky-arena"], artwork.Keys.Order());
        foreach (var (game, bytes) in artwork)
        {
            // Each image must match, byte for byte, the file in Assets/Games named after the game
            // id.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "Games", game + ".png")), bytes);
        }

        // A file above the 4 MiB limit is skipped; the other titles keep their artwork.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Games", "sky-arena.png");
        // Five MiB of zeros replaces the real image on disk. The copy loaded above is what later
        // restores it.
        File.WriteAllBytes(path, new byte[5 * 1024 * 1024]);
        try
        {
            Assert.Equal(["old-frontier"], LocalLibrary.LoadArtwork(games).Keys);
        }
        finally
        {
            // The finally block writes the original bytes back, so later tests see the real image
            // even when the assertion fails.
            File.WriteAllBytes(path, artwork["sky-arena"]);
        }
    }
}
