using System;
using WebMapProxy.DBLayer;
using DBLayer.Interfaces;

namespace WebMapProxy
{
  public class RedirectItem
  {
    private static readonly char[] SPLIT_CHARS = new[] { ',', ';' };

    public readonly string ID;
    public readonly string UID;

    public readonly string Host;
    public readonly string HostService;

    internal RedirectItem(int id, Guid uid, string hosts)
    {
      ID = id.ToString();
      UID = uid.ToString();
      // Empty entries are dropped, so "a,,b" gives a and b; an empty or separator-only string
      // leaves parts empty and parts[0] throws.
      var parts = hosts.Split(SPLIT_CHARS, StringSplitOptions.RemoveEmptyEntries);
      Host = parts[0].ToLower();
      // A single host fills both Host and HostService.
      HostService = parts.Length > 1 ? parts[1].ToLower() : parts[0];
    }

    public override string ToString()
    {
      return Host + "," + HostService;
    }
  }
}
