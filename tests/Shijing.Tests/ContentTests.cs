/*
 * Integration tests that run the stub wallpaper site on a free local port and drive ContentService
 * against it. They cover listing, downloading into the cache, cache-only acquiring, duplicate
 * imports and eviction. Each test gets a fresh temporary root, which DisposeAsync deletes after
 * stopping the site.
 */
using Microsoft.AspNetCore.Builder;
using Shijing;
using Xunit;

public class ContentTests : IAsyncLifetime
{
    readonly string root = Directory.CreateTempSubdirectory().FullName; WebApplication site = null!; string server = "";

    public async Task InitializeAsync()
    {
        var images = Directory.CreateDirectory(Path.Combine(root, "site")).FullName;
        // These three-byte files are not real images; only their bytes and names are checked. The
        // site splits each name at its first hyphen into category and title.
        File.WriteAllBytes(Path.Combine(images, "山河-远山.jpg"), [1, 2, 3]); File.WriteAllBytes(Path.Combine(images, "水景-湖光.jpg"), [4, 5, 6]);
        // Port 0 lets the OS choose a free port, which is then read back from site.Urls.
        site = WallpaperSite.Site.Create(["--urls", "http://127.0.0.1:0", "--images", images, "--Logging:LogLevel:Default", "Warning"]);
        await site.StartAsync(); server = site.Urls.First();
    }

    public async Task DisposeAsync() { await site.StopAsync(); await site.DisposeAsync(); Directory.Delete(root, true); }

    [Fact]
    public async Task CatalogDownloadsIntoTheCache()
    {
        using var content = new ContentService(Path.Combine(root, "data"));
        var catalog = await content.Catalog(server);
        Assert.Equal(["山河 远山", "水景 湖光"], catalog.Select(w => w.Category + " " + w.Title));
        // Listing alone downloads nothing.
        Assert.False(content.Available(catalog[0]));
        string path = await content.Acquire(catalog[0], server, true);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path)); Assert.True(content.Available(catalog[0]));
        // With downloads disallowed, the cached copy is still returned, while the uncached second
        // wallpaper throws.
        Assert.Equal(path, await content.Acquire(catalog[0], server, false));
        await Assert.ThrowsAsync<IOException>(() => content.Acquire(catalog[1], server, false));
    }

    [Fact]
    public async Task ImportSkipsDuplicatesAndEvictKeepsCurrent()
    {
        using var content = new ContentService(Path.Combine(root, "data"));
        string file = Path.Combine(root, "松风.jpg"); File.WriteAllBytes(file, [7, 8, 9]);
        var imported = content.Import(file);
        Assert.Equal((imported.Id, "松风"), (content.Import(file).Id, imported.Title));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "data", "local")));
        var catalog = await content.Catalog(server);
        string keep = await content.Acquire(catalog[0], server, true), other = await content.Acquire(catalog[1], server, true);
        // A zero limit evicts every cache file except keep. The imported copy survives because
        // Evict scans only the cache folder.
        content.Evict(0, keep);
        Assert.True(File.Exists(keep)); Assert.False(File.Exists(other)); Assert.True(File.Exists(imported.LocalPath));
    }
}
