namespace Norrinix.Resources
{
  /// <summary>
  /// Display names and tooltips of the system's properties, as the host shows them to an
  /// administrator.
  /// </summary>
  internal static class StringResources
  {
    public const string ACAddress        = "Адрес сервера";
    public const string ACAddressTooltip = "Имя или IP-адрес сервера Norrinix";
    public const string ACPort           = "Порт";
    public const string ACPortTooltip    = "TCP-порт сервера Norrinix";
    public const string ACUsername        = "Имя пользователя";
    public const string ACUsernameTooltip = "Пользователь для входа на сервер Norrinix";
    public const string ACPassword        = "Пароль";
    public const string ACPasswordTooltip = "Пароль пользователя";
  }
}
