/*
 * Declares the callbacks a MetaTraderAccountServer raises when a TCP client sends text or
 * disconnects.
 */
using System.Net.Sockets;

namespace melveVik.MirroringModule.Helpers;

public delegate void ClientMessageReceivedEventHandler(MetaTraderAccountServer server, TcpClient client, string message);
public delegate void ClientDisconnectedEventHandler(MetaTraderAccountServer server, TcpClient client);
