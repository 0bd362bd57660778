/*
 * Entity Framework Core context over the POS SQL Server database, with one set per table. Built
 * without options, it reads the connection string from the application settings; options passed to
 * the other constructor take precedence. Every decimal column is mapped as decimal(18,4), and keys
 * that don't follow the Id naming convention are declared. After all relationships are set, every
 * foreign key is switched to restrict deletes, so a row that others still reference can't be
 * removed.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Jaltatec.Models
{
    public class OperaPosDbContext : DbContext
    {
        /// <summary>
        /// Used where code creates the context directly, as ShiftManager does; OnConfiguring then
        /// supplies the SQL Server connection.
        /// </summary>
        public OperaPosDbContext()
        {
        }

        public OperaPosDbContext(DbContextOptions<OperaPosDbContext> options) : base(options)
        {
        }

        public DbSet<Account> Accounts { get; set; }
        public DbSet<AppSetting> AppSettings { get; set; }
        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<CostCenter> CostCenters { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<InvoiceDetail> InvoiceDetails { get; set; }
        public DbSet<InvoiceHeader> InvoiceHeaders { get; set; }
        public DbSet<InvoicePayment> InvoicePayments { get; set; }
        public DbSet<JournalEntry> JournalEntries { get; set; }
        public DbSet<JournalEntryLine> JournalEntryLines { get; set; }
        public DbSet<ProductComponent> ProductComponent { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Supplier> Suppliers { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Voucher> Vouchers { get; set; }
        public DbSet<WorkShift> WorkShifts { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Skipped when options came through the other constructor, so an injected provider or
            // connection isn't overridden.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlServer(GetConnectionString());
            }
        }

        // في دالة مستقلة حتى لا تُحمَّل مكتبة الإعدادات إلا عند الحاجة
        private static string GetConnectionString() => Properties.Settings.Default.ConnectionString;

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Applies to every decimal property in the model: up to 18 digits with 4 after the
            // point, so 12.3456 fits but a fifth decimal place doesn't.
            configurationBuilder.Properties<decimal>().HavePrecision(18, 4);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // EF would look for InvoiceHeaderId, WorkShiftId and the like, so these keys with
            // shorter names must be declared explicitly.
            modelBuilder.Entity<InvoiceHeader>().HasKey(i => i.InvoiceId);
            modelBuilder.Entity<InvoiceDetail>().HasKey(d => d.DetailId);
            modelBuilder.Entity<JournalEntry>().HasKey(j => j.EntryId);
            modelBuilder.Entity<JournalEntryLine>().HasKey(l => l.LineId);
            modelBuilder.Entity<WorkShift>().HasKey(s => s.ShiftId);

            // Self-reference: an account may have a parent account, and InverseParentAccount holds
            // its children.
            modelBuilder.Entity<Account>()
                .HasOne(a => a.ParentAccount)
                .WithMany(a => a.InverseParentAccount)
                .HasForeignKey(a => a.ParentAccountId);

            // ProductComponent has two Product navigations, so each gets its own foreign key;
            // WithMany() without an argument leaves Product with no collection back to its
            // components.
            modelBuilder.Entity<ProductComponent>()
                .HasOne(c => c.ParentProduct).WithMany().HasForeignKey(c => c.ParentProductId);
            modelBuilder.Entity<ProductComponent>()
                .HasOne(c => c.ChildProduct).WithMany().HasForeignKey(c => c.ChildProductId);

            // SQL Server يرفض مسارات الحذف المتتالي المتعددة، والشاشات تحذف التفاصيل بنفسها
            // وتعتمد على رفض القاعدة لحذف صنف مستخدم
            foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            {
                // Runs after every relationship above is configured, so it covers them all,
                // including both ProductComponent keys.
                fk.DeleteBehavior = DeleteBehavior.Restrict;
            }
        }
    }
}
