/*
 * Pairs a master cTrader order with the follower order copied from it, each wrapped as a
 * CtraderOrderModel. Each constructor rejects a null follower source and builds SlaveOrder through
 * the matching CtraderOrderModel constructor. It passes the follower symbol where relative stop
 * and take profit distances must be derived. The master is stored as given, without a null check.
 * The parameterless constructor leaves both sides null for callers that set the properties
 * themselves.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Models;

namespace melveVik.MirroringModule.Models;

public class CtraderToCtraderMirrorOrderModel
{
    public CtraderToCtraderMirrorOrderModel(ProtoOAOrder slaveProtoOrder, CtraderOrderModel masterOrder)
    {
        if (slaveProtoOrder == null) throw new ArgumentNullException(nameof(slaveProtoOrder));

        SlaveOrder = new CtraderOrderModel(slaveProtoOrder);
        MasterOrder = masterOrder;
    }

    public CtraderToCtraderMirrorOrderModel(PendingOrder slaveOrder, CtraderOrderModel masterOrder)
    {
        if (slaveOrder == null) throw new ArgumentNullException(nameof(slaveOrder));

        SlaveOrder = new CtraderOrderModel(slaveOrder);
        MasterOrder = masterOrder;
    }

    public CtraderToCtraderMirrorOrderModel(ProtoOAPosition slaveProtoPosition, SymbolModel slaveSymbol,
        CtraderOrderModel masterOrder)
    {
        if (slaveProtoPosition == null) throw new ArgumentNullException(nameof(slaveProtoPosition));

        SlaveOrder = new CtraderOrderModel(slaveProtoPosition, slaveSymbol);
        MasterOrder = masterOrder;
    }

    public CtraderToCtraderMirrorOrderModel(MarketOrder marketOrder, SymbolModel slaveSymbol,
        CtraderOrderModel masterOrder)
    {
        if (marketOrder == null) throw new ArgumentNullException(nameof(marketOrder));

        SlaveOrder = new CtraderOrderModel(marketOrder, slaveSymbol);
        MasterOrder = masterOrder;
    }

    public CtraderToCtraderMirrorOrderModel()
    {
    }

    public CtraderOrderModel SlaveOrder { get; set; }

    public CtraderOrderModel MasterOrder { get; set; }
}
