/*
 * Combinable bit flags, one per organisation setting; RestrictView | Cache gives 0x0009.
 */
using System;

namespace WebMapProxy.DBLayer
{
  [Flags()]
  public enum OrgInheritance
  {
    RestrictView = 0x0001,
    RestrictMaps = 0x0002,
    RestrictChannels = 0x0004,

    Cache = 0x0008,
    Flags = 0x0010,
    RefreshTime = 0x0020,
    RedirectHost = 0x0040,
  }
}
