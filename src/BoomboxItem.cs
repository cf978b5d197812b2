/// <summary>
/// Item subclass whose pickup and drop overrides only call the base behavior.
/// </summary>
public class BoomboxItem : Item
{
    protected override void OnPickedUp(PlayerInventory playerInventory)
    {
        base.OnPickedUp(playerInventory);
    }

    protected override void OnDropped(PlayerInventory playerInventory)
    {
        base.OnDropped(playerInventory);
    }
}
