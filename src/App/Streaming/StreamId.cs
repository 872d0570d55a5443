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
    RPC_PONG = 1,
    ROOM_PROPERTY = 2,
    PLAYER = 3,
    PLAYER_LEAVE = 4,
    ENTITY = 5,
    ENTITY_DESTROY = 6,
    ROOM_RPC = 7,
    ENTITY_RPC = 8,
    INPUT_ACK = 9
  }

  /// <summary>
  /// Flags of an ENTITY section: what it carries beyond the changed position axes, velocities and
  /// properties.
  /// </summary>
  [System.Flags]
  internal enum EntityFlags : byte
  {
    NONE = 0,
    TELEPORTED = 1,
    EXTRAPOLATE = 2,
    ROTATION = 4,
    SCALE = 8,
    PHYSICS = 16,
    IGNORE_GRAVITY = 32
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
