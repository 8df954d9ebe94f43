/*
 * String id constant for the open command, prefixed "APC_".
 */
namespace Norrinix.Constants
{
  internal static class ApCommandId
  {
    public const string Open = "APC_OPEN";
  }
}
