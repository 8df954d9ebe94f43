/*
 * String id for the unknown common status, prefixed "CS_".
 */
namespace Norrinix.Constants
{
  internal static class CommonStatusId
  {
    public const string Unknown = "CS_Unknown";
  }
}
