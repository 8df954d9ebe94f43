using System;

namespace Norrinix.Managers
{
  /// <summary>
  /// Reports a change in whether the controller at uri is connected.
  /// </summary>
  public delegate void AccessControllerConnectedStateChange(
    Uri  uri,
    bool connected);
}
