/*
 * Enums for an encoder's connection state and its server protocol.
 */
namespace BroadcasterPro.Streaming;

public enum EncoderState { Stopped, Connecting, Connected, Reconnecting, Failed }
public enum ServerType { Icecast2, ShoutcastV1, ShoutcastV2 }
