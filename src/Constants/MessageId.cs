/*
 * Numeric ids for protocol messages. Every *_REQUEST id has a matching *_REPLY one higher, such as
 * 107/108 and 262/263. ServerCommunicator's ping loop sends GATE_PING_REQUEST. The three MSGTYPE
 * values are compared with the first int of each incoming message: the dispatcher routes ASYNC
 * messages by code and REPLY messages by transaction id, and ignores all others.
 */
namespace Norrinix.Constants
{
  internal static class MessageId
  {
    public const int GATE_LOGINV3_REQUEST         = 107;
    public const int GATE_LOGINV3_REPLY           = 108;
    public const int GATE_ASYNC_CANCELREQUEST     = 144;
    public const int GATE_GETCEINFO_REQUEST       = 262;
    public const int GATE_GETCEINFO_REPLY         = 263;
    public const int GATE_GETAPINFO_REQUEST       = 264;
    public const int GATE_GETAPINFO_REPLY         = 265;
    public const int GATE_PING_REQUEST            = 29;
    public const int GATE_PING_REPLY              = 30;
    public const int GATE_ASYNC_SUBEMPS_START     = 268;
    public const int GATE_ASYNC_SUBEMPS_UPDATE    = 269;
    public const int GATE_GETEMPINFO_REQUEST       = 266;
    public const int GATE_GETEMPINFO_REPLY         = 267;
    public const int GATE_ASYNC_SUBCE             = 270;
    public const int GATE_ASYNC_CE                = 271;
    public const int GATE_ASYNC_SETDEVMODE        = 272;
    public const int GATE_ASYNC_REMOTEKD2         = 122;
    public const int GATE_ASYNC_OPRACTION         = 118;

    public const int MSGTYPE_ASYNC                = 0;
    public const int MSGTYPE_REQUEST              = 1;
    public const int MSGTYPE_REPLY                = 2;
  }
}
