/*
 * Builds the full initial SQL Server schema for the sales, stock and accounting data: eighteen
 * tables with identity keys, the foreign keys between them, and one index for each foreign key
 * column. Up creates each referenced table before any table that points at it, then adds the
 * indexes. Down drops the tables in reverse dependency order. Every foreign key uses Restrict, so
 * a row cannot be deleted while another row still refers to it. Most money and quantity columns
 * are decimal(18,4).
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jaltatec.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Accounts forms a tree: ParentAccountId points back into this same table, and a null
            // parent marks a top-level account. Level is a required int that the database does not
            // derive from the tree.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    AccountId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AccountCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ParentAccountId = table.Column<int>(type: "int", nullable: true),
                    AccountType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false),
                    Level = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The "1, 1" identity annotation, used on every table's key here, makes SQL
                    // Server assign keys starting at 1 and rising by 1. Inserts therefore leave
                    // the key for the database to fill.
                    table.PrimaryKey("PK_Accounts", x => x.AccountId);
                    // Self-reference with Restrict: an account that still has child accounts
                    // cannot be deleted, so its children must be removed or re-parented first. The
                    // nullable Balance column allows up to 14 digits before the point and 4 after,
                    // for example 12345678901234.5678.
                    table.ForeignKey(
                        name: "FK_Accounts_Accounts_ParentAccountId",
                        column: x => x.ParentAccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Restrict);
                });

            // AppSettings stands alone with no foreign keys and keeps company details, printer and
            // scale settings, and plan flags in one wide row. CloudBackupExpiryDate and
            // MaxProducts are nullable, so an unset expiry or limit reads back as null, not as a
            // default.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    SettingId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CompanyName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyPhone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CurrencySymbol = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogoPath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PrinterName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsFirstRun = table.Column<bool>(type: "bit", nullable: false),
                    ScaleComPort = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsClientActive = table.Column<bool>(type: "bit", nullable: false),
                    IsBranchActive = table.Column<bool>(type: "bit", nullable: false),
                    IsCloudBackupEnabled = table.Column<bool>(type: "bit", nullable: false),
                    CloudBackupExpiryDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsCentralizedCatalog = table.Column<bool>(type: "bit", nullable: false),
                    IsScaleEnabled = table.Column<bool>(type: "bit", nullable: false),
                    HasCentralWarehouse = table.Column<bool>(type: "bit", nullable: false),
                    MaxProducts = table.Column<int>(type: "int", nullable: true),
                    IsWholesale = table.Column<bool>(type: "bit", nullable: false),
                    CompanyTaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing here limits AppSettings to a single row. The main window reads only
                    // the first row it finds.
                    table.PrimaryKey("PK_AppSettings", x => x.SettingId);
                });

            // Categories holds only a name and is referenced by Products.CategoryId.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    CategoryId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CategoryName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // This key is the target of FK_Products_Categories_CategoryId, created further
                    // down once Products exists.
                    table.PrimaryKey("PK_Categories", x => x.CategoryId);
                });

            // ParentCostCenterId is a nullable int. Unlike ParentAccountId on Accounts, it has no
            // foreign key or index, so the database does not check that the parent cost center
            // exists.
            migrationBuilder.CreateTable(
                name: "CostCenters",
                columns: table => new
                {
                    CostCenterId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CostCenterCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CostCenterName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ParentCostCenterId = table.Column<int>(type: "int", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // CostCenterId is referenced only by JournalEntryLines, so a cost center in
                    // use on any journal line cannot be deleted.
                    table.PrimaryKey("PK_CostCenters", x => x.CostCenterId);
                });

            // ExchangeRate is a required decimal(18,4), so a rate keeps four decimal places, for
            // example 3.7500. IsBaseCurrency is a plain flag, and nothing here limits how many
            // rows set it.
            migrationBuilder.CreateTable(
                name: "Currencies",
                columns: table => new
                {
                    CurrencyId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IsBaseCurrency = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // No table here references Currencies by key. InvoicePayments stores a
                    // CurrencyCode string and its own rate instead.
                    table.PrimaryKey("PK_Currencies", x => x.CurrencyId);
                });

            // CustomerName is the only text column in the schema declared not null, so an insert
            // without a name fails. CreditLimit and OpeningBalance are nullable, unlike
            // OpeningBalance on Suppliers.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    CustomerId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreditLimit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    OpeningBalance = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    TaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PriceTier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Customers is referenced by Vouchers, JournalEntryLines and InvoiceHeaders,
                    // all with Restrict. A customer with any voucher, journal line or invoice
                    // therefore cannot be deleted.
                    table.PrimaryKey("PK_Customers", x => x.CustomerId);
                });

            // JournalEntries is the header that lines hang from. ReferenceId and ReferenceType
            // form a loose pair checked against no table, so the database does not verify what
            // ReferenceId points at.
            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    EntryId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EntryDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ReferenceId = table.Column<int>(type: "int", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false),
                    ReferenceType = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // EntryId is the target of JournalEntryLines.EntryId. Because that link is
                    // Restrict, deleting an entry requires deleting its lines first.
                    table.PrimaryKey("PK_JournalEntries", x => x.EntryId);
                });

            // OpeningBalance is required here but nullable on Customers. Code that treats both
            // balances the same must handle null only for customers.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    SupplierId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SupplierName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OpeningBalance = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Suppliers is referenced by key only from InvoiceHeaders. The SupplierId on
                    // journal lines is a plain column with no constraint.
                    table.PrimaryKey("PK_Suppliers", x => x.SupplierId);
                });

            // Every text column in Users, including Username, PasswordHash and Role, is nullable
            // nvarchar(max), and no unique index is declared on Username.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Role = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Users is referenced by AuditLogs, InvoiceHeaders and WorkShifts with
                    // Restrict. A user with any log, invoice or shift cannot be deleted.
                    table.PrimaryKey("PK_Users", x => x.UserId);
                });

            // PurchasePrice and SalePrice are required, while WholesalePrice, DistributorPrice,
            // CurrentStock and the large-unit fields are nullable. IsService is the only nullable
            // bit column in the schema. Stock keeps four decimals, so fractional amounts such as
            // 1.2500 can be stored.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    ProductId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Barcode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CategoryId = table.Column<int>(type: "int", nullable: true),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    SalePrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    WholesalePrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    DistributorPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    CurrentStock = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    IsService = table.Column<bool>(type: "bit", nullable: true),
                    IsComposite = table.Column<bool>(type: "bit", nullable: false),
                    IsVariableWeight = table.Column<bool>(type: "bit", nullable: false),
                    IsFavorite = table.Column<bool>(type: "bit", nullable: false),
                    ButtonColor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ImagePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BaseUnitName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HasLargeUnit = table.Column<bool>(type: "bit", nullable: false),
                    LargeUnitName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LargeUnitBarcode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LargeUnitConversion = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    LargeUnitSalePrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Besides invoice lines, ProductId is referenced twice by ProductComponent,
                    // once as parent and once as child.
                    table.PrimaryKey("PK_Products", x => x.ProductId);
                    // A category that still has products cannot be deleted. A product whose
                    // CategoryId is null belongs to no category.
                    table.ForeignKey(
                        name: "FK_Products_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "CategoryId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Only CustomerId is constrained. UserId is a required int and JournalEntryId a
            // nullable int, both with no foreign key, so the database does not check them against
            // Users or JournalEntries.
            migrationBuilder.CreateTable(
                name: "Vouchers",
                columns: table => new
                {
                    VoucherId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    VoucherType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BankName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CheckNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    JournalEntryId = table.Column<int>(type: "int", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // DueDate, BankName and CheckNumber are nullable, so rows that do not use them
                    // can leave them empty.
                    table.PrimaryKey("PK_Vouchers", x => x.VoucherId);
                    // CustomerId is nullable, so a voucher may have no customer. When it is set,
                    // it must match an existing customer.
                    table.ForeignKey(
                        name: "FK_Vouchers_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "CustomerId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each line needs an EntryId and an AccountId. Debit and Credit are both nullable, so
            // a line may hold either, both or neither, and SQL SUM over them skips the nulls.
            migrationBuilder.CreateTable(
                name: "JournalEntryLines",
                columns: table => new
                {
                    LineId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EntryId = table.Column<int>(type: "int", nullable: false),
                    AccountId = table.Column<int>(type: "int", nullable: false),
                    Debit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Credit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    SupplierId = table.Column<int>(type: "int", nullable: true),
                    CostCenterId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalEntryLines", x => x.LineId);
                    // An account used on any journal line cannot be deleted. Together with the
                    // Accounts self-reference, this keeps posted accounts in place.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Restrict);
                    // CostCenterId is optional. When it is set, it must match an existing cost
                    // center.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_CostCenters_CostCenterId",
                        column: x => x.CostCenterId,
                        principalTable: "CostCenters",
                        principalColumn: "CostCenterId",
                        onDelete: ReferentialAction.Restrict);
                    // CustomerId is checked against Customers, but the SupplierId column on this
                    // table has no matching foreign key or index.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "CustomerId",
                        onDelete: ReferentialAction.Restrict);
                    // No cascade is set, so lines are never removed automatically with their
                    // entry. They must be deleted before the entry.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_JournalEntries_EntryId",
                        column: x => x.EntryId,
                        principalTable: "JournalEntries",
                        principalColumn: "EntryId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each log row needs a UserId and a Timestamp. Value is a required decimal(18,4), so
            // rows with no amount still need a number stored.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    AuditLogId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    ActionType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Value = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.AuditLogId);
                    // A log row must name an existing user, and Restrict keeps that user from
                    // being deleted while the log exists.
                    table.ForeignKey(
                        name: "FK_AuditLogs_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Restrict);
                });

            // UserId is required, while CustomerId and SupplierId are both nullable. A header may
            // reference a customer, a supplier, both or neither, and nothing here decides which.
            // ParentInvoiceId has no foreign key.
            migrationBuilder.CreateTable(
                name: "InvoiceHeaders",
                columns: table => new
                {
                    InvoiceId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TransactionType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ParentInvoiceId = table.Column<int>(type: "int", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    SupplierId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // InvoiceId is the target of InvoiceDetails and InvoicePayments, both with
                    // Restrict. An invoice's lines and payments must be deleted before the
                    // invoice.
                    table.PrimaryKey("PK_InvoiceHeaders", x => x.InvoiceId);
                    // The customer link is optional, but a set value must match an existing
                    // customer.
                    table.ForeignKey(
                        name: "FK_InvoiceHeaders_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "CustomerId",
                        onDelete: ReferentialAction.Restrict);
                    // The supplier link works the same way: optional, but checked when present.
                    table.ForeignKey(
                        name: "FK_InvoiceHeaders_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "SupplierId",
                        onDelete: ReferentialAction.Restrict);
                    // Every invoice must belong to an existing user.
                    table.ForeignKey(
                        name: "FK_InvoiceHeaders_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Restrict);
                });

            // EndTime and ClosingCashDeclared are nullable, so a shift row can exist before those
            // are known. StartingCash, TotalCashSales and TotalCardSales are required decimals.
            migrationBuilder.CreateTable(
                name: "WorkShifts",
                columns: table => new
                {
                    ShiftId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StartTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    StartingCash = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalCashSales = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalCardSales = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    ClosingCashDeclared = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // No index or constraint stops one user from having several shift rows in the
                    // same Status at once.
                    table.PrimaryKey("PK_WorkShifts", x => x.ShiftId);
                    // A shift must belong to an existing user, who cannot be deleted while the
                    // shift exists.
                    table.ForeignKey(
                        name: "FK_WorkShifts_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Links two Products rows: ParentProductId and ChildProductId both point at
            // Products.ProductId, with QuantityNeeded as decimal(18,4). No unique index or check
            // is declared, so duplicate pairs and a product linked to itself are not rejected
            // here.
            migrationBuilder.CreateTable(
                name: "ProductComponent",
                columns: table => new
                {
                    ProductComponentId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ParentProductId = table.Column<int>(type: "int", nullable: false),
                    ChildProductId = table.Column<int>(type: "int", nullable: false),
                    QuantityNeeded = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate key lets the same parent and child pair appear in more than
                    // one row.
                    table.PrimaryKey("PK_ProductComponent", x => x.ProductComponentId);
                    // A product used as a component anywhere cannot be deleted while that link row
                    // exists.
                    table.ForeignKey(
                        name: "FK_ProductComponent_Products_ChildProductId",
                        column: x => x.ChildProductId,
                        principalTable: "Products",
                        principalColumn: "ProductId",
                        onDelete: ReferentialAction.Restrict);
                    // Both foreign keys target Products. Neither cascades, so deleting a product
                    // does not remove its component rows; they must be deleted first.
                    table.ForeignKey(
                        name: "FK_ProductComponent_Products_ParentProductId",
                        column: x => x.ParentProductId,
                        principalTable: "Products",
                        principalColumn: "ProductId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Quantity and UnitTestPrice are required decimal(18,4). TotalPrice is a nullable
            // stored column, not computed by the database, so it holds whatever the writer saves.
            migrationBuilder.CreateTable(
                name: "InvoiceDetails",
                columns: table => new
                {
                    DetailId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitTestPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    // Nothing here prevents two detail rows for the same product on one invoice.
                    table.PrimaryKey("PK_InvoiceDetails", x => x.DetailId);
                    // Each detail row must belong to an existing invoice.
                    table.ForeignKey(
                        name: "FK_InvoiceDetails_InvoiceHeaders_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "InvoiceHeaders",
                        principalColumn: "InvoiceId",
                        onDelete: ReferentialAction.Restrict);
                    // Each detail row must name an existing product, which then cannot be deleted.
                    table.ForeignKey(
                        name: "FK_InvoiceDetails_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "ProductId",
                        onDelete: ReferentialAction.Restrict);
                });

            // InvoiceId has no unique index, so one invoice can carry several payment rows, each
            // with its own method, currency code, rate and date.
            migrationBuilder.CreateTable(
                name: "InvoicePayments",
                columns: table => new
                {
                    PaymentId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceId = table.Column<int>(type: "int", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 4, nullable: false),
                    ForeignAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 4, nullable: false),
                    CurrencyCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PaymentDate = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // PaymentDate is required, so every payment row stores when it was made.
                    table.PrimaryKey("PK_InvoicePayments", x => x.PaymentId);
                    // Each payment must belong to an existing invoice, and the invoice cannot be
                    // deleted while payments refer to it.
                    table.ForeignKey(
                        name: "FK_InvoicePayments_InvoiceHeaders_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "InvoiceHeaders",
                        principalColumn: "InvoiceId",
                        onDelete: ReferentialAction.Restrict);
                });

            // The indexes are created after all tables. Each covers one foreign key column,
            // seventeen in all, is non-unique and follows the IX_Table_Column pattern. They speed
            // up lookups and joins from child rows to their parent.
            migrationBuilder.CreateIndex(
                name: "IX_Accounts_ParentAccountId",
                table: "Accounts",
                column: "ParentAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_UserId",
                table: "AuditLogs",
                column: "UserId");

            // InvoiceDetails gets two indexes, one on InvoiceId and one on ProductId, to match its
            // two foreign keys.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceDetails_InvoiceId",
                table: "InvoiceDetails",
                column: "InvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceDetails_ProductId",
                table: "InvoiceDetails",
                column: "ProductId");

            // InvoiceHeaders gets three indexes, one for each of its customer, supplier and user
            // links.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceHeaders_CustomerId",
                table: "InvoiceHeaders",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceHeaders_SupplierId",
                table: "InvoiceHeaders",
                column: "SupplierId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceHeaders_UserId",
                table: "InvoiceHeaders",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_InvoiceId",
                table: "InvoicePayments",
                column: "InvoiceId");

            // JournalEntryLines gets four indexes, one for each foreign key. SupplierId is not
            // indexed because it has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_AccountId",
                table: "JournalEntryLines",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_CostCenterId",
                table: "JournalEntryLines",
                column: "CostCenterId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_CustomerId",
                table: "JournalEntryLines",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_EntryId",
                table: "JournalEntryLines",
                column: "EntryId");

            // Separate indexes on the child and parent columns serve lookups in both directions:
            // which products use a component, and what a product is made of.
            migrationBuilder.CreateIndex(
                name: "IX_ProductComponent_ChildProductId",
                table: "ProductComponent",
                column: "ChildProductId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductComponent_ParentProductId",
                table: "ProductComponent",
                column: "ParentProductId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                table: "Products",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_CustomerId",
                table: "Vouchers",
                column: "CustomerId");

            // The last index, on WorkShifts.UserId, completes the set; every foreign key declared
            // above now has its own index.
            migrationBuilder.CreateIndex(
                name: "IX_WorkShifts_UserId",
                table: "WorkShifts",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the tables that nothing references first. Dropping a table also drops its
            // indexes and constraints. All stored data is lost.
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "Currencies");

            migrationBuilder.DropTable(
                name: "InvoiceDetails");

            migrationBuilder.DropTable(
                name: "InvoicePayments");

            migrationBuilder.DropTable(
                name: "JournalEntryLines");

            migrationBuilder.DropTable(
                name: "ProductComponent");

            migrationBuilder.DropTable(
                name: "Vouchers");

            migrationBuilder.DropTable(
                name: "WorkShifts");

            // InvoiceHeaders is dropped only after InvoiceDetails and InvoicePayments, which point
            // at it, are gone.
            migrationBuilder.DropTable(
                name: "InvoiceHeaders");

            // Accounts goes after JournalEntryLines. Its self-reference is removed with the table
            // itself.
            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "CostCenters");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            // Products goes after InvoiceDetails and ProductComponent, the tables that referenced
            // it.
            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "Suppliers");

            // Users goes after AuditLogs, InvoiceHeaders and WorkShifts, the three tables that
            // pointed at it.
            migrationBuilder.DropTable(
                name: "Users");

            // Categories is dropped last because Products, which referenced it, is already gone.
            migrationBuilder.DropTable(
                name: "Categories");
        }
    }
}
