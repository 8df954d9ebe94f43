/*
 * String ids for door commands. Each value is its member name with a "DC_" prefix, keeping them
 * apart from other id sets.
 */
namespace Norrinix.Constants
{
  internal static class DoorCommandId
  {
    public const string Lock      = "DC_Lock";
    public const string Unlock    = "DC_Unlock";
    public const string Normal    = "DC_Normal";
    public const string OpenA     = "DC_OpenA";
    public const string OpenB     = "DC_OpenB";
    public const string OprAllow  = "DC_OprAllow";
    public const string OprDeny   = "DC_OprDeny";
  }
}
