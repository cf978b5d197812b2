// Stand-in for the game's own classes that src/ uses, which no registry serves: the player's
// inventory, with its private hand and hands, and the base class of the game's items.
using UnityEngine;

public class PlayerInventory : MonoBehaviour
{
    private Transform handTransform;
    private GameObject playerHands;

    /// <summary>
    /// Stand-in only: builds a player as the game spawns one: the root with this inventory, the camera
    /// at eye height, the hand under it, and the hands with their Animator. Only the local player's
    /// camera renders.
    /// </summary>
    public static GameObject CreatePlayer(string name, bool local)
    {
        GameObject player = new GameObject(name);
        PlayerInventory inventory = player.AddComponent<PlayerInventory>();

        GameObject camera = new GameObject("Main Camera");
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);

        if (local)
            camera.AddComponent<Camera>();

        GameObject hand = new GameObject("HandTransform");
        hand.transform.SetParent(camera.transform, false);
        hand.transform.localPosition = new Vector3(0.25f, -0.3f, 0.5f);
        inventory.handTransform = hand.transform;

        GameObject hands = new GameObject("PlayerHands");
        hands.transform.SetParent(camera.transform, false);
        hands.transform.localPosition = new Vector3(0f, -0.3f, 0.4f);
        Animator animator = hands.AddComponent<Animator>();
        animator.AddParameter("isHoldingItem", AnimatorControllerParameterType.Bool, false);
        animator.AddParameter("handsWidth", AnimatorControllerParameterType.Float, 0.3f);
        animator.AddParameter("handsClutching", AnimatorControllerParameterType.Float, 0.1f);
        inventory.playerHands = hands;

        return player;
    }
}

/// <summary>
/// An item of the game; it knows who holds it.
/// </summary>
public class Item : MonoBehaviour
{
    public PlayerInventory holder { get; private set; }

    protected virtual void OnPickedUp(PlayerInventory playerInventory)
    {
        holder = playerInventory;
    }

    protected virtual void OnDropped(PlayerInventory playerInventory)
    {
        holder = null;
    }
}
