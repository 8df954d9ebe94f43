/*
 * String ids for object types. Each value is its member name with a "T_" prefix.
 */
namespace Norrinix.Constants
{
  internal static class TypeId
  {
    public const string Server           = "T_Server";
    public const string AccessPoint      = "T_AccessPoint";
    public const string Door             = "T_Door";
    public const string DoorController   = "T_DoorController";
  }
}
