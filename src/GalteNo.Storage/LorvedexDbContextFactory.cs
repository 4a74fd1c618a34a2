/*
 * Builds a SQLite-backed context at design time for Entity Framework Core tooling, pointing at the
 * database file under local application data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GalteNo.Storage;

public sealed class LorvedexDbContextFactory : IDesignTimeDbContextFactory<LorvedexDbContext>
{
    public LorvedexDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<LorvedexDbContext>();
        optionsBuilder.UseSqlite($"Data Source={StoragePaths.DatabasePath}");

        return new LorvedexDbContext(optionsBuilder.Options);
    }
}
