/*
 * Id prefers PositionId and falls back to OrderId while PositionId is 0: order 5 with position 0
 * gives 5, and with position 9 gives 9.
 */
namespace melveVik.MirroringModule.Models;

public class CtraderOrderLabelModel
{
    public string ProfileName { get; }
    public long OrderId { get; }

    public long PositionId { get; set; }

    public long Id
    {
        get => PositionId == default ? OrderId : PositionId;
    }

    public CtraderOrderLabelModel(string profileName, long orderId)
    {
        ProfileName = profileName;
        OrderId = orderId;
    }
}
