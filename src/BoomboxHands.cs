/*
 * Every LateUpdate reads the private holding flag of the CustomBoombox plugin by reflection. While
 * that flag is true, it puts the local player's hands animator into a holding pose and moves the
 * hands slightly back. On the first frame of holding it resets the warning and the search timer,
 * then searches at most once every 3 seconds for an Animator that has all three holding
 * parameters, saving their values and the hands' local position. When holding stops, an exception
 * occurs or the component is disabled, RestoreHands writes the saved values back and clears the
 * cached references, so the next pickup searches again.
 */
using System;
using System.Reflection;
using BepInEx;
using Mirror;
using UnityEngine;

[BepInPlugin("mitaro.customboombox.hands", "Boombox Hands", "1.6.0")]
public class BoomboxHands : BaseUnityPlugin
{
    /// <summary>
    /// Includes non-public instance members so the private playerHands field of PlayerInventory can
    /// be read.
    /// </summary>
    private readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private CustomBoombox boomboxPlugin;
    private FieldInfo holdingField;
    private Animator handsAnimator;
    private Transform handsTransform;
    private string holdingParam;
    private string widthParam;
    private string clutchParam;
    /// <summary>
    /// True only between a successful FindAndActivateHands and the next RestoreHands; both the
    /// per-frame pose and the restore are gated on it.
    /// </summary>
    private bool animationActive;
    private bool previousHolding;
    /// <summary>
    /// Captured when the animator is found and written back by RestoreHands.
    /// </summary>
    private bool originalHolding;
    private float originalWidth;
    private float originalClutch;
    private Vector3 originalHandsPosition;
    /// <summary>
    /// Allows one warning per holding session; it is reset on each new pickup and on restore.
    /// </summary>
    private bool warningShown;
    /// <summary>
    /// Unscaled time before which no new search for the hands is made.
    /// </summary>
    private float nextSearchTime;

    // Визуальная настройка. Это только руки, предмет не двигается.
    private const float HandWidth = 0.55f;
    private const float HandClutch = 0.55f;
    /// <summary>
    /// Added to the saved local position, not the current one, so the offset does not pile up
    /// across frames.
    /// </summary>
    private const float HandsBackOffset = -0.035f;

    private void Awake()
    {
        // If the private field is not found, holdingField stays null and LateUpdate does nothing
        // for the rest of the session.
        holdingField = typeof(CustomBoombox).GetField(
            "isHolding",
            BindingFlags.Instance | BindingFlags.NonPublic
        );

        Logger.LogInfo("Boombox Hands 1.6.0 запущен!");
    }

