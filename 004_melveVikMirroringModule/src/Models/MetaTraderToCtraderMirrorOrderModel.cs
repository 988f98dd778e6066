/*
 * Pairs a MetaTrader master order with the cTrader follower order copied from it. Each constructor
 * throws ArgumentNullException when the follower source is null and wraps it through the matching
 * CtraderOrderModel constructor. The position and market order forms also receive the follower
 * symbol so relative stop and take profit distances can be derived. The master record is stored as
 * given, null or not. The parameterless constructor leaves both properties null for callers to
 * fill in.
 */
using OpenAPI.Models;

namespace melveVik.MirroringModule.Models;

public class MetaTraderToCtraderMirrorOrderModel
{
    public MetaTraderToCtraderMirrorOrderModel(ProtoOAOrder slaveProtoOrder, MetaTraderOrderModel masterOrder)
    {
        if (slaveProtoOrder == null) throw new ArgumentNullException(nameof(slaveProtoOrder));

        SlaveOrder = new CtraderOrderModel(slaveProtoOrder);
        MasterOrder = masterOrder;
    }

    public MetaTraderToCtraderMirrorOrderModel(PendingOrder slaveOrder, MetaTraderOrderModel masterOrder)
    {
        if (slaveOrder == null) throw new ArgumentNullException(nameof(slaveOrder));

        SlaveOrder = new CtraderOrderModel(slaveOrder);
        MasterOrder = masterOrder;
    }

    public MetaTraderToCtraderMirrorOrderModel(ProtoOAPosition slaveProtoPosition,
        CtraderAccountsModule.Models.SymbolModel slaveSymbol, MetaTraderOrderModel masterOrder)
    {
        if (slaveProtoPosition == null) throw new ArgumentNullException(nameof(slaveProtoPosition));

        SlaveOrder = new CtraderOrderModel(slaveProtoPosition, slaveSymbol);
        MasterOrder = masterOrder;
    }

    public MetaTraderToCtraderMirrorOrderModel(MarketOrder slavePosition,
        CtraderAccountsModule.Models.SymbolModel slaveSymbol, MetaTraderOrderModel masterOrder)
    {
        if (slavePosition == null) throw new ArgumentNullException(nameof(slavePosition));

        SlaveOrder = new CtraderOrderModel(slavePosition, slaveSymbol);
        MasterOrder = masterOrder;
    }

    public MetaTraderToCtraderMirrorOrderModel()
    {
    }

    public CtraderOrderModel SlaveOrder { get; set; }

    public MetaTraderOrderModel MasterOrder { get; set; }
}
