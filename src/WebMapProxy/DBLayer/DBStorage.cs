/*
 * Entity Framework context over the Org and OrgGroup tables on SQL Server, using the connection
 * string from the database settings. Queries return untracked entities, and changes are not
 * detected automatically. Each instance gets a process-wide sequence number and a creation time,
 * which ToString reports along with its lifetime in milliseconds.
 */
using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;

namespace WebMapProxy.DBLayer
{
  public class DBStorage : DbContext
  {
    private readonly string connectionString;
    private readonly ILogger logger;
    public DbSet<DBOrg> Orgs { get; set; }
    public DbSet<DBOrgGroup> OrgGroups { get; set; }

    readonly DateTime created = DateTime.UtcNow;
    static int counter;
    readonly int connectionId;

    public DBStorage(SettingsDatabase settings, ILogger<DBStorage> logger)
    {
      this.logger = logger;
      this.connectionString = settings.ConnectionString;
      ChangeTracker.AutoDetectChangesEnabled = false;
      ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
      // Interlocked keeps the number unique when contexts are created on several threads at once.
      connectionId = Interlocked.Increment(ref counter);
    }

    public override void Dispose()
    {
      base.Dispose();
    }

    public override string ToString()
    {
      return $"DBStorage[{connectionId}], lifetime: {(int)DateTime.UtcNow.Subtract(created).TotalMilliseconds} ms";
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
      if (!optionsBuilder.IsConfigured)
      {
        optionsBuilder.UseSqlServer(connectionString);
      }
    }
  }
}
