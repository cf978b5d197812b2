/*
 * Builds a small screen on whichever boombox another plugin currently holds active, and keeps it
 * showing the music volume and an animated equalizer. Each frame Update reads the active boombox
 * from the boombox plugin's private field through reflection. When that value changes, the old
 * screen is destroyed, and a new one is built on the next frame that has a boombox. The screen is
 * a tree of child objects under the boombox: a frame of two quads, a text mesh and thirteen bars,
 * all sharing materials made once in Awake. Volume, pause and channel state are read each frame by
 * reflection from the music plugin.
 */
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin("mitaro.customboombox.display", "Boombox Display", "2.4.1")]
public class BoomboxDisplay : BaseUnityPlugin
{
    /// <summary>
    /// Bar transforms and their smoothed heights are parallel arrays indexed by bar number; the
    /// array length sets the bar count used everywhere, including the centering math in
    /// SetBarHeight.
    /// </summary>
    private readonly Transform[] bars = new Transform[13];
    private readonly float[] barHeights = new float[13];

    // Panel setup:
    private Vector3 displayPosition = new Vector3(0.01f, 0.32f, -0.58f);
    /// <summary>
    /// Uniform scale on the whole screen object, so it also scales the frame, text and equalizer
    /// beneath it.
    /// </summary>
    private float displayScale = 0.7499999f;
    /// <summary>
    /// When true the screen keeps the boombox's facing (0 degrees yaw); when false
    /// ApplyDisplayTransform turns it 180 degrees around Y.
    /// </summary>
    private bool flipped = true;

    // Equalizer setup:
    // Smaller scale = smaller equalizer.
    private Vector3 equalizerPosition = new Vector3(-0.01f, -0.07f, -0.020f);
    /// <summary>
    /// Applies on top of displayScale, so bar sizes are in equalizer-local units before both scales
    /// take effect.
    /// </summary>
    private float equalizerScale = 2.049999f;

    // Bigger barWidth/barSpacing = bars are wider and have more space between them.
    private float barWidth = 0.011f;
    private float barSpacing = 0.013f;

    // Bigger value = taller bars when music is loud.
    private const float BarMinHeight = 0.004f;
    /// <summary>
    /// Heights are in unscaled units; SetBarHeight multiplies them by barHeightMultiplier, so the
    /// drawn range is 0.004 × 2.2 = 0.0088 up to 0.022 × 2.2 = 0.0484.
    /// </summary>
    private const float BarMaxHeight = 0.022f;
    private float barHeightMultiplier = 2.2f;

    // Rectangle size and position:
    // framePosition.x moves left/right, positive = right.
    private Vector3 framePosition = new Vector3(-0.020f, -0.010f, 0f);

    /// <summary>
    /// Outer size of the pink border quad; the dark screen is this size minus twice frameThickness
    /// on each axis.
    /// </summary>
    private float frameWidth = 0.4450001f;

    private float frameHeight = 0.1789595f;

    // Pink line thickness.
    private float frameThickness = 0.009499999f;

    /// <summary>
    /// Found with FindFirstObjectByType and kept once found; null until those plugins exist in the
    /// scene.
    /// </summary>
    private BoomboxMusic musicPlugin;
    private CustomBoombox boomboxPlugin;

    /// <summary>
    /// Reflection handles for private fields of the other plugins, resolved once in Awake; any that
    /// stays null disables the feature that reads it.
    /// </summary>
    private FieldInfo boomboxField;
    private FieldInfo volumeField;
    private FieldInfo pausedField;
    private FieldInfo hasChannelField;

    /// <summary>
    /// The boombox the screen is attached to; it is compared with the reflected field every frame
    /// to detect a switch.
    /// </summary>
    private GameObject currentBoombox;
    private GameObject displayObject;
    private GameObject equalizerObject;
    private GameObject frameObject;

    private Transform borderTransform;
    private Transform backgroundTransform;

    private TextMesh volumeText;

    /// <summary>
    /// Created once in Awake and destroyed in OnDestroy; every quad uses them as shared materials,
    /// so they outlive rebuilt screens.
    /// </summary>
    private Material panelMaterial;
    private Material borderMaterial;
    private Material[] barMaterials;

    /// <summary>
    /// Advances only while music plays, so the sine pattern freezes in place during pauses instead
    /// of jumping ahead.
    /// </summary>
    private float animationTime = 0f;

