/*
 * Tests the data layer on real databases: seeding builds a chart of accounts as a tree and a
 * second run adds nothing, the migrations match the model, the default context points at SQL
 * Server, and the database refuses to delete products that are still in use. Tests that write data
 * use a TestDb with a fresh context for each step, so each later check starts with nothing tracked
 * from the step before.
 */
using System.Linq;
using Jaltatec.Helpers;
using Jaltatec.Models;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Jaltatec.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void Seed_BuildsChartOfAccountsWithParents_AndSecondCallAddsNothing()
        {
            using var testDb = new TestDb();
            using (var db = testDb.NewContext())
            {
                DataSeeder.Seed(db);
            }

            using (var db = testDb.NewContext())
            {
                var accounts = db.Accounts.Include(a => a.ParentAccount).ToList();
                // The tree has five roots, and each of them must be at level 1.
                Assert.Equal(5, accounts.Count(a => a.ParentAccountId == null));
                Assert.All(accounts.Where(a => a.ParentAccountId == null), a => Assert.Equal(1, a.Level));
                Assert.All(accounts.Where(a => a.Level > 1), a =>
                {
                    Assert.NotNull(a.ParentAccount);
                    Assert.Equal(a.Level - 1, a.ParentAccount.Level);
                    // A child's code must begin with as many characters of its parent's code as
                    // the parent's level; for example, a level-2 parent coded 12 needs children
                    // whose codes start with 12.
                    Assert.StartsWith(a.ParentAccount.AccountCode.Substring(0, a.ParentAccount.Level), a.AccountCode);
                });
                // At least one account sits at level 4, so the tree is at least four deep.
                Assert.Contains(accounts, a => a.Level == 4);

                int count = accounts.Count;
                // Seeding again on a context that already has the accounts must leave the row
                // count unchanged.
                DataSeeder.Seed(db);
                Assert.Equal(count, db.Accounts.Count());
            }
        }

        [Fact]
        public void Migrations_AreInStepWithTheModel()
        {
            // The checks read the compiled model and the migrations in the assembly, and compare
            // the model against the last migration.
            var options = new DbContextOptionsBuilder<OperaPosDbContext>()
                .UseSqlServer("Server=.;Database=JaltaTec;Trusted_Connection=True;")
                .Options;
            using var db = new OperaPosDbContext(options);

            Assert.False(db.Database.HasPendingModelChanges());
            Assert.NotEmpty(db.Database.GetMigrations());
        }

        [Fact]
        public void DefaultContext_UsesSqlServerFromTheProgramSettings()
        {
            // The parameterless constructor has to set its own provider and connection string; the
            // test reads the database name back from that connection string.
            using var db = new OperaPosDbContext();

            Assert.True(db.Database.IsSqlServer());
            Assert.Equal("JaltaTec", new SqlConnectionStringBuilder(db.Database.GetConnectionString()).InitialCatalog);
        }

        [Fact]
        public void Database_RefusesToDeleteAProductThatIsSoldOrUsedInARecipe()
        {
            using var testDb = new TestDb();
            using (var db = testDb.NewContext())
            {
                var user = new User { FullName = "كاشير", Username = "c", PasswordHash = "p", Role = "Cashier" };
                var flour = new Product { ProductName = "طحين", Barcode = "1" };
                var bread = new Product { ProductName = "خبز", Barcode = "2", IsComposite = true };
                var invoice = new InvoiceHeader { TransactionType = "Sale", User = user, TotalAmount = 5 };
                db.AddRange(user, flour, bread, invoice);
                // Flour is an ingredient of bread, and bread is on a sale line, so each product is
                // referenced in a different way.
                db.ProductComponent.Add(new ProductComponent { ParentProduct = bread, ChildProduct = flour, QuantityNeeded = 0.5m });
                db.InvoiceDetails.Add(new InvoiceDetail { Invoice = invoice, Product = bread, Quantity = 1, UnitTestPrice = 5, TotalPrice = 5 });
                db.SaveChanges();
            }

            using (var db = testDb.NewContext())
            {
                // A new context loads the recipe, which shows that both of its product links were
                // saved.
                var recipe = db.ProductComponent.Include(c => c.ParentProduct).Include(c => c.ChildProduct).Single();
                Assert.Equal("خبز", recipe.ParentProduct.ProductName);
                Assert.Equal("طحين", recipe.ChildProduct.ProductName);
            }

            // كما في شاشة المخزون: الحذف يُرفض من القاعدة إن كان الصنف مستخدماً
            using (var db = testDb.NewContext())
            {
                // Only the product itself is loaded here, so the DbUpdateException comes from the
                // save being rejected.
                db.Products.Remove(db.Products.Single(p => p.Barcode == "1"));
                Assert.Throws<DbUpdateException>(() => db.SaveChanges());
            }

            using (var db = testDb.NewContext())
            {
                // The recipe is removed first, so the sale line is the only reference left and the
                // second refusal is due to the invoice.
                db.ProductComponent.RemoveRange(db.ProductComponent);
                db.SaveChanges();
                db.Products.Remove(db.Products.Single(p => p.Barcode == "2"));
                Assert.Throws<DbUpdateException>(() => db.SaveChanges());
            }
        }
    }
}
