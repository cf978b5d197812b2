/*
 * Tests the boombox plug-in from the player's side. Each test builds a fresh World and drives it
 * with key presses and turns. It then reads back three things: the engine objects by name, the
 * captured console log, and private plug-in fields through reflection. F8 spawns the boombox, E
 * picks it up or drops it, and minus or equals change the volume. Every World is disposed through
 * using, so each test starts with no boombox and an empty Music folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class BoomboxTests
{
    [Fact]
    public void AllSixPluginsLoadAndLogTheirStart()
    {
        using World world = new World();

        // The six plug-ins are counted as BaseUnityPlugin components under the loader's manager
        // object.
        Assert.Equal(6, BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponentsInChildren<BepInEx.BaseUnityPlugin>().Length);
        Assert.Contains("[MULTIPLAYER] 1.3 loaded", world.Log);
        Assert.Contains("Custom Boombox 1.5.0 запущен!", world.Log);
        Assert.Contains("Модель загружена", world.Log);
    }

    [Fact]
    public void WithoutTheBundleF8DoesNothing()
    {
        // The asset bundle beside the test binaries is renamed so that loading it fails. The
        // finally block renames it back, so later tests can still load it even when an assertion
        // here throws.
        string bundle = Path.Combine(AppContext.BaseDirectory, "customboombox");
        File.Move(bundle, bundle + ".away");

        try
        {
            using World world = new World();
            world.Press("f8");

            Assert.Contains("Не удалось загрузить customboombox.", world.Log);
            // A null activeBoombox and no object named CustomBoombox show that a failed F8 leaves
            // nothing half built behind.
            Assert.Null(world.Boombox);
            Assert.Empty(World.Named("CustomBoombox"));
        }
        finally
        {
            File.Move(bundle + ".away", bundle);
        }
    }

    [Fact]
    public void F8SpawnsOneLitBoomboxInFrontOfTheCamera()
    {
        using World world = new World();
        world.Press("f8");
        GameObject first = world.Boombox;
        world.Press("f8");

        GameObject boombox = Assert.Single(World.Named("CustomBoombox"));
        // Unity's == reports a destroyed object as null, so this proves the second F8 destroyed
        // the first boombox. Assert.Null would not see the destruction, because the C# reference
        // is still set.
        Assert.True(first == null);
        // The player has not been turned, so the expected spawn point is 1.6 up and 2 ahead along
        // z.
        World.Near(new Vector3(0f, 1.6f, 2f), boombox.transform.position);
        Assert.Equal("BoomboxBody_URP_Lit", boombox.GetComponent<MeshRenderer>().sharedMaterial.name);
        // A freshly spawned boombox is physical; it turns kinematic only while held.
        Assert.False(boombox.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void EPicksUpFollowsTheTurnAndDrops()
    {
        using World world = new World();
        world.Press("f8");
        world.Press("e");
        GameObject boombox = world.Boombox;

        // While held, the boombox sits at (0, 1.25, 0.95) with physics and its collider switched
        // off, so it cannot push the player.
        World.Near(new Vector3(0f, 1.25f, 0.95f), boombox.transform.position);
        Assert.True(boombox.GetComponent<Rigidbody>().isKinematic);
        Assert.False(boombox.GetComponent<Collider>().enabled);

        world.Turn(90f);
        // Turn only sets the rotation, so one frame must run before the held boombox follows.
        // After a 90° yaw the forward offset on z moves to x, giving (0.95, 1.25, 0).
        Engine.Frame();
        World.Near(new Vector3(0.95f, 1.25f, 0f), boombox.transform.position);

        world.Press("e");
        // The drop puts the boombox 1.5 ahead along the new facing at height 1.2, and restores
        // both physics and the collider.
        World.Near(new Vector3(1.5f, 1.2f, 0f), boombox.transform.position);
        Assert.False(boombox.GetComponent<Rigidbody>().isKinematic);
        Assert.True(boombox.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void EFacingAwayMisses()
    {
        using World world = new World();
        world.Press("f8");
        world.Turn(180f);
        world.Press("e");

        // With the player turned 180°, E finds nothing to take, so isHolding stays false and the
        // boombox stays at its spawn point.
        Assert.False((bool)world.Field<CustomBoombox>("isHolding"));
        World.Near(new Vector3(0f, 1.6f, 2f), world.Boombox.transform.position);
    }

    [Fact]
    public void DisplayShowsVolumeAndRestingBarsOnTheCurrentBoombox()
    {
        using World world = new World();
        world.Press("f8");
        // Exactly one display exists, and it is a child of the current boombox.
        Transform display = Assert.Single(World.Named("Boombox Digital Display")).transform;
        Assert.Same(world.Boombox.transform, display.parent);
        TextMesh text = display.GetComponentInChildren<TextMesh>();

        // The volume starts at 70%. Minus lowers it by 10, while equals and numpadPlus each raise
        // it by 10: 70 → 60 → 70 → 80.
        Assert.Equal("VOL70%", text.text);
        Assert.Equal(13, display.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("Equalizer Bar")));
        Assert.Contains(display.GetComponentsInChildren<Transform>(), t => t.name == "Pink Border");
        Assert.Contains(display.GetComponentsInChildren<Transform>(), t => t.name == "Dark Screen");

        world.Press("minus");
        Assert.Equal("VOL60%", text.text);
        world.Press("equals");
        world.Press("numpadPlus");
        Assert.Equal("VOL80%", text.text);

        // After a second F8 there is still exactly one display, and it hangs under the new
        // boombox.
        world.Press("f8");
        Assert.Same(world.Boombox.transform, Assert.Single(World.Named("Boombox Digital Display")).transform.parent);
    }

    [Fact]
    public void VolumeStaysBetweenZeroAndHundred()
    {
        using World world = new World();
        world.Press("f8");
        TextMesh text = world.Boombox.GetComponentInChildren<TextMesh>();

        // Nine minus presses from 70 would reach -20, and twelve equals presses from 0 would reach
        // 120. The display reads 0% and 100%, so the volume is clamped at both ends.
        for (int i = 0; i < 9; i++)
            world.Press("minus");

        Assert.Equal("VOL0%", text.text);

        for (int i = 0; i < 12; i++)
            world.Press("equals");

        Assert.Equal("VOL100%", text.text);
    }

    [Fact]
    public void HeldBoomboxPosesTheHandsAndTheDropRestoresThem()
    {
        using World world = new World();
        Animator hands = world.player.GetComponentInChildren<Animator>();
        Vector3 restingPosition = hands.transform.localPosition;
        world.Press("f8");
        world.Press("e");

        // Picking up sets the hand animator to isHoldingItem, with width and clutching at 0.55,
        // and moves the hands back 0.035 on local z.
        Assert.True(hands.GetBool("isHoldingItem"));
        Assert.Equal(0.55f, hands.GetFloat("handsWidth"));
        Assert.Equal(0.55f, hands.GetFloat("handsClutching"));
        World.Near(restingPosition + new Vector3(0f, 0f, -0.035f), hands.transform.localPosition);

        world.Press("e");
        Assert.False(hands.GetBool("isHoldingItem"));
        // The drop sets the fixed values 0.3 and 0.1 and returns the hands to their resting
        // position.
        Assert.Equal(0.3f, hands.GetFloat("handsWidth"));
        Assert.Equal(0.1f, hands.GetFloat("handsClutching"));
        World.Near(restingPosition, hands.transform.localPosition);
    }

    [Fact]
    public void SceneLoadDestroysTheBoomboxAndF8MakesANewOne()
    {
        using World world = new World();
        world.Press("f8");
        // The scene change needs one frame to take effect. After it the boombox is gone, yet all
        // six plug-ins survive and F8 still works.
        SceneManager.LoadScene("Cave");
        Engine.Frame();

        Assert.Empty(World.Named("CustomBoombox"));
        Assert.Equal(6, BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponentsInChildren<BepInEx.BaseUnityPlugin>().Length);

        world.Press("f8");
        Assert.Single(World.Named("CustomBoombox"));
    }

    [Fact]
    public void BoomboxItemDefersPickupAndDropToTheGame()
    {
        using World world = new World();
        // BoomboxItem is tested alone on a bare object. OnPickedUp and OnDropped are non-public,
        // so they are called through reflection. The first stores the inventory as holder, and the
        // second clears it.
        BoomboxItem item = new GameObject("Item").AddComponent<BoomboxItem>();
        PlayerInventory inventory = world.player.GetComponent<PlayerInventory>();
        MethodInfo pickedUp = typeof(BoomboxItem).GetMethod("OnPickedUp", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo dropped = typeof(BoomboxItem).GetMethod("OnDropped", BindingFlags.Instance | BindingFlags.NonPublic);

        pickedUp.Invoke(item, new object[] { inventory });
        Assert.Same(inventory, item.holder);
        dropped.Invoke(item, new object[] { inventory });
        Assert.Null(item.holder);
    }
}
