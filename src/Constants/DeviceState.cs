/*
 * Single-bit device state flags from 0x01 to 0x20, so one int can carry several states combined
 * with bitwise OR.
 */
namespace Norrinix.Constants
{
  internal static class DeviceState
  {
    public const int STATE_ONLINE       = 0x01;  // online
    public const int STATE_MNG_LOCKED   = 0x02;  // locked
    public const int STATE_MNG_UNLOCKED = 0x04;  // unlocked
    public const int STATE_MNG_NORMAL   = 0x08;  // normal
    public const int STATE_OPENED       = 0x10;  // open
    public const int STATE_CLOSED       = 0x20;  // close
  }
}
