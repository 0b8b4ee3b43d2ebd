// Stands in for SQL Server, which can't be had here: UseSqlServer hands the connection string
// on to the SQLite provider (Microsoft.EntityFrameworkCore.Sqlite). Built in off Windows only.
namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerStandIn
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString) =>
            optionsBuilder.UseSqlite(connectionString);
    }
}
