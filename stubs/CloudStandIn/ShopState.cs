// Stand-in for the cloud servers the POS program talks to, which cannot be had here.
// This file holds the per-shop state (kept as JSON files) and the JSON reading helpers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jaltatec.CloudStandIn
{
    /// <summary>
    /// Keeps one folder per cloud key: state.json plus a backups folder.
    /// </summary>
    public sealed class Store
    {
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true
        };

        // One lock for every load-change-save, which is plenty for a stand-in.
        public readonly object Gate = new();
        private readonly string _root;

        public Store(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
        }

        // The key is hashed so any key text makes a safe folder name.
        public string ShopFolder(string cloudKey)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(cloudKey));
            return Path.Combine(_root, "shop-" + Convert.ToHexString(hash)[..16].ToLowerInvariant());
        }

        public ShopState? Load(string cloudKey)
        {
            string path = Path.Combine(ShopFolder(cloudKey), "state.json");
            if (!File.Exists(path))
            {
                return null;
            }
            return JsonSerializer.Deserialize<ShopState>(File.ReadAllText(path), Json);
        }

        public ShopState LoadOrNew(string cloudKey)
        {
            return Load(cloudKey) ?? new ShopState { CloudKey = cloudKey };
        }

        // Written to a temp file first so a crash never leaves half a state file.
        public void Save(ShopState shop)
        {
            string folder = ShopFolder(shop.CloudKey);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "state.json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(shop, Json));
            File.Move(path + ".tmp", path, true);
        }
    }

    public sealed class ShopState
    {
        // Record lists in the sync post, and the id field of each.
        private static readonly Dictionary<string, string> RecordIds = new()
        {
            ["invoices"] = "invoice_id",
            ["shifts"] = "shift_id",
            ["accounts"] = "account_id",
            ["journal_entries"] = "entry_id",
            ["products"] = "product_id",
            ["customers"] = "customer_id",
            ["vouchers"] = "voucher_id"
        };

        public string CloudKey { get; set; } = "";
        public DateTime? LastSyncAt { get; set; }

        // Latest shop-level fields as sent: shop_name, currency, dashboard_summary, ...
        public JsonObject Info { get; set; } = new();

        // list name -> "deviceId|recordId" -> record as sent (a resent record replaces the old one)
        public Dictionary<string, Dictionary<string, JsonNode?>> Records { get; set; } = new();

        // The merged catalog, in the shape pull-catalog serves.
        public List<CatalogProduct> Products { get; set; } = new();
        // "deviceId|clientProductId" -> catalog id
        public Dictionary<string, int> ProductSources { get; set; } = new();
        public int NextProductId { get; set; } = 1;

        public List<MaterialRequest> Requests { get; set; } = new();
        public int NextRequestId { get; set; } = 1;

        public List<EodReport> Reports { get; set; } = new();
        public int NextReportId { get; set; } = 1;

        /// <summary>
        /// Keeps a sync post: records merged by device and id, other fields as shop info, and
        /// products merged into the catalog. Returns how many records were kept per list.
        /// </summary>
        public Dictionary<string, int> Sync(JsonObject body, string device)
        {
            var counts = new Dictionary<string, int>();
            foreach (var (name, value) in body)
            {
                if (RecordIds.TryGetValue(name, out string? idField) && value is JsonArray rows)
                {
                    if (!Records.TryGetValue(name, out var table))
                    {
                        table = new Dictionary<string, JsonNode?>();
                        Records[name] = table;
                    }
                    foreach (JsonObject row in rows.OfType<JsonObject>())
                    {
                        // A row without its id cannot be matched later, so it is kept apart.
                        string id = Text(row[idField]) ?? "no-id-" + Guid.NewGuid().ToString("N");
                        table[device + "|" + id] = row.DeepClone();
                    }
                    counts[name] = rows.Count;
                }
                else if (name is not ("cloud_key" or "branch_key"))
                {
                    Info[name] = value?.DeepClone();
                }
            }
            if (body["products"] is JsonArray products)
            {
                MergeProducts(products, device);
            }
            LastSyncAt = DateTime.UtcNow;
            return counts;
        }

        /// <summary>
        /// Matches each posted product by barcode, else by the same device's product id, and
        /// updates it or adds it with a new catalog id.
        /// </summary>
        private void MergeProducts(JsonArray posted, string device)
        {
            var rows = posted.OfType<JsonObject>().ToList();
            foreach (JsonObject p in rows)
            {
                string? barcode = Text(p["barcode"]);
                string? clientId = Text(p["product_id"]);
                string? sourceKey = clientId == null ? null : device + "|" + clientId;

                CatalogProduct? product = barcode == null ? null : Products.FirstOrDefault(x => x.Barcode == barcode);
                if (product == null && sourceKey != null && ProductSources.TryGetValue(sourceKey, out int known))
                {
                    product = Products.FirstOrDefault(x => x.Id == known);
                }
                if (product == null)
                {
                    product = new CatalogProduct { Id = NextProductId++ };
                    Products.Add(product);
                }

                // Only fields present in the post change; absent ones keep their catalog value.
                product.Barcode = barcode ?? product.Barcode;
                product.ProductName = Text(p["product_name"]) ?? product.ProductName;
                product.PurchasePrice = Dec(p["purchase_price"]) ?? product.PurchasePrice;
                product.SalePrice = Dec(p["sale_price"]) ?? product.SalePrice;
                // The client sends bools (or null); the catalog serves 0/1.
                Set(p, "is_service", Flag, v => product.IsService = v);
                Set(p, "is_composite", Flag, v => product.IsComposite = v);
                Set(p, "is_variable_weight", Flag, v => product.IsVariableWeight = v);
                Set(p, "has_large_unit", Flag, v => product.HasLargeUnit = v);
                Set(p, "wholesale_price", Dec, v => product.WholesalePrice = v);
                Set(p, "distributor_price", Dec, v => product.DistributorPrice = v);
                Set(p, "base_unit_name", Text, v => product.BaseUnitName = v);
                Set(p, "large_unit_name", Text, v => product.LargeUnitName = v);
                Set(p, "large_unit_barcode", Text, v => product.LargeUnitBarcode = v);
                Set(p, "large_unit_conversion", Dec, v => product.LargeUnitConversion = v);
                Set(p, "large_unit_sale_price", Dec, v => product.LargeUnitSalePrice = v);

                if (sourceKey != null)
                {
                    ProductSources[sourceKey] = product.Id;
                }
            }

            // Recipes, if a client ever sends them: child ids are that device's product ids.
            foreach (JsonObject p in rows)
            {
                string? clientId = Text(p["product_id"]);
                if (clientId == null || p["components"] is not JsonArray comps
                    || !ProductSources.TryGetValue(device + "|" + clientId, out int parentId))
                {
                    continue;
                }
                CatalogProduct parent = Products.First(x => x.Id == parentId);
                parent.Components = comps.OfType<JsonObject>()
                    .Select(c => (child: Text(c["child_product_id"]), qty: Dec(c["quantity_needed"])))
                    .Where(c => c.child != null && c.qty > 0 && ProductSources.ContainsKey(device + "|" + c.child))
                    .Select(c => new CatalogComponent
                    {
                        ChildProductId = ProductSources[device + "|" + c.child],
                        QuantityNeeded = c.qty!.Value
                    })
                    .ToList();
                parent.IsComposite = parent.Components.Count > 0 ? 1 : parent.IsComposite;
            }
        }

        private static void Set<T>(JsonObject row, string name, Func<JsonNode?, T> read, Action<T> apply)
        {
            if (row.TryGetPropertyValue(name, out JsonNode? node))
            {
                apply(read(node));
            }
        }

        // ---- JSON reading helpers: tolerate numbers sent as strings and the reverse ----

        public static string? Text(JsonNode? node)
        {
            if (node is not JsonValue v)
            {
                return null;
            }
            if (v.TryGetValue(out string? s))
            {
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            return v.GetValueKind() == JsonValueKind.Number ? v.ToJsonString() : null;
        }

        public static decimal? Dec(JsonNode? node)
        {
            if (node is not JsonValue v)
            {
                return null;
            }
            if (v.TryGetValue(out decimal d))
            {
                return d;
            }
            if (v.TryGetValue(out string? s)
                && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return null;
        }

        // true, 1, "1" and "true" give 1; anything else 0.
        public static int Flag(JsonNode? node)
        {
            if (node is not JsonValue v)
            {
                return 0;
            }
            if (v.TryGetValue(out bool b))
            {
                return b ? 1 : 0;
            }
            if (Dec(v) is decimal d)
            {
                return d == 1 ? 1 : 0;
            }
            return v.TryGetValue(out string? s) && s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
    }

    public sealed class CatalogProduct
    {
        public int Id { get; set; }
        public string? Barcode { get; set; }
        public string ProductName { get; set; } = "";
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public int IsService { get; set; }
        public int IsComposite { get; set; }
        public int IsVariableWeight { get; set; }
        public int HasLargeUnit { get; set; }
        public decimal? WholesalePrice { get; set; }
        public decimal? DistributorPrice { get; set; }
        public decimal? LargeUnitConversion { get; set; }
        public decimal? LargeUnitSalePrice { get; set; }
        public string? BaseUnitName { get; set; }
        public string? LargeUnitName { get; set; }
        public string? LargeUnitBarcode { get; set; }
        public List<CatalogComponent> Components { get; set; } = new();
    }

    public sealed class CatalogComponent
    {
        public int ChildProductId { get; set; }
        public decimal QuantityNeeded { get; set; }
    }

    public sealed class MaterialRequest
    {
        public int RequestId { get; set; }
        public string RequestDate { get; set; } = "";
        public string? Notes { get; set; }
        public List<RequestLine> Items { get; set; } = new();
        public DateTime ReceivedAt { get; set; }
        public DateTime? ConfirmedAt { get; set; }
    }

    public sealed class RequestLine
    {
        public string Barcode { get; set; } = "";
        public decimal Quantity { get; set; }
    }

    public sealed class EodReport
    {
        public int ReportId { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string? DeviceId { get; set; }
        public string? Currency { get; set; }
        public JsonNode? Summary { get; set; }
        // File name inside the shop's backups folder, and the name it was sent under.
        public string? BackupFile { get; set; }
        public string? BackupName { get; set; }
        public long BackupSize { get; set; }
    }
}
