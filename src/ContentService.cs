/*
 * Resolves wallpapers to files on disk. Catalog reads the server's JSON list, and Acquire returns
 * either an imported file's path or a download cached under a name derived from the wallpaper's
 * Id. Import copies user files into a local folder named by content hash, and Evict trims the
 * cache folder oldest-first. Both folders are created when the service is constructed, and one
 * HttpClient serves every request until Dispose.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace Shijing;

public partial class ContentService(string root) : IDisposable
{
    readonly string local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName, cache = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
    readonly HttpClient http = new();

    public async Task<List<Wallpaper>> Catalog(string server) => await http.GetFromJsonAsync<List<Wallpaper>>(server + "/api/wallpapers") ?? [];

    /// <summary>
    /// Hashing the Id gives a fixed, filename-safe name, so one Id always maps to the same cache
    /// file whatever characters it holds.
    /// </summary>
    string Cached(Wallpaper w) => Path.Combine(cache, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(w.Id))) + ".jpg");

    public async Task<string> Acquire(Wallpaper w, string server, bool allowDownload)
    {
        // Imported wallpapers never touch the network or the cache.
        if (!string.IsNullOrEmpty(w.LocalPath)) return w.LocalPath;
        string file = Cached(w);
        if (File.Exists(file)) return file;
        if (!allowDownload) throw new IOException("电池供电时仅使用已缓存的壁纸，这张尚未缓存。");
        // The download goes to a random name and is moved afterwards, so the cache path only ever
        // holds a complete file. The finally removes a partial file on failure and does nothing
        // after a successful move.
        string temp = Path.Combine(cache, Path.GetRandomFileName());
        try
        {
            // A relative Url such as "/images/x.jpg" resolves against the server base.
            using (var response = await http.GetAsync(new Uri(new Uri(server), w.Url), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using var stream = File.Create(temp); await response.Content.CopyToAsync(stream);
            }
            File.Move(temp, file, true); return file;
        }
        finally { File.Delete(temp); }
    }

    public bool Available(Wallpaper w) => File.Exists(string.IsNullOrEmpty(w.LocalPath) ? Cached(w) : w.LocalPath);

    public Wallpaper Import(string file)
    {
        // Because the copy is named by content hash, importing the same bytes twice, even under
        // another name, reuses one file and yields the same "local-" Id.
        var bytes = File.ReadAllBytes(file); string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        string copy = Path.Combine(local, hash + Path.GetExtension(file).ToLowerInvariant());
        if (!File.Exists(copy)) File.WriteAllBytes(copy, bytes);
        return new() { Id = "local-" + hash, Title = Path.GetFileNameWithoutExtension(file), Category = "本地", LocalPath = copy };
    }

    public void Evict(int cacheGb, string? keep)
    {
        var files = new DirectoryInfo(cache).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
        // Multiplying by a long keeps the limit from overflowing; 2 GB gives 2147483648 bytes.
        long total = files.Sum(f => f.Length), limit = cacheGb * (1L << 30);
        // The kept file still counts toward the total but is never deleted, so with cacheGb 0
        // every other cache file goes.
        foreach (var f in files.Where(f => keep == null || f.FullName != Path.GetFullPath(keep)))
        {
            if (total <= limit) break;
            total -= f.Length; f.Delete();
        }
    }

    public void Dispose() => http.Dispose();
}
