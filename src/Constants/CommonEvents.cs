/*
 * Single-bit flag values from 0x01 to 0x10, meant to be combined and tested bitwise.
 */
namespace Norrinix.Constants
{
  internal static class CommonEvents
  {
    public const int FLAG_ATT      = 0x01;
    public const int FLAG_DENY     = 0x02;
    public const int FLAG_ALLOWED  = 0x04;
    public const int FLAG_OPRBEGIN = 0x08;
    public const int FLAG_PASS     = 0x10;
  }
}
