namespace App.Streaming
{
  /// <summary>
  /// The kind of a message, sent with each message that a frame channel carries.
  /// </summary>
  internal enum StreamId : byte
  {
    // Client to server
    MODEL_CHECKSUM = 1,
    AUTHENTICATE = 2,
    RPC = 3,
    INPUT = 4,
    INPUT_STATE = 5,
    PING = 6,
    RPC_PING = 7,

    // Server to client
    MODEL_REPLY = 20,
    AUTH_REPLY = 21,
    FRAME = 22,
    PONG = 23
  }

  /// <summary>
  /// The sections of a FRAME message after its times, each starting with its tag; END closes the
  /// frame.
  /// </summary>
  internal enum FrameSection : byte
  {
    END = 0,
    RPC_PONG = 1
  }

  /// <summary>
  /// Whom an RPC message is called on.
  /// </summary>
  internal enum RPCTarget : byte
  {
    ROOM = 0,
    ENTITY = 1,
    ENTITIES = 2
  }
}
