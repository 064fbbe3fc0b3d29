// Stand-in for the wallpaper site that 拾景壁纸 reads its online library from (设置 → 壁纸站点 HTTPS 地址).
// It serves one folder of pictures (--images DIR, by default images/), each named "类别-标题.jpg":
// GET /api/wallpapers (the catalog, computed from the folder at each request), GET /images/{file}, GET /admin.
using System.Net;

namespace WallpaperSite;

public record Item(string Id, string Title, string Category, string Url);

public static class Site
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        string images = Path.GetFullPath(app.Configuration["images"] ?? Path.Combine(app.Environment.ContentRootPath, "images"));
        app.MapGet("/api/wallpapers", () => Catalog(images));
        app.MapGet("/images/{file}", (string file) => Path.GetFileName(file) == file && File.Exists(Path.Combine(images, file)) ? Results.File(Path.Combine(images, file), "image/jpeg") : Results.NotFound());
        app.MapGet("/admin", () => Results.Content("<!doctype html><meta charset=\"utf-8\"><title>壁纸站点</title><h1>在线壁纸</h1><ul>"
            + string.Concat(Catalog(images).Select(w => $"<li><a href=\"{WebUtility.HtmlEncode(w.Url)}\">{WebUtility.HtmlEncode(w.Category + " · " + w.Title)}</a></li>")) + "</ul>", "text/html; charset=utf-8"));
        return app;
    }

    static List<Item> Catalog(string images) => Directory.GetFiles(images, "*.jpg").Order().Select(Path.GetFileNameWithoutExtension).Select(name =>
    {
        var parts = name!.Split('-', 2);
        return new Item(name, parts[^1], parts.Length > 1 ? parts[0] : "", "/images/" + Uri.EscapeDataString(name + ".jpg"));
    }).ToList();
}