    private void LateUpdate()
    {
        if (holdingField == null)
            return;

        try
        {
            if (boomboxPlugin == null)
            {
                // Searches the scene each frame until a CustomBoombox exists.
                boomboxPlugin = FindFirstObjectByType<CustomBoombox>();
            }

            if (boomboxPlugin == null)
                return;

            // The cast throws if the field is not a bool; the catch below then restores the hands
            // and disables this component.
            bool holding = (bool)holdingField.GetValue(boomboxPlugin);

            // Новый бумбокс в руках.
            if (holding && !previousHolding)
            {
                warningShown = false;
                nextSearchTime = 0f;

                Logger.LogInfo("Бумбокс поднят. Настраиваем руки.");
            }

            if (holding)
            {
                if (!animationActive && Time.unscaledTime >= nextSearchTime)
                {
                    // Example: a failed search at time 10 blocks the next one until 13; unscaled
                    // time keeps the retry working even when timeScale is 0.
                    nextSearchTime = Time.unscaledTime + 3f;
                    FindAndActivateHands();
                }

                if (animationActive)
                {
                    // Reapplied every frame while holding, so other writes to the same parameters
                    // or position are overwritten.
                    ApplyHoldingPose();
                }
            }
            else if (animationActive)
            {
                // Runs once after release, because RestoreHands clears animationActive.
                RestoreHands();
            }

            previousHolding = holding;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);

            if (animationActive)
                RestoreHands();

            // Disabling calls OnDisable, but animationActive is already false after the restore
            // above, so the hands are not restored twice.
            enabled = false;
        }
    }

    private void FindAndActivateHands()
    {
        PlayerInventory inventory = FindLocalInventory();

        if (inventory == null)
        {
            WarnOnce("Локальный инвентарь не найден.");
            return;
        }

        FieldInfo handsField = typeof(PlayerInventory).GetField("playerHands", flags);
        GameObject handsObject = null;

        if (handsField != null)
        {
            handsObject = handsField.GetValue(inventory) as GameObject;
        }

        if (handsObject == null)
        {
            WarnOnce("PlayerHands не найден.");
            return;
        }

        // The true argument includes inactive children.
        Animator[] animators = handsObject.GetComponentsInChildren<Animator>(true);

        if (animators.Length == 0)
        {
            // Falls back to an Animator on the hands object itself or on one of its parents when
            // no child has one.
            Animator parentAnimator = handsObject.GetComponentInParent<Animator>();

            if (parentAnimator != null)
            {
                animators = new Animator[] { parentAnimator };
            }
        }

        foreach (Animator candidate in animators)
        {
            if (candidate == null)
                continue;

            bool hasBoolHolding = HasParameter(
                candidate,
                "isHoldingItem",
                AnimatorControllerParameterType.Bool
            );

            bool hasWidth = HasParameter(
                candidate,
                "handsWidth",
                AnimatorControllerParameterType.Float
            );

            bool hasClutch = HasParameter(
                candidate,
                "handsClutching",
                AnimatorControllerParameterType.Float
            );

            // The first candidate with all three parameters, each of the right type, is chosen and
            // the rest are ignored.
            if (!hasBoolHolding || !hasWidth || !hasClutch)
                continue;

            handsAnimator = candidate;
            holdingParam = "isHoldingItem";
            widthParam = "handsWidth";
            clutchParam = "handsClutching";

            // The originals must be read before ApplyHoldingPose overwrites them.
            originalHolding = handsAnimator.GetBool(holdingParam);
            originalWidth = handsAnimator.GetFloat(widthParam);
            originalClutch = handsAnimator.GetFloat(clutchParam);

            handsTransform = handsObject.transform;
            // The position is saved here so the back offset is always relative to it.
            originalHandsPosition = handsTransform.localPosition;

            animationActive = true;

            Logger.LogInfo("Animator найден. Новая поза включена!");
            ApplyHoldingPose();
            return;
        }

        WarnOnce("Animator с параметрами удержания не найден.");
    }

    private bool HasParameter(
        Animator animator,
        string name,
        AnimatorControllerParameterType type
    )
    {
        // Both name and type must match, so a Float parameter named isHoldingItem does not count.
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.name == name && parameter.type == type)
            {
                return true;
            }
        }

        return false;
    }

    private PlayerInventory FindLocalInventory()
    {
        // Prefers the Mirror local player, looking through its children (including inactive ones)
        // and then its parents.
        if (NetworkClient.localPlayer != null)
        {
            PlayerInventory inventory =
                NetworkClient.localPlayer.GetComponentInChildren<PlayerInventory>(true);

            if (inventory == null)
            {
                inventory =
                    NetworkClient.localPlayer.GetComponentInParent<PlayerInventory>();
            }

            if (inventory != null)
                return inventory;
        }

        // If no local player or inventory is found, falls back to an inventory above the main
        // camera.
        Camera camera = Camera.main;

        if (camera != null)
        {
            return camera.GetComponentInParent<PlayerInventory>();
        }

        return null;
    }

    private void ApplyHoldingPose()
    {
        // If the animator was destroyed, this marks the pose inactive, so LateUpdate searches
        // again on a later frame while holding.
        if (handsAnimator == null)
        {
            animationActive = false;
            return;
        }

        handsAnimator.SetBool(holdingParam, true);
        handsAnimator.SetFloat(widthParam, HandWidth);
        handsAnimator.SetFloat(clutchParam, HandClutch);

        if (handsTransform != null)
        {
            // Example: a saved position of (0, -0.2, 0.4) becomes (0, -0.2, 0.365).
            handsTransform.localPosition =
                originalHandsPosition +
                new Vector3(0f, 0f, HandsBackOffset);
        }
    }

    /// <summary>
    /// The saved position is restored only when the transform still exists; clearing every
    /// reference makes the next pickup find the animator again.
    /// </summary>
    private void RestoreHands()
    {
        if (handsAnimator != null)
        {
            handsAnimator.SetBool(holdingParam, originalHolding);
            handsAnimator.SetFloat(widthParam, originalWidth);
            handsAnimator.SetFloat(clutchParam, originalClutch);
        }

        if (handsTransform != null)
        {
            handsTransform.localPosition = originalHandsPosition;
        }

        animationActive = false;
        handsAnimator = null;
        handsTransform = null;
        holdingParam = null;
        widthParam = null;
        clutchParam = null;
        warningShown = false;

        Logger.LogInfo("Руки возвращены в обычное положение.");
    }

    private void WarnOnce(string message)
    {
        if (warningShown)
            return;

        Logger.LogWarning(message);
        warningShown = true;
    }

    /// <summary>
    /// Restores the hands when the plugin is disabled, so the holding pose does not stay on the
    /// player.
    /// </summary>
    private void OnDisable()
    {
        if (animationActive)
        {
            RestoreHands();
        }
    }
}
