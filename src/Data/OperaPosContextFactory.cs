using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Jaltatec.Models;

namespace Jaltatec.Data
{
    public class OperaPosContextFactory : IDesignTimeDbContextFactory<OperaPosDbContext>
    {
        // This factory is used ONLY by EF Core tools during development.
        // It should never be called at runtime. Keep it as a safety net.
        public OperaPosDbContext CreateDbContext(string[] args)
        {
            // The args array is ignored, so every design-time command targets the same LocalDB
            // database named below, whatever arguments the tools pass.
            var optionsBuilder = new DbContextOptionsBuilder<OperaPosDbContext>();

            // Fallback connection used only during EF design-time operations
            // (e.g., when running `dotnet ef migrations add`).
            optionsBuilder.UseSqlServer(
                "Server=(localdb)\\mssqllocaldb;Database=JaltaTec_Design;Trusted_Connection=True;");

            return new OperaPosDbContext(optionsBuilder.Options);
        }
    }
}
