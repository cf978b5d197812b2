/*
 * Draws expanding rings over the two speaker positions of the active boombox, timed to the bass of
 * the playing music. Each frame it finds the boombox and music plugins and reads the music
 * plugin's private FMOD channel by reflection. While that channel plays, it attaches an FFT DSP to
 * it and averages low spectrum bins. A bass peak above a running average emits a strong burst;
 * otherwise a weaker background burst is emitted at most once per second. Each burst adds three
 * layered rings per speaker to a list that UpdateWaves ages, redraws and destroys, and the FFT is
 * released when music stops or the channel or boombox changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using FMOD;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering;
using Channel = FMOD.Channel;

[BepInPlugin("mitaro.customboombox.effects", "Boombox Effects", "2.7.0")]
public class BoomboxEffects : BaseUnityPlugin
{
    /// <summary>
    /// One ring: its LineRenderer object plus the values DrawWave needs to recompute size, depth,
    /// width and fade from age each frame. The multipliers let the three layers of a burst differ
    /// while sharing the same timing code.
    /// </summary>
    private class SoundWave
    {
        public GameObject gameObject;
        public LineRenderer line;
        public float age;
        public float strength;
        public Color color;
        public float sizeMultiplier;
        public float forwardMultiplier;
        public float widthMultiplier;
        public float lifetimeMultiplier;
        public float layerOffset;
    }

    /// <summary>
    /// Every live ring; UpdateWaves removes entries when they expire or when their object is gone.
    /// </summary>
    private readonly List<SoundWave> waves = new List<SoundWave>();

    private CustomBoombox boomboxPlugin;
    private BoomboxMusic musicPlugin;

    private FieldInfo boomboxField;
    private FieldInfo channelField;
    private FieldInfo hasChannelField;
    private FieldInfo pausedField;

    private GameObject currentBoombox;
    private Material waveMaterial;

    /// <summary>
    /// The FFT DSP and the channel it is attached to; hasFFT says whether this pair is valid and
    /// must be detached by ReleaseFFT.
    /// </summary>
    private DSP fft;
    private Channel analyzedChannel;

    private bool hasFFT = false;

    /// <summary>
    /// Ring origins in boombox-local space, 0.25 to the left and right of center.
    /// </summary>
    private readonly Vector3 leftSpeaker = new Vector3(-0.25f, 0f, -0.12f);
    private readonly Vector3 rightSpeaker = new Vector3(0.25f, 0f, -0.12f);

    /// <summary>
    /// Running bass average and the previous frame's value, used by AnalyzeBass for beat detection;
    /// an average of zero means none yet, so the next reading seeds it.
    /// </summary>
    private float averageBass = 0f;
    private float previousBass = 0f;

    /// <summary>
    /// Start far in the past so neither the first beat nor the first background wave is held back
    /// by the intervals.
    /// </summary>
    private float lastBeatTime = -10f;
    private float lastWaveTime = -10f;

    /// <summary>
    /// Base ring lifetime in seconds, scaled per layer.
    /// </summary>
    private const float WaveLifetime = 0.85f;
    /// <summary>
    /// Points per ring; 48 points place one every 7.5 degrees.
    /// </summary>
    private const int RingSegments = 48;

    // Минимальная задержка между пульсами основной волны.
    // Фоновая волна может появляться отдельно.
    private const float MinimumBeatInterval = 0.18f;

    // Фоновая волна — не чаще раза в секунду.
    private const float BackgroundInterval = 1.0f;

    // Радиус основной волны.
    private const float MainWaveRadius = 0.6687525f;

    private const float LayerOffset = 0.16f; // расстояние между слоями

    private void Awake()
    {
        BindingFlags privateFlags =
            BindingFlags.Instance | BindingFlags.NonPublic;

        boomboxField = typeof(CustomBoombox).GetField(
            "activeBoombox",
            privateFlags
        );

        Type musicType = typeof(BoomboxMusic);

        channelField = musicType.GetField(
            "channel",
            privateFlags
        );

        hasChannelField = musicType.GetField(
            "hasChannel",
            privateFlags
        );

        pausedField = musicType.GetField(
            "isPaused",
            privateFlags
        );

        // Sprites/Default is tried first, with a fallback shader; if neither is found,
        // waveMaterial stays null and Update never analyzes or emits.
        Shader shader = Shader.Find("Sprites/Default");

        if (shader == null)
        {
            shader = Shader.Find("Unlit/Transparent");
        }

        if (shader != null)
        {
            waveMaterial = new Material(shader);
        }
        else
        {
            Logger.LogError("Не найден шейдер для звуковых волн.");
        }

        Logger.LogInfo("Boombox Effects 2.7.0 запущен!");
    }

    private void Update()
    {
        FindBoombox();

        Channel playingChannel;
        // The out channel is used only when this returns true.
        bool musicPlaying = TryGetPlayingChannel(out playingChannel);

        if (
            musicPlaying &&
            currentBoombox != null &&
            waveMaterial != null
        )
        {
            // The FFT is attached only when rings can actually be drawn; while music plays without
            // a boombox or material, an already attached FFT stays in place.
            EnsureFFT(playingChannel);
            AnalyzeBass();
        }
        else
        {
            // Bass history is cleared so stale values cannot trigger a beat when analysis resumes.
            averageBass = 0f;
            previousBass = 0f;

            if (!musicPlaying)
            {
                ReleaseFFT();
            }
        }

        // Runs even without music or a boombox, so rings already emitted keep expanding and fading
        // out.
        UpdateWaves();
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

        GameObject newBoombox =
            boomboxField.GetValue(boomboxPlugin) as GameObject;

        if (newBoombox == currentBoombox)
        {
            return;
        }

        // The FFT and rings belong to the previous boombox, so they are dropped before switching,
        // even when the new value is null.
        ReleaseFFT();
        ClearWaves();

        currentBoombox = newBoombox;
        averageBass = 0f;
        previousBass = 0f;

        if (currentBoombox != null)
        {
            Logger.LogInfo("Эффекты подключены к бумбоксу!");
        }
    }

    private bool TryGetPlayingChannel(out Channel channel)
    {
        // Defaulted so the out value is defined on every false return.
        channel = default(Channel);

        if (
            musicPlugin == null ||
            channelField == null ||
            hasChannelField == null ||
            pausedField == null
        )
        {
            return false;
        }

        try
        {
            bool hasChannel = (bool)hasChannelField.GetValue(musicPlugin);
            bool paused = (bool)pausedField.GetValue(musicPlugin);

            // Paused or channel-less music counts as not playing, and Update then releases the
            // FFT.
            if (!hasChannel || paused)
            {
                return false;
            }

            channel = (Channel)channelField.GetValue(musicPlugin);

            // A channel without a handle, or whose isPlaying call fails, counts as not playing; so
            // does any reflection or cast exception.
            if (!channel.hasHandle())
            {
                return false;
            }

            bool playing;
            RESULT result = channel.isPlaying(out playing);

            return result == RESULT.OK && playing;
        }
        catch
        {
            return false;
        }
    }

    private void EnsureFFT(Channel musicChannel)
    {
        // Reuses the attached FFT while the channel handle is unchanged; a different channel
        // causes a full detach and recreate.
        if (
            hasFFT &&
            analyzedChannel.hasHandle() &&
            analyzedChannel.handle == musicChannel.handle
        )
        {
            return;
        }

        ReleaseFFT();

        RESULT result = RuntimeManager.CoreSystem.createDSPByType(
            DSP_TYPE.FFT,
            out fft
        );

        if (result != RESULT.OK)
        {
            Logger.LogWarning(
                "Не удалось создать FFT: " +
                result
            );
            return;
        }

        // Размер нужно ставить до подключения.
        // Так избегаем ошибки Unexpected param value.
        result = fft.setParameterInt(
            (int)DSP_FFT.WINDOWSIZE,
            2048
        );

        // A failed window-size call is only logged; the DSP is still attached.
        if (result != RESULT.OK)
        {
            Logger.LogWarning(
                "Не удалось настроить FFT: " +
                result
            );
        }

        // Index 0 places the FFT at the head of the channel's DSP chain.
        result = musicChannel.addDSP(0, fft);

        if (result != RESULT.OK)
        {
            Logger.LogWarning(
                "Не удалось подключить FFT: " +
                result
            );

            // The new DSP is released here because ReleaseFFT would skip it while hasFFT is still
            // false.
            fft.release();
            fft.clearHandle();

            return;
        }

        analyzedChannel = musicChannel;
        hasFFT = true;

        // A newly analyzed channel starts its own bass history.
        averageBass = 0f;
        previousBass = 0f;

        Logger.LogInfo("FFT подключён. Анализируем бас!");
    }

    private void AnalyzeBass()
    {
        // Whenever real analysis is impossible, the method falls back to background waves, so
        // playing music never leaves the effect silent.
        if (!hasFFT || !fft.hasHandle())
        {
            EmitBackgroundWave();
            return;
        }

        IntPtr data;
        uint length;

        RESULT result = fft.getParameterData(
            (int)DSP_FFT.SPECTRUMDATA,
            out data,
            out length
        );

        if (result != RESULT.OK || data == IntPtr.Zero)
        {
            EmitBackgroundWave();
            return;
        }

        DSP_PARAMETER_FFT fftData;

        try
        {
            // The parameter data is a native FMOD structure copied into a managed struct; a failed
            // conversion falls back to background waves.
            fftData =
                (DSP_PARAMETER_FFT)Marshal.PtrToStructure(
                    data,
                    typeof(DSP_PARAMETER_FFT)
                );
        }
        catch
        {
            EmitBackgroundWave();
            return;
        }

        if (
            fftData.numchannels <= 0 ||
            fftData.length <= 0 ||
            fftData.spectrum == null ||
            fftData.spectrum[0] == null
        )
        {
            EmitBackgroundWave();
            return;
        }

        // Only the first channel's spectrum is used.
        float[] spectrum = fftData.spectrum[0];

        // Bins 2 through 12 are averaged, 11 bins when the spectrum is long enough; a spectrum
        // shorter than 3 bins gives no range and falls back to background waves.
        int firstBin = 2;
        int lastBin = Mathf.Min(12, spectrum.Length - 1);

        if (lastBin < firstBin)
        {
            EmitBackgroundWave();
            return;
        }

        float bass = 0f;

        for (int i = firstBin; i <= lastBin; i++)
        {
            bass += spectrum[i];
        }

        bass /= (lastBin - firstBin + 1);

        // The first reading seeds the average; later readings pull it toward the current value by
        // deltaTime × 2, about 0.033 per frame at 60 frames per second.
        if (averageBass <= 0f)
        {
            averageBass = bass;
        }
        else
        {
            averageBass = Mathf.Lerp(
                averageBass,
                bass,
                Mathf.Clamp01(Time.deltaTime * 2f)
            );
        }

        // A beat needs bass 45% above the running average, 8% above the last frame, and at least
        // 0.18 s since the previous beat. The floor stops a near-zero average from making every
        // sample a beat. Example: average 0.010 and bass 0.020 give a threshold of 0.0145, and a
        // beat if the last frame was below 0.0185.
        float threshold = Mathf.Max(
            averageBass * 1.45f,
            0.0001f
        );

        bool hasBass = bass > threshold;
        bool strongerThanPrevious = bass > previousBass * 1.08f;
        bool enoughTimePassed =
            Time.time - lastBeatTime >= MinimumBeatInterval;

        if (hasBass && strongerThanPrevious && enoughTimePassed)
        {
            // Strength is the peak's ratio to the average, clamped to 1 to 2; in the example 0.020
            // / 0.010 gives 2, the largest ring.
            float strength = Mathf.Clamp(
                bass / Mathf.Max(averageBass, 0.0001f),
                1f,
                2f
            );

            EmitWaves(strength);
            lastBeatTime = Time.time;
            // A beat also resets the background timer, so background waves appear only after a
            // full second without any burst.
            lastWaveTime = Time.time;
        }
        else
        {
            EmitBackgroundWave();
        }

        // Reached on both the beat and the background path; the early returns above leave the
        // previous value unchanged.
        previousBass = bass;
    }

    private void EmitBackgroundWave()
    {
        if (Time.time - lastWaveTime < BackgroundInterval)
        {
            return;
        }

        // Background bursts use strength 0.65, so the main layer grows to 0.6687525 × 0.65 ≈
        // 0.435, against 0.669 to 1.338 for beats.
        EmitWaves(0.65f);
        lastWaveTime = Time.time;
    }

    /// <summary>
    /// Each burst creates six rings: three layers at each speaker.
    /// </summary>
    private void EmitWaves(float strength)
    {
        EmitSpeakerWaves(leftSpeaker, strength, true);
        EmitSpeakerWaves(rightSpeaker, strength, false);
    }

    private void EmitSpeakerWaves(
        Vector3 position,
        float strength,
        bool isLeft
    )
    {
        // Красный слой
        Color red = isLeft
            ? new Color(1f, 0.35f, 0.85f, 0.85f)
            : new Color(0.70f, 0.35f, 1f, 0.85f);

        // Only the first layer's color depends on the side: pink on the left, violet on the right.
        // After strength, the arguments are size, forward travel, line width, lifetime and depth
        // offset. The blue layer is larger, travels further and lasts 0.85 × 1.12 = 0.952 s; the
        // outline is smaller and lasts 0.68 s.
        CreateWave(
            position,
            red,
            strength,
            1.00f,
            1.00f,
            1.00f,
            1.00f,
            0f
        );

        // Синий слой
        CreateWave(
            position,
            new Color(0.22f, 0.12f, 0.75f, 0.85f),
            strength,
            1.22f,
            1.15f,
            0.85f,
            1.12f,
            -LayerOffset
        );

        // Контур
        CreateWave(
            position,
            new Color(1f, 1f, 1f, 0.9f),
            strength,
            0.68f,
            0.85f,
            0.75f,
            0.80f,
            LayerOffset
        );
    }

    private void CreateWave(
        Vector3 speakerPosition,
        Color color,
        float strength,
        float sizeMultiplier,
        float forwardMultiplier,
        float widthMultiplier,
        float lifetimeMultiplier,
        float layerOffset
    )
    {
        // Rings are parented to the boombox, so none are made without one.
        if (currentBoombox == null)
        {
            return;
        }

        GameObject waveObject = new GameObject(
            "Boombox Sound Wave"
        );

        // As a child of the boombox, the ring moves with it; useWorldSpace false below keeps its
        // points in this local frame.
        waveObject.transform.SetParent(
            currentBoombox.transform,
            false
        );

        // СТРОГО над колонкой
        waveObject.transform.localPosition = speakerPosition;
        waveObject.transform.localRotation = Quaternion.identity;

        LineRenderer line = waveObject.AddComponent<LineRenderer>();

        line.useWorldSpace = false;
        // loop closes the ring by joining the last point back to the first.
        line.loop = true;
        line.positionCount = RingSegments;

        line.sharedMaterial = waveMaterial;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;

        SoundWave wave = new SoundWave
        {
            gameObject = waveObject,
            line = line,
            age = 0f,
            strength = strength,
            color = color,

            sizeMultiplier = sizeMultiplier,
            forwardMultiplier = forwardMultiplier,
            widthMultiplier = widthMultiplier,
            lifetimeMultiplier = lifetimeMultiplier,
            layerOffset = layerOffset
        };

        waves.Add(wave);

        // Drawn at once so the ring shows at its start size on the frame it is created.
        DrawWave(wave);
    }

    private void UpdateWaves()
    {
        // Walks backward so that RemoveAt does not shift entries still to be visited.
        for (int i = waves.Count - 1; i >= 0; i--)
        {
            SoundWave wave = waves[i];

            // Rings whose objects were destroyed elsewhere, such as along with their boombox, read
            // as null and are simply dropped.
            if (
                wave.gameObject == null ||
                wave.line == null
            )
            {
                waves.RemoveAt(i);
                continue;
            }

            wave.age += Time.deltaTime;

            float lifetime =
                WaveLifetime * wave.lifetimeMultiplier;

            // Lifetime differs per layer: 0.85 s times the layer's multiplier.
            if (wave.age >= lifetime)
            {
                Destroy(wave.gameObject);
                waves.RemoveAt(i);
                continue;
            }

            DrawWave(wave);
        }
    }

    private void DrawWave(SoundWave wave)
    {
        float lifetime =
            WaveLifetime * wave.lifetimeMultiplier;

        // progress runs from 0 to 1 over the ring's life and drives every value below.
        float progress = Mathf.Clamp01(
            wave.age / lifetime
        );

        // Radius grows from 0.08 × size to 0.6687525 × strength × size; for a main-layer beat at
        // strength 2, halfway through it is 0.08 + 0.5 × (1.3375 − 0.08) ≈ 0.709.
        float radius = Mathf.Lerp(
            0.08f * wave.sizeMultiplier,
            MainWaveRadius * wave.strength * wave.sizeMultiplier,
            progress
        );

        // Rings drift along local Z up to 0.35 × the forward multiplier; the layer offset then
        // puts each layer at its own depth.
        float zPosition = Mathf.Lerp(
            0f,
            0.35f * wave.forwardMultiplier,
            progress
        );

        // Смещение слоя по глубине.
        zPosition += wave.layerOffset;

        // Alpha is multiplied by (1 − progress)², for example 0.25 at halfway, so rings fade
        // quickly toward the end.
        float fade =
            (1f - progress) *
            (1f - progress);

        Color color = wave.color;
        color.a *= fade;

        wave.line.startColor = color;
        wave.line.endColor = color;

        // Line width thins from 0.035 to 0.008, both scaled by the layer's width multiplier.
        float width = Mathf.Lerp(
            0.035f * wave.widthMultiplier,
            0.008f * wave.widthMultiplier,
            progress
        );

        wave.line.startWidth = width;
        wave.line.endWidth = width;

        for (int i = 0; i < RingSegments; i++)
        {
            // The angle steps by 2π / 48; the loop flag joins point 47 back to point 0.
            float angle =
                (float)i / RingSegments *
                Mathf.PI * 2f;

            float x = Mathf.Cos(angle) * radius;
            float y = Mathf.Sin(angle) * radius;

            wave.line.SetPosition(
                i,
                new Vector3(
                    x,
                    y,
                    zPosition
                )
            );
        }
    }

    private void ReleaseFFT()
    {
        if (!hasFFT)
        {
            return;
        }

        // Detaches only when both handles are valid, then releases the DSP and clears its handle
        // so hasHandle reports false afterwards.
        if (
            analyzedChannel.hasHandle() &&
            fft.hasHandle()
        )
        {
            analyzedChannel.removeDSP(fft);
        }

        if (fft.hasHandle())
        {
            fft.release();
            fft.clearHandle();
        }

        // Resetting the channel and the flag makes the next EnsureFFT build a fresh pair.
        analyzedChannel = default(Channel);
        hasFFT = false;
    }

    /// <summary>
    /// Destroys every ring object and empties the list; used on boombox change and on shutdown.
    /// </summary>
    private void ClearWaves()
    {
        foreach (SoundWave wave in waves)
        {
            if (wave.gameObject != null)
            {
                Destroy(wave.gameObject);
            }
        }

        waves.Clear();
    }

    /// <summary>
    /// Detaches the FFT from the channel before the material goes; the material was made with new
    /// Material and is not freed along with the rings.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseFFT();
        ClearWaves();

        if (waveMaterial != null)
        {
            Destroy(waveMaterial);
        }
    }
}
