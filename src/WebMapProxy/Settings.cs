/*
 * Holds configuration for the database (connection string, Period) and for servers (Default,
 * Cache); DBStorage reads the connection string.
 */
namespace WebMapProxy
{
  public class Settings
  {
    public SettingsDatabase Database { get; set; }
    public SettingsServers Servers { get; set; }
  }

  public class SettingsDatabase
  {
    public string ConnectionString { get; set; }
    public int Period { get; set; }
  }

  public class SettingsServers
  {
    public string Default { get; set; }
    public bool Cache { get; set; }
  }
}
