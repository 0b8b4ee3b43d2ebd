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
      // leaves c empty and c[0] throws.
      var c = hosts.Split(SPLIT_CHARS, StringSplitOptions.RemoveEmptyEntries);
      Host = c[0].ToLower();
      // A single host fills both Host and HostService.
      HostService = c.Length > 1 ? c[1].ToLower() : c[0];
    }

    public override string ToString()
    {
      return Host + "," + HostService;
    }
  }
}
