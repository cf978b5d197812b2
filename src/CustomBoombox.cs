/*
 * Loads a boombox model from an asset bundle next to the plugin. Pressing F8 spawns it in front of
 * the camera with URP Lit copies of its materials and a Rigidbody, and pressing E lets the player
 * carry and drop it. Update reads the keys. LateUpdate moves a held boombox to a point fixed
 * relative to the camera, shifted by how the player's hand transform has moved since pickup.
 * Holding makes the Rigidbody kinematic and disables every collider, and dropping reverses that.
 * The music plugin reads activeBoombox by reflection and follows whichever object it holds.
 */
using BepInEx;
using Mirror;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

[BepInPlugin("example.customboombox", "Custom Boombox", "1.5.0")]
public class CustomBoombox : BaseUnityPlugin
{
    /// <summary>
    /// The first GameObject in the bundle. It stays null if loading failed, and then F8 does
    /// nothing.
    /// </summary>
    private GameObject boomboxPrefab;
    /// <summary>
    /// At most one exists at a time. BoomboxMusic looks this field up by its name, so renaming it
    /// breaks that lookup.
    /// </summary>
    private GameObject activeBoombox;
    private AssetBundle bundle;

    private Rigidbody boomboxRb;
    /// <summary>
    /// Every collider on the model, including inactive children, switched off on pickup and back on
    /// when dropped.
    /// </summary>
    private Collider[] boomboxColliders;
    /// <summary>
    /// The URP Lit copies made for the active boombox. No GameObject owns them, so SpawnBoombox
    /// destroys them together with the boombox.
    /// </summary>
    private readonly System.Collections.Generic.List<Material> litMaterials =
        new System.Collections.Generic.List<Material>();

    private bool isHolding = false;
    /// <summary>
    /// Length of the pickup raycast, in world units.
    /// </summary>
    private float pickupDistance = 3f;

    /// <summary>
    /// Camera-space offsets for a held boombox: 0.95 units ahead and 0.35 below the view.
    /// holdingTilt is its pitch in degrees.
    /// </summary>
    private float holdingDistance = 0.95f;
    private float holdingHeight = 0.35f;
    private float holdingTilt = 0f;

    private Transform handTransform;
    /// <summary>
    /// Hand position in camera space on the first held frame. Later frames add only the difference
    /// from it.
    /// </summary>
    private Vector3 initialHandLocalPosition;
    private bool handPositionInitialized = false;

    private readonly BindingFlags flags =
        BindingFlags.Instance |
        BindingFlags.Public |
        BindingFlags.NonPublic;

    private void Awake()
    {
        Logger.LogInfo("Custom Boombox 1.5.0 запущен!");

        try
        {
            string pluginFolder =
                Path.GetDirectoryName(
                    typeof(CustomBoombox).Assembly.Location
                );

            string bundlePath =
                Path.Combine(
                    pluginFolder,
                    "customboombox"
                );

            // Returns null on failure. That case is logged, and the plugin then has no prefab.
            bundle =
                AssetBundle.LoadFromFile(bundlePath);

            if (bundle == null)
            {
                Logger.LogError(
                    "Не удалось загрузить customboombox."
                );

                return;
            }

            GameObject[] prefabs =
                bundle.LoadAllAssets<GameObject>();

            if (prefabs.Length == 0)
            {
                Logger.LogError(
                    "В AssetBundle нет моделей."
                );

                return;
            }

            // Only the first model is used if the bundle holds several.
            boomboxPrefab = prefabs[0];

            Logger.LogInfo(
                "Модель загружена: " +
                boomboxPrefab.name
            );

            Logger.LogInfo("F8 — создать бумбокс.");
            Logger.LogInfo("E — поднять или положить бумбокс.");
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
        }
    }

