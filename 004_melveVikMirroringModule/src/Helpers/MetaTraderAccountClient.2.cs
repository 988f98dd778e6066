/*
 * Declares the callbacks a MetaTraderAccountClient raises when the server disconnects or sends
 * text.
 */
namespace melveVik.MirroringModule.Helpers;

public delegate void ServerDisconnectedEventHandler(MetaTraderAccountClient client);
public delegate void ServerMessageReceivedEventHandler(MetaTraderAccountClient client, string message);
