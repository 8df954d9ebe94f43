/*
 * String ids for door statuses. Each value is its member name with a "DS_" prefix.
 */
using System;

namespace Norrinix.Constants
{
  internal static class DoorStatusId
  {
    public const String Unknown  = "DS_Unknown";
    public const String Open     = "DS_Open";
    public const String Closed   = "DS_Closed";
    public const String Locked   = "DS_Locked";
    public const String Unlocked = "DS_Unlocked";
    public const String Normal   = "DS_Normal";
  }
}
