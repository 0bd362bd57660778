// Stand-in for the cloud servers the POS program talks to (sync, licensing, branch warehouse,
// update file), which cannot be had here. It listens on 127.0.0.1 only and keeps its state as
// JSON files in the data folder, one folder per cloud key.
//
// Start: dotnet run --project stubs/CloudStandIn -- <port> <dataFolder> [versionFileJson]
//   versionFileJson: JSON text such as {"version":"1.0.1","url":"..."} or the path of such a file.
//
// Endpoints:
//   POST /api/sync-data              JSON body as DataSyncService posts it (cloud_key in the body)
//   GET  /api/pull-catalog           header Cloud-Key
//   POST /api/upload-eod-report      multipart/form-data, form fields:
//                                      cloud_key  (required)
//                                      device_id
//                                      currency
//                                      summary    (the day's summary as JSON text)
//                                    and file part:
//                                      backup     (the backup file)
//   GET  /api/latest-backup          header Cloud-Key
//   POST /api/request-materials      header Cloud-Key
//   GET  /api/approved-requests      header Cloud-Key
//   POST /api/confirm-receipt/{id}   header Cloud-Key
//   POST /api/check-license          always refuses
//   GET  /version.json               the version file given at start
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jaltatec.CloudStandIn;
using Microsoft.AspNetCore.Http.Features;

if (args.Length < 2 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
{
    Console.Error.WriteLine("usage: CloudStandIn <port> <dataFolder> [versionFileJson]");
    return 2;
}

var store = new Store(Path.GetFullPath(args[1]));
string? versionJson = null;
if (args.Length > 2)
{
    versionJson = ReadVersionFile(args[2], out string? error);
    if (versionJson == null)
    {
        Console.Error.WriteLine("bad version file: " + error);
        return 2;
    }
}

// No args to the builder: the positional ones are ours, not configuration.
var builder = WebApplication.CreateBuilder();
const long MaxUpload = 4L * 1024 * 1024 * 1024;   // database backups can be large
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port);
    k.Limits.MaxRequestBodySize = MaxUpload;
});
builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = MaxUpload);
var app = builder.Build();

// ---- Sync server ----

app.MapPost("/api/sync-data", async (HttpRequest request) =>
{
    JsonObject? body = await ReadJsonObject(request);
    if (body == null)
    {
        return Results.BadRequest(new { message = "the body must be a JSON object" });
    }
    // The client sends the same key as cloud_key and branch_key.
    string? key = ShopState.Text(body["cloud_key"]) ?? ShopState.Text(body["branch_key"]);
    if (key == null)
    {
        return Results.BadRequest(new { message = "cloud_key is required" });
    }
    string device = ShopState.Text(body["device_id"]) ?? "unknown-device";
    lock (store.Gate)
    {
        ShopState shop = store.LoadOrNew(key);
        var counts = shop.Sync(body, device);
        store.Save(shop);
        app.Logger.LogInformation("sync from {Device}: {Counts}; catalog now {Products} products",
            device, string.Join(", ", counts.Select(c => $"{c.Key}={c.Value}")), shop.Products.Count);
    }
    // An empty object leaves the client's plan and key settings as they are.
    return Results.Json(new { });
});

app.MapGet("/api/pull-catalog", (HttpRequest request) =>
{
    string? key = CloudKey(request);
    if (key == null)
    {
        return Results.Json(new { success = false, message = "Cloud-Key header is required" }, statusCode: 401);
    }
    ShopState? shop;
    lock (store.Gate)
    {
        shop = store.Load(key);
    }
    // A key no shop has synced with is refused; the client shows the status and this body.
    if (shop?.LastSyncAt == null)
    {
        return Results.Json(new { success = false, message = "unknown cloud key" }, statusCode: 404);
    }
    return Results.Json(new { success = true, products = shop.Products }, Store.Json);
});

