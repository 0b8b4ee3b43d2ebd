// Stands in for the Windows Event Log, which these machines lack; built in off Windows only.
// WriteEntry writes the entry (source, type, id and message) to standard error.
namespace System.Diagnostics
{
  public enum EventLogEntryType
  {
    Error = 1,
  }

  public static class EventLog
  {
    public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID) =>
      Console.Error.WriteLine($"{source}: {type} {eventID}{Environment.NewLine}{message}");
  }
}
