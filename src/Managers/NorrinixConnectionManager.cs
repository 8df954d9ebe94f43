using System;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Client;

namespace Norrinix.Managers
{
  /// <summary>
  /// Reports a change in whether the controller at uri is connected.
  /// </summary>
  public delegate void AccessControllerConnectedStateChange(
    Uri  uri,
    bool connected);

  /// <summary>
  /// Opens and drops the client's link and tells the framework whether the system is connected.
  /// </summary>
  class NorrinixConnectionManager : ACConnectionManager
  {
    private readonly NorrinixClient _client;

    public NorrinixConnectionManager(NorrinixClient client)
    {
      _client = client;
      _client.Connected += client_Connected;
      _client.Disconnected += client_Disconnected;
    }

    public void Close()
    {
      _client.Connected -= client_Connected;
      _client.Disconnected -= client_Disconnected;
    }

    public override void Connect()
    {
      _client.LoadServerCommunicator();
    }

    /// <summary>
    /// Closing the client detaches it from its link before the link goes down, so the client
    /// raises no Disconnected here and the framework is told directly.
    /// </summary>
    public override void Disconnect()
    {
      _client.Close();
      FireACSystemConnectionStateChanged(false);
    }

    void client_Connected(object sender, EventArgs e)
    {
      FireACSystemConnectionStateChanged(true);
    }

    void client_Disconnected(object sender, EventArgs e)
    {
      FireACSystemConnectionStateChanged(false);
    }
  }
}