    private void Update()
    {
        if (Keyboard.current == null)
            return;
        if (Keyboard.current.f8Key.wasPressedThisFrame)
        {
            SpawnBoombox();
        }
        if (Keyboard.current.eKey.wasPressedThisFrame)
        {
            TogglePickup();
        }
    }
    /// <summary>
    /// LateUpdate runs after every Update and after animation, so the held position uses the
    /// camera's and hand's final pose for the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (isHolding)
        {
            UpdateHeldPosition();
        }
    }
    private void SpawnBoombox()
    {
        if (boomboxPrefab == null)
            return;

        Camera camera = Camera.main;

        if (camera == null)
        {
            Logger.LogWarning(
                "Камера не найдена."
            );

            return;
        }

        // Spawning again replaces the old boombox. It, its material copies and all holding state
        // are discarded before the new one is made.
        if (activeBoombox != null)
        {
            Destroy(activeBoombox);
        }
        foreach (Material material in litMaterials)
        {
            Destroy(material);
        }
        litMaterials.Clear();
        isHolding = false;
        boomboxRb = null;
        boomboxColliders = null;
        handTransform = null;
        handPositionInitialized = false;

        // Two units along the camera's forward direction.
        Vector3 spawnPosition =
            camera.transform.position +
            camera.transform.forward * 2f;

        activeBoombox =
            Instantiate(
                boomboxPrefab,
                spawnPosition,
                Quaternion.identity
            );

        activeBoombox.name = "CustomBoombox";

        ApplyLitMaterials(activeBoombox);

        // Keeps the prefab's Rigidbody if it has one, otherwise adds one; either way it becomes a
        // dynamic body with mass 1.
        boomboxRb =
            activeBoombox.GetComponent<Rigidbody>();

        if (boomboxRb == null)
        {
            boomboxRb =
                activeBoombox.AddComponent<Rigidbody>();
        }

        boomboxRb.mass = 1f;
        boomboxRb.useGravity = true;
        boomboxRb.isKinematic = false;

        boomboxColliders =
            activeBoombox.GetComponentsInChildren<Collider>(true);

        Logger.LogInfo("Бумбокс создан!");
    }

    private void TogglePickup()
    {
        if (activeBoombox == null)
            return;

        if (isHolding)
        {
            DropBoombox();
        }
        else
        {
            TryPickupBoombox();
        }
    }

    private void TryPickupBoombox()
    {
        Camera camera = Camera.main;

        if (camera == null)
            return;

        // QueryTriggerInteraction.Collide makes trigger colliders count as hits too. The ray stops
        // at the first collider it hits, so anything nearer blocks the pickup.
        bool hit = Physics.Raycast(
            camera.transform.position,
            camera.transform.forward,
            out RaycastHit hitInfo,
            pickupDistance,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Collide
        );

        if (!hit)
            return;

        Transform hitTransform =
            hitInfo.collider.transform;

        // A hit on any child collider of the model also counts.
        bool hitBoombox =
            hitTransform == activeBoombox.transform ||
            hitTransform.IsChildOf(
                activeBoombox.transform
            );
        if (!hitBoombox)
            return;

        isHolding = true;

        // Velocities are zeroed and the body made kinematic, so physics no longer moves it and
        // UpdateHeldPosition can set the transform directly.
        if (boomboxRb != null)
        {
            boomboxRb.linearVelocity = Vector3.zero;
            boomboxRb.angularVelocity = Vector3.zero;
            boomboxRb.useGravity = false;
            boomboxRb.isKinematic = true;
        }

        // Disabled colliders take no part in physics, so the carried boombox does not push the
        // player or the world.
        if (boomboxColliders != null)
        {
            foreach (Collider collider in boomboxColliders)
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }
        }

        FindHandTransform();
        // Reset so the first UpdateHeldPosition records a new hand baseline.
        handPositionInitialized = false;

        // Places the boombox at once instead of waiting for the next LateUpdate.
        UpdateHeldPosition();

        Logger.LogInfo("Бумбокс поднят!");
    }

    /// <summary>
    /// Looks for PlayerInventory on the local Mirror player, first in its children and then in its
    /// parents, and failing that above the main camera. It then reads that inventory's
    /// handTransform field by reflection. If any step fails, handTransform stays null and carrying
    /// uses only the fixed camera offset.
    /// </summary>
    private void FindHandTransform()
    {
        handTransform = null;

        PlayerInventory inventory = null;

        if (NetworkClient.localPlayer != null)
        {
            inventory =
                NetworkClient.localPlayer
                .GetComponentInChildren<PlayerInventory>(true);

            if (inventory == null)
            {
                inventory =
                    NetworkClient.localPlayer
                    .GetComponentInParent<PlayerInventory>();
            }
        }

        if (inventory == null)
        {
            Camera camera = Camera.main;

            if (camera != null)
            {
                inventory =
                    camera.GetComponentInParent<PlayerInventory>();
            }
        }

        if (inventory == null)
        {
            Logger.LogWarning(
                "Инвентарь не найден. Используем прежнее движение бумбокса."
            );

            return;
        }

        FieldInfo handTransformField =
            typeof(PlayerInventory).GetField(
                "handTransform",
                flags
            );

        if (handTransformField != null)
        {
            handTransform =
                handTransformField.GetValue(inventory)
                as Transform;
        }

        if (handTransform != null)
        {
            Logger.LogInfo(
                "HandTransform найден: " +
                handTransform.name
            );
        }
        else
        {
            Logger.LogWarning(
                "HandTransform не найден. Используем прежнее движение."
            );
        }
    }

    private void UpdateHeldPosition()
    {
        if (!isHolding || activeBoombox == null)
            return;

        Camera camera = Camera.main;

        if (camera == null)
            return;

        Transform cameraTransform =
            camera.transform;

        // The target in camera space; with the defaults it is (0, -0.35, 0.95).
        Vector3 targetLocalPosition =
            new Vector3(
                0f,
                -holdingHeight,
                holdingDistance
            );

        if (handTransform != null)
        {
            Vector3 currentHandLocalPosition =
                cameraTransform.InverseTransformPoint(
                    handTransform.position
                );

            if (!handPositionInitialized)
            {
                initialHandLocalPosition =
                    currentHandLocalPosition;

                handPositionInitialized = true;

                Logger.LogInfo(
                    "Движение HandTransform подключено!"
                );
            }

            // Only the hand's motion since pickup is added. For example, a hand moving from (0.3,
            // -0.5, 0.6) to (0.3, -0.45, 0.6) raises the boombox by 0.05. Both points are in
            // camera space, so turning the camera alone adds nothing.
            Vector3 handOffset =
                currentHandLocalPosition -
                initialHandLocalPosition;

            targetLocalPosition += handOffset;
        }

        activeBoombox.transform.position =
            cameraTransform.TransformPoint(
                targetLocalPosition
            );

        // Yaw follows the camera, pitch stays at holdingTilt and roll at zero, so looking up or
        // down does not tilt the boombox.
        activeBoombox.transform.rotation =
            Quaternion.Euler(
                holdingTilt,
                cameraTransform.eulerAngles.y,
                0f
            );
    }

    /// <summary>
    /// Places the boombox 1.5 units ahead of and 0.4 below the camera, then restores physics and
    /// colliders with zero velocity, so it falls from that spot under gravity.
    /// </summary>
    private void DropBoombox()
    {
        if (activeBoombox == null)
            return;

        isHolding = false;

        Camera camera = Camera.main;

        if (camera != null)
        {
            activeBoombox.transform.position =
                camera.transform.position +
                camera.transform.forward * 1.5f -
                camera.transform.up * 0.4f;
        }

        if (boomboxRb != null)
        {
            boomboxRb.isKinematic = false;
            boomboxRb.useGravity = true;
            boomboxRb.linearVelocity = Vector3.zero;
            boomboxRb.angularVelocity = Vector3.zero;
        }

        if (boomboxColliders != null)
        {
            foreach (Collider collider in boomboxColliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }
        }

        // Cleared so the next pickup looks up the hand again and records a new baseline.
        handTransform = null;
        handPositionInitialized = false;

        Logger.LogInfo("Бумбокс положен!");
    }

    /// <summary>
    /// Replaces every material slot on every renderer with a new URP Lit material. Only the color
    /// carries over, with metallic set to 0 and smoothness to 0.35; textures and other properties
    /// are not copied. The dictionary makes a material used in several slots get a single copy.
    /// </summary>
    private void ApplyLitMaterials(
        GameObject boombox
    )
    {
        Shader litShader =
            Shader.Find(
                "Universal Render Pipeline/Lit"
            );

        // Without the shader, the model keeps its original materials.
        if (litShader == null)
        {
            Logger.LogError(
                "URP/Lit не найден."
            );

            return;
        }

        Renderer[] renderers =
            boombox.GetComponentsInChildren<Renderer>(true);

        System.Collections.Generic.Dictionary<
            Material,
            Material
        > replacements =
            new System.Collections.Generic.Dictionary<
                Material,
                Material
            >();

        foreach (Renderer renderer in renderers)
        {
            // Unity returns a copy of this array, which is why it is assigned back after the loop.
            Material[] materials =
                renderer.sharedMaterials;

            for (int i = 0; i < materials.Length; i++)
            {
                Material oldMaterial = materials[i];

                // Empty slots are left as they are.
                if (oldMaterial == null)
                    continue;

                if (!replacements.TryGetValue(
                    oldMaterial,
                    out Material newMaterial))
                {
                    // The color comes from _BaseColor, else from _Color, else it is white.
                    Color color = Color.white;

                    if (
                        oldMaterial.HasProperty(
                            "_BaseColor"
                        )
                    )
                    {
                        color =
                            oldMaterial.GetColor(
                                "_BaseColor"
                            );
                    }
                    else if (
                        oldMaterial.HasProperty(
                            "_Color"
                        )
                    )
                    {
                        color =
                            oldMaterial.GetColor(
                                "_Color"
                            );
                    }

                    newMaterial =
                        new Material(litShader);

                    newMaterial.name =
                        oldMaterial.name + "_URP_Lit";

                    newMaterial.SetColor(
                        "_BaseColor",
                        color
                    );

                    newMaterial.SetFloat(
                        "_Metallic",
                        0f
                    );

                    newMaterial.SetFloat(
                        "_Smoothness",
                        0.35f
                    );

                    replacements.Add(
                        oldMaterial,
                        newMaterial
                    );
                    litMaterials.Add(newMaterial);
                }

                materials[i] = newMaterial;
            }

            renderer.sharedMaterials = materials;
        }

        Logger.LogInfo(
            "Материалы URP/Lit применены: " +
            replacements.Count
        );
    }
}