    private void Awake()
    {
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;

        boomboxField = typeof(CustomBoombox).GetField("activeBoombox", flags);
        volumeField = typeof(BoomboxMusic).GetField("volume", flags);
        pausedField = typeof(BoomboxMusic).GetField("isPaused", flags);
        hasChannelField = typeof(BoomboxMusic).GetField("hasChannel", flags);

        // Materials must exist before the first screen is built; if no shader is found they stay
        // null and CreateEqualizer builds no bars.
        CreateMaterials();

        Logger.LogInfo("Boombox Display 2.4.1 запущен!");
    }

    private void CreateMaterials()
    {
        // Falls back to a second built-in shader; if neither exists, the method leaves every
        // material null.
        Shader shader = Shader.Find("Unlit/Color");

        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            Logger.LogError("Не найден шейдер дисплея.");
            return;
        }

        panelMaterial = new Material(shader);
        panelMaterial.color = new Color(0.075f, 0.035f, 0.150f, 1f);

        borderMaterial = new Material(shader);
        borderMaterial.color = new Color(0.95f, 0.38f, 0.78f, 1f);

        // Three bar colors, cycled by bar index in CreateEqualizer.
        barMaterials = new Material[3];

        barMaterials[0] = new Material(shader);
        barMaterials[0].color = new Color(1f, 0.94f, 1f, 1f);

        barMaterials[1] = new Material(shader);
        barMaterials[1].color = new Color(0.94f, 0.38f, 0.78f, 1f);

