/*
 * Declares the callbacks a MetaTraderAccountListener raises on an exception or when it reports a
 * batch of orders.
 */
using melveVik.MirroringModule.Models;

namespace melveVik.MirroringModule.Helpers;

public delegate void ExceptionEventHandler(MetaTraderAccountListener sender, Exception e);
public delegate void OrdersChangedHandler(MetaTraderAccountListener sender, MetaTraderOrderModel[] orders);