app.MapPost("/api/upload-eod-report", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { success = false, message = "multipart/form-data expected" });
    }
    IFormCollection form = await request.ReadFormAsync();
    string? key = Field(form, "cloud_key");
    if (key == null)
    {
        return Results.BadRequest(new { success = false, message = "cloud_key is required" });
    }
    JsonNode? summary = null;
    string? summaryText = Field(form, "summary");
    if (summaryText != null)
    {
        try
        {
            summary = JsonNode.Parse(summaryText);
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { success = false, message = "summary is not valid JSON" });
        }
    }
    IFormFile? backup = form.Files.GetFile("backup");
    if (summaryText == null && (backup == null || backup.Length == 0))
    {
        return Results.BadRequest(new { success = false, message = "nothing to store: send summary and/or backup" });
    }

    // The file is written outside the lock under a name no other upload can have.
    string? storedName = null;
    if (backup != null && backup.Length > 0)
    {
        string folder = Path.Combine(store.ShopFolder(key), "backups");
        Directory.CreateDirectory(folder);
        storedName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..8]}-{SafeName(backup.FileName)}";
        await using var target = File.Create(Path.Combine(folder, storedName));
        await backup.CopyToAsync(target);
    }

    EodReport report;
    lock (store.Gate)
    {
        ShopState shop = store.LoadOrNew(key);
        report = new EodReport
        {
            ReportId = shop.NextReportId++,
            ReceivedAt = DateTime.UtcNow,
            DeviceId = Field(form, "device_id"),
            Currency = Field(form, "currency"),
            Summary = summary,
            BackupFile = storedName,
            BackupName = backup?.FileName,
            BackupSize = storedName == null ? 0 : backup!.Length
        };
        shop.Reports.Add(report);
        store.Save(shop);
    }
    app.Logger.LogInformation("EOD report {Id} from {Device}, backup {Size} bytes",
        report.ReportId, report.DeviceId, report.BackupSize);
    return Results.Json(new
    {
        success = true,
        report_id = report.ReportId,
        backup_stored = storedName != null,
        backup_size = report.BackupSize
    });
});

app.MapGet("/api/latest-backup", (HttpRequest request) =>
{
    string? key = CloudKey(request);
    if (key == null)
    {
        return Results.BadRequest(new { success = false, message = "Cloud-Key header is required" });
    }
    EodReport? latest;
    lock (store.Gate)
    {
        latest = store.Load(key)?.Reports.LastOrDefault(r => r.BackupFile != null);
    }
    string? path = latest == null ? null : Path.Combine(store.ShopFolder(key), "backups", latest.BackupFile!);
    if (path == null || !File.Exists(path))
    {
        return Results.NotFound(new { success = false, message = "no backup stored for this key" });
    }
    return Results.File(path, "application/octet-stream", latest!.BackupName ?? latest.BackupFile);
});

// ---- Branch / central warehouse ----

app.MapPost("/api/request-materials", async (HttpRequest request) =>
{
    string? key = CloudKey(request);
    if (key == null)
    {
        return Results.BadRequest(new { success = false, message = "Cloud-Key header is required" });
    }
    JsonObject? body = await ReadJsonObject(request);
    if (body?["items"] is not JsonArray rows)
    {
        return Results.BadRequest(new { success = false, message = "items is required" });
    }
    // Repeated barcodes are added together.
    var items = new List<RequestLine>();
    foreach (JsonObject row in rows.OfType<JsonObject>())
    {
        string? barcode = ShopState.Text(row["barcode"]);
        decimal? qty = ShopState.Dec(row["quantity"]);
        if (barcode == null || qty == null || qty <= 0)
        {
            return Results.BadRequest(new { success = false, message = "each item needs a barcode and a quantity above zero" });
        }
        RequestLine? same = items.FirstOrDefault(i => i.Barcode == barcode);
        if (same != null)
        {
            same.Quantity += qty.Value;
        }
        else
        {
            items.Add(new RequestLine { Barcode = barcode, Quantity = qty.Value });
        }
    }
    if (items.Count == 0)
    {
        return Results.BadRequest(new { success = false, message = "items is empty" });
    }

    MaterialRequest stored;
    lock (store.Gate)
    {
        ShopState shop = store.LoadOrNew(key);
        stored = new MaterialRequest
        {
            RequestId = shop.NextRequestId++,
            RequestDate = ShopState.Text(body["requestDate"]) ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Notes = ShopState.Text(body["notes"]),
            Items = items,
            ReceivedAt = DateTime.UtcNow
        };
        shop.Requests.Add(stored);
        store.Save(shop);
    }
    app.Logger.LogInformation("material request {Id}: {Count} items", stored.RequestId, items.Count);
    return Results.Json(new { success = true, request_id = stored.RequestId, message = "request stored" });
});