        barMaterials[2] = new Material(shader);
        barMaterials[2].color = new Color(0.55f, 0.35f, 0.95f, 1f);
    }

    private void Update()
    {
        // Must run first: it may destroy the current screen on a boombox change, and the null
        // check below then rebuilds it.
        FindBoombox();

        if (currentBoombox == null)
        {
            return;
        }

        if (displayObject == null)
        {
            CreateDisplay();
        }

        UpdateVolumeText();
        UpdateEqualizer();
    }

    private void FindBoombox()
    {
        if (boomboxPlugin == null)
        {
            boomboxPlugin = FindFirstObjectByType<CustomBoombox>();
        }

        if (musicPlugin == null)
        {
            musicPlugin = FindFirstObjectByType<BoomboxMusic>();
        }

        if (boomboxPlugin == null || boomboxField == null)
        {
            return;
        }

        // Reading the field every frame is how a switch, or the boombox becoming null, is noticed;
        // the as-cast turns a non-GameObject value into null.
        GameObject newBoombox = boomboxField.GetValue(boomboxPlugin) as GameObject;

        if (newBoombox == currentBoombox)
        {
            return;
        }

        // The old screen is parented to the previous boombox, so it is torn down before switching,
        // even when the new value is null.
        DestroyDisplay();

        currentBoombox = newBoombox;

        if (currentBoombox != null)
        {
            Logger.LogInfo("Дисплей подключён к бумбоксу!");
        }
    }

    private void CreateDisplay()
    {
        displayObject = new GameObject("Boombox Digital Display");
        // Parenting with worldPositionStays false makes every later position, rotation and scale
        // relative to the boombox.
        displayObject.transform.SetParent(currentBoombox.transform, false);

        frameObject = new GameObject("Adjustable Display Frame");
        frameObject.transform.SetParent(displayObject.transform, false);

        GameObject border = CreateRectangle(
            "Pink Border",
            frameObject.transform,
            Vector3.zero,
            frameWidth,
            frameHeight,
            borderMaterial
        );

        borderTransform = border.transform;

        // Pulled 0.0005 toward negative Z so the dark quad does not share a plane with the border
        // it overlaps; with the defaults it measures 0.4450001 − 0.019 = 0.4260001 by 0.1789595 −
        // 0.019 = 0.1599595, leaving a pink rim frameThickness wide.
        GameObject background = CreateRectangle(
            "Dark Screen",
            frameObject.transform,
            new Vector3(0f, 0f, -0.0005f),
            frameWidth - frameThickness * 2f,
            frameHeight - frameThickness * 2f,
            panelMaterial
        );

        backgroundTransform = background.transform;

        CreateVolumeText();

        equalizerObject = new GameObject("Adjustable Equalizer");
        equalizerObject.transform.SetParent(displayObject.transform, false);

        CreateEqualizer();

        // Transforms are applied after all children exist; ApplyEqualizerTransform also re-places
        // each bar from barHeights.
        ApplyDisplayTransform();
        ApplyEqualizerTransform();
        ApplyFrameTransform();
    }

    private GameObject CreateRectangle(
        string objectName,
        Transform parent,
        Vector3 position,
        float width,
        float height,
        Material material
    )
    {
        // A primitive quad comes with a collider, removed below so the screen does not take part
        // in physics or raycasts.
        GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Quad);

        obj.name = objectName;
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = position;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = new Vector3(width, height, 1f);

        Collider collider = obj.GetComponent<Collider>();

        if (collider != null)
        {
            Destroy(collider);
        }

        MeshRenderer renderer = obj.GetComponent<MeshRenderer>();

        if (renderer != null)
        {
            // sharedMaterial assigns the common material without creating a per-object copy.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        return obj;
    }

    private void CreateVolumeText()
    {
        GameObject textObject = new GameObject("Volume Text");

        textObject.transform.SetParent(displayObject.transform, false);
        // Set a little above the frame center and further toward negative Z than the background,
        // so the text draws over it.
        textObject.transform.localPosition = new Vector3(0f, 0.012f, -0.0015f);

        volumeText = textObject.AddComponent<TextMesh>();

        // Initial text only, replaced by the next UpdateVolumeText once the music plugin's fields
        // can be read.
        volumeText.text = "VOL70%";
        volumeText.anchor = TextAnchor.MiddleCenter;
        volumeText.alignment = TextAlignment.Center;
        // A large font size with a small characterSize gives sharp glyphs at a small world size.
        volumeText.fontSize = 64;
        volumeText.characterSize = 0.010f;
        volumeText.color = new Color(1f, 0.76f, 0.94f, 1f);

        Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");

        if (font != null)
        {
            volumeText.font = font;

            MeshRenderer renderer = textObject.GetComponent<MeshRenderer>();

            if (renderer != null)
            {
                // The text renderer uses the font's own material so the glyph atlas is what gets
                // drawn.
                renderer.sharedMaterial = font.material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }

    private void CreateEqualizer()
    {
        // Without bar materials, because the shader lookup failed, no bars are made, and every bar
        // loop then skips the null entries.
        if (equalizerObject == null || barMaterials == null)
        {
            return;
        }

        for (int i = 0; i < bars.Length; i++)
        {
            // Bars cycle through the three bar materials: bar 0 uses the first, bar 1 the second,
            // bar 2 the third, and bar 3 the first again.
            GameObject bar = CreateRectangle(
                "Equalizer Bar " + i,
                equalizerObject.transform,
                Vector3.zero,
                barWidth,
                BarMinHeight,
                barMaterials[i % 3]
            );

            bars[i] = bar.transform;
            barHeights[i] = BarMinHeight;

            SetBarHeight(i, BarMinHeight);
        }
    }

    private void SetBarHeight(int index, float height)
    {
        if (bars[index] == null)
        {
            return;
        }

        // Centers the row on the equalizer origin: with 13 bars the middle index is 6, so bar 0
        // sits at (0 − 6) × 0.013 = −0.078, bar 6 at 0 and bar 12 at +0.078.
        float horizontalPosition = (index - (bars.Length - 1) / 2f) * barSpacing;
        float visualHeight = height * barHeightMultiplier;

        // Fixed bottom edge; placing the center half a height above it makes bars grow upward
        // only. At minimum height the drawn height is 0.0088, so the center sits at −0.011 +
        // 0.0044 = −0.0066.
        const float ScreenBottom = -0.011f;

        bars[index].localPosition = new Vector3(
            horizontalPosition,
            ScreenBottom + visualHeight / 2f,
            0f
        );

        bars[index].localScale = new Vector3(
            barWidth,
            visualHeight,
            1f
        );
    }

    private void UpdateVolumeText()
    {
        if (
            volumeText == null ||
            musicPlugin == null ||
            volumeField == null ||
            pausedField == null
        )
        {
            return;
        }

        // Reflection casts throw if a field holds another type; the warning is then logged on
        // every frame it happens, and the text keeps its last value.
        try
        {
            float currentVolume = (float)volumeField.GetValue(musicPlugin);
            bool paused = (bool)pausedField.GetValue(musicPlugin);

            if (paused)
            {
                volumeText.text = "PAUSE";
            }
            else
            {
                // Volume is treated as a 0 to 1 fraction; for example, 0.7 becomes VOL70%.
                int percent = Mathf.RoundToInt(currentVolume * 100f);

                volumeText.text = "VOL" + percent + "%";
            }
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Ошибка дисплея: " + exception.Message);
        }
    }

    private bool IsMusicPlaying()
    {
        if (
            musicPlugin == null ||
            hasChannelField == null ||
            pausedField == null
        )
        {
            return false;
        }

        try
        {
            // Music counts as playing only with a channel and no pause; any reflection failure
            // counts as not playing.
            bool hasChannel = (bool)hasChannelField.GetValue(musicPlugin);
            bool paused = (bool)pausedField.GetValue(musicPlugin);

            return hasChannel && !paused;
        }
        catch
        {
            return false;
        }
    }

    private void UpdateEqualizer()
    {
        bool playing = IsMusicPlaying();

        if (playing)
        {
            // Scaling by deltaTime keeps the animation speed independent of frame rate.
            animationTime += Time.deltaTime;
        }

        for (int i = 0; i < bars.Length; i++)
        {
            if (bars[i] == null)
            {
                continue;
            }

            float target;

            if (playing)
            {
                // Two sines with different speeds and per-bar phase steps make neighbouring bars
                // move differently. Their weights add to 1, so the absolute value stays within 0
                // to 1 and picks a target between the minimum and maximum height.
                float movementA = Mathf.Sin(animationTime * 12f + i * 1.37f);
                float movementB = Mathf.Sin(animationTime * 7f - i * 0.83f);

                float movement = Mathf.Abs(
                    movementA * 0.65f +
                    movementB * 0.35f
                );

                target = Mathf.Lerp(BarMinHeight, BarMaxHeight, movement);
            }
            else
            {
                target = BarMinHeight;
            }

            // Moves each bar part of the way toward its target every frame. At 60 frames per
            // second the factor is 12/60 = 0.2, so 20% of the gap closes per frame; Clamp01 stops
            // overshoot on frames longer than 1/12 s. When music stops the target is the minimum,
            // so bars settle down smoothly.
            barHeights[i] = Mathf.Lerp(
                barHeights[i],
                target,
                Mathf.Clamp01(Time.deltaTime * 12f)
            );

            SetBarHeight(i, barHeights[i]);
        }
    }

    /// <summary>
    /// The apply methods are called only from CreateDisplay, so changes to the setup fields take
    /// effect only when a new screen is built.
    /// </summary>
    private void ApplyDisplayTransform()
    {
        if (displayObject == null)
        {
            return;
        }

        displayObject.transform.localPosition = displayPosition;
        displayObject.transform.localRotation = Quaternion.Euler(
            0f,
            flipped ? 0f : 180f,
            0f
        );

        displayObject.transform.localScale = Vector3.one * displayScale;
    }

    private void ApplyEqualizerTransform()
    {
        if (equalizerObject == null)
        {
            return;
        }

        equalizerObject.transform.localPosition = equalizerPosition;
        equalizerObject.transform.localRotation = Quaternion.identity;
        equalizerObject.transform.localScale = Vector3.one * equalizerScale;

        for (int i = 0; i < bars.Length; i++)
        {
            if (bars[i] != null)
            {
                SetBarHeight(i, barHeights[i]);
            }
        }
    }

    private void ApplyFrameTransform()
    {
        if (
            frameObject == null ||
            borderTransform == null ||
            backgroundTransform == null
        )
        {
            return;
        }

        frameObject.transform.localPosition = framePosition;

        // The border takes the full frame size, while the background takes the inner area computed
        // below.
        borderTransform.localScale = new Vector3(
            frameWidth,
            frameHeight,
            1f
        );

        // Clamping to 0.001 keeps the inner quad from getting zero or negative scale once the
        // thickness reaches half the frame size.
        float innerWidth = Mathf.Max(
            0.001f,
            frameWidth - frameThickness * 2f
        );

        float innerHeight = Mathf.Max(
            0.001f,
            frameHeight - frameThickness * 2f
        );

        backgroundTransform.localScale = new Vector3(
            innerWidth,
            innerHeight,
            1f
        );
    }

    /// <summary>
    /// Destroying the root removes every child. The references are nulled right away because Unity
    /// destroys objects at the end of the frame, and a null displayObject is what makes Update
    /// build a new screen.
    /// </summary>
    private void DestroyDisplay()
    {
        if (displayObject != null)
        {
            Destroy(displayObject);
        }

        displayObject = null;
        equalizerObject = null;
        frameObject = null;
        borderTransform = null;
        backgroundTransform = null;
        volumeText = null;

        for (int i = 0; i < bars.Length; i++)
        {
            bars[i] = null;
            // Heights are reset here; CreateEqualizer sets them to the minimum when the next
            // screen is built.
            barHeights[i] = 0f;
        }
    }

    /// <summary>
    /// Destroys the screen first, then the materials; materials made with new Material are not
    /// freed along with the objects that used them.
    /// </summary>
    private void OnDestroy()
    {
        DestroyDisplay();

        if (panelMaterial != null)
        {
            Destroy(panelMaterial);
        }

        if (borderMaterial != null)
        {
            Destroy(borderMaterial);
        }

        if (barMaterials != null)
        {
            foreach (Material material in barMaterials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
        }
    }
}
