// Stand-in for the archive server that FileRouterUploader logs in to and uploads to (not the real server):
// it keeps the received files in StoragePath and answers from them.
// dotnet run --project stubs/UploadServer -- --urls http://localhost:5080 --Login <login> --Password <password> --StoragePath <folder>
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.CreateBuilder(args).Build();
var storagePath = Path.GetFullPath(app.Configuration["StoragePath"] ?? "storage");
Directory.CreateDirectory(storagePath);
var authString = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{app.Configuration["Login"]}\x10{app.Configuration["Password"]}"));

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != authString)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/api/login", (HttpRequest request) => new { redirectUrl = $"{request.Scheme}://{request.Host}" });

app.MapGet("/api/files/exists", (string hash, int days) =>
{
    var since = DateTime.UtcNow.AddDays(-days);
    var found = Directory.EnumerateFiles(storagePath)
        .Where(file => File.GetLastWriteTimeUtc(file) >= since)
        .Any(file =>
        {
            using var stream = File.OpenRead(file);
            return Convert.ToHexString(SHA256.HashData(stream)) == hash;
        });
    return new { found };
});

app.MapPost("/api/files", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    var id = Guid.NewGuid().ToString();
    using (var stream = File.Create(Path.Combine(storagePath, $"{id}_{Path.GetFileName(file.FileName)}")))
    {
        await file.CopyToAsync(stream);
    }
    Console.WriteLine($"Stored {id}: {string.Join(", ", form.Select(field => $"{field.Key}={field.Value}"))}");
    return new { id };
});

app.Run();