// No central warehouse is rebuilt here: every stored, unconfirmed request counts as approved
// in full. Names come from the shop's synced catalog; the request itself carries none.
app.MapGet("/api/approved-requests", (HttpRequest request) =>
{
    string? key = CloudKey(request);
    if (key == null)
    {
        return Results.BadRequest(new { success = false, message = "Cloud-Key header is required" });
    }
    ShopState? shop;
    lock (store.Gate)
    {
        shop = store.Load(key);
    }
    var open = shop?.Requests.Where(r => r.ConfirmedAt == null).ToList() ?? new List<MaterialRequest>();
    // Names as ReceiveMaterialsView's ApprovedRequestDto reads them (case-insensitive).
    var requests = open.Select(r => new
    {
        requestId = r.RequestId,
        requestDate = r.RequestDate,
        notes = r.Notes,
        items = r.Items.Select(i => new
        {
            barcode = i.Barcode,
            productName = shop!.Products.FirstOrDefault(p => p.Barcode == i.Barcode)?.ProductName ?? i.Barcode,
            approvedQuantity = i.Quantity
        })
    });
    return Results.Json(new { success = true, requests });
});

app.MapPost("/api/confirm-receipt/{id}", (HttpRequest request, string id) =>
{
    string? key = CloudKey(request);
    if (key == null)
    {
        return Results.BadRequest(new { success = false, message = "Cloud-Key header is required" });
    }
    lock (store.Gate)
    {
        ShopState? shop = store.Load(key);
        MaterialRequest? found = int.TryParse(id, out int requestId)
            ? shop?.Requests.FirstOrDefault(r => r.RequestId == requestId && r.ConfirmedAt == null)
            : null;
        if (shop == null || found == null)
        {
            return Results.NotFound(new { success = false, message = "no open request with this id" });
        }
        found.ConfirmedAt = DateTime.UtcNow;
        store.Save(shop);
    }
    return Results.Json(new { success = true, message = "receipt confirmed" });
});

// ---- Licence server: always refuses, never hands out a key ----

app.MapPost("/api/check-license", async (HttpRequest request) =>
{
    JsonObject? body = await ReadJsonObject(request);
    string? machine = ShopState.Text(body?["machine_id"]);
    if (machine == null)
    {
        return Results.Json(new { status = false, is_valid = false, message = "machine_id is required" }, statusCode: 400);
    }
    app.Logger.LogInformation("licence check for {Machine}: refused", machine);
    return Results.Json(new { status = false, is_valid = false, message = "no licence for this machine" });
});

// ---- Update file ----

app.MapGet("/version.json", () => versionJson == null
    ? Results.NotFound(new { message = "no version file given at start" })
    : Results.Text(versionJson, "application/json"));

app.Logger.LogInformation("cloud stand-in on http://127.0.0.1:{Port}, data in {Folder}", port, Path.GetFullPath(args[1]));
app.Run();
return 0;

// ---- Helpers ----

static string? CloudKey(HttpRequest request)
{
    string key = request.Headers["Cloud-Key"].ToString().Trim();
    return key.Length == 0 ? null : key;
}

static string? Field(IFormCollection form, string name)
{
    string value = form[name].ToString().Trim();
    return value.Length == 0 ? null : value;
}

// Null for an empty body, bad JSON or anything but an object.
static async Task<JsonObject?> ReadJsonObject(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    string text = await reader.ReadToEndAsync();
    try
    {
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static string SafeName(string name)
{
    string file = Path.GetFileName(name);
    var chars = file.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray();
    return chars.Length == 0 ? "backup.bin" : new string(chars);
}

// The argument is JSON text or a path to it; it must carry "version" and "url" as strings.
static string? ReadVersionFile(string arg, out string? error)
{
    error = null;
    string text = arg.TrimStart().StartsWith('{') ? arg : File.Exists(arg) ? File.ReadAllText(arg) : "";
    if (text.Length == 0)
    {
        error = "not JSON and no such file: " + arg;
        return null;
    }
    try
    {
        if (JsonNode.Parse(text) is JsonObject o && IsText(o["version"]) && IsText(o["url"]))
        {
            return text;
        }
        error = "needs \"version\" and \"url\" strings";
    }
    catch (JsonException e)
    {
        error = e.Message;
    }
    return null;
}

static bool IsText(JsonNode? node)
{
    return node is JsonValue v && v.GetValueKind() == JsonValueKind.String && ShopState.Text(v) != null;
}
