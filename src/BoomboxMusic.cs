/*
 * Streams MP3 files from a Music folder next to the plugin assembly through the FMOD core system.
 * Each song plays as a 3D sound placed at the boombox that the CustomBoombox plugin spawns, which
 * this code reads from that plugin's private activeBoombox field by reflection. Each frame, Update
 * tracks that boombox, handles the P, B, N and volume keys, moves the sound to the boombox and
 * moves to the next song when one ends. The sound and channel handles are shared state guarded by
 * hasSound and hasChannel, and PlayCurrentSong calls StopMusic before creating a stream, so at
 * most one is held at a time. On a scene change a coroutine saves the position, stops playback,
 * waits for the boombox to reappear and replays the song from there, while changingScene suspends
 * the per-frame work.
 */
using BepInEx;
using FMOD;
using FMODUnity;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

[BepInPlugin("example.customboombox.music", "Boombox Music", "2.1.0")]
public class BoomboxMusic : BaseUnityPlugin
{
    /// <summary>
    /// Full paths of the MP3s, sorted by file name ignoring case. currentSong indexes into this
    /// array, and RefreshPlaylist resets it to 0 when it falls out of range.
    /// </summary>
    private string[] songs = new string[0];
    private int currentSong = 0;

    private FMOD.Sound sound;
    private FMOD.Channel channel;

    /// <summary>
    /// Tell whether sound and channel hold handles this class created. StopMusic clears each flag
    /// together with its handle.
    /// </summary>
    private bool hasSound = false;
    private bool hasChannel = false;
    private bool isPaused = false;
    /// <summary>
    /// wasPlaying becomes true only when a song starts or resumes unpaused, and CheckSongEnd
    /// ignores the channel until it does.
    /// </summary>
    private bool wasPlaying = false;

    /// <summary>
    /// Kept in the range 0 to 1 by ChangeVolume's clamp, and applied to every new channel.
    /// </summary>
    private float volume = 0.7f;

    private CustomBoombox boomboxPlugin;
    private FieldInfo boomboxField;
    private GameObject currentBoombox;

    /// <summary>
    /// A Time.time value; CheckSongEnd does nothing before it. PlayCurrentSong sets it two seconds
    /// ahead.
    /// </summary>
    private float nextEndCheck = 0f;
    /// <summary>
    /// True while RestoreAfterSceneChange runs. Update then skips boombox tracking, keys,
    /// positioning and end checks.
    /// </summary>
    private bool changingScene = false;
    private Coroutine sceneCoroutine;
    /// <summary>
    /// What RestoreAfterSceneChange saved before it stopped the music. Fields, so a restore that a
    /// second scene change restarts still has them.
    /// </summary>
    private bool resumeMusic = false;
    private bool resumePaused = false;
    /// <summary>
    /// Playback position in milliseconds, read from the channel before it is stopped.
    /// </summary>
    private uint savedPositionMs = 0;
    private string musicFolder;

    private void Awake()
    {
        string pluginFolder = Path.GetDirectoryName(typeof(BoomboxMusic).Assembly.Location);
        musicFolder = Path.Combine(pluginFolder, "Music");
        // Does nothing if the folder already exists, so startup works the same on every run.
        Directory.CreateDirectory(musicFolder);

        // Looked up once. If the field is not found, boomboxField stays null, GetPluginBoombox
        // always returns null and the music never attaches to a boombox.
        boomboxField = typeof(CustomBoombox).GetField(
            "activeBoombox",
            BindingFlags.Instance | BindingFlags.NonPublic);

        RefreshPlaylist();
        // Removed again in OnDestroy, so a destroyed plugin gets no scene callbacks.
        SceneManager.activeSceneChanged += OnSceneChanged;

        Logger.LogInfo("Boombox Music 2.1.0 запущен!");
    }

    private void Update()
    {
        if (!changingScene)
        {
            // Runs every frame, so a switch to a different boombox, or to none, stops the music at
            // once.
            FindBoombox();
        }

        if (Keyboard.current != null && !changingScene)
        {
            if (Keyboard.current.pKey.wasPressedThisFrame)
                ToggleMusic();

            if (Keyboard.current.bKey.wasPressedThisFrame)
                PreviousSong();

            if (Keyboard.current.nKey.wasPressedThisFrame)
                NextSong();

            if (Keyboard.current.minusKey.wasPressedThisFrame ||
                Keyboard.current.numpadMinusKey.wasPressedThisFrame)
            {
                ChangeVolume(-0.1f);
            }

            if (Keyboard.current.equalsKey.wasPressedThisFrame ||
                Keyboard.current.numpadPlusKey.wasPressedThisFrame)
            {
                ChangeVolume(0.1f);
            }
        }

        // The position update runs before the end check. It clears an invalid channel only while
        // paused, so the end check still sees a song that has ended.
        if (!changingScene)
        {
            UpdateSoundPosition();
            CheckSongEnd();
        }
    }

    private void RefreshPlaylist()
    {
        // GetFiles without a search option only looks in the top folder. The sort puts "A.mp3"
        // before "b.mp3" regardless of case.
        songs = Directory
            .GetFiles(musicFolder, "*.mp3")
            .OrderBy(path => Path.GetFileName(path),
                StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Keeps the index valid when the folder shrank; for example, index 4 with only 3 files
        // left becomes 0.
        if (currentSong >= songs.Length)
            currentSong = 0;

        Logger.LogInfo("Найдено MP3: " + songs.Length);
    }

    private GameObject GetPluginBoombox()
    {
        // The plugin instance is cached. Unity treats a destroyed object as null here, so the
        // lookup runs again, and RestoreAfterSceneChange clears the cache to force a new search.
        if (boomboxPlugin == null)
        {
            boomboxPlugin = FindFirstObjectByType<CustomBoombox>();
        }

        if (boomboxPlugin == null || boomboxField == null)
            return null;

        // The as cast yields null if the field holds anything other than a GameObject.
        return boomboxField.GetValue(boomboxPlugin) as GameObject;
    }

    private void FindBoombox()
    {
        GameObject newBoombox = GetPluginBoombox();

        if (newBoombox == currentBoombox)
            return;

        // Music is bound to one boombox. After a switch, the user must press P again to play.
        StopMusic();
        currentBoombox = newBoombox;

        if (currentBoombox != null)
        {
            Logger.LogInfo("FMOD подключён к бумбоксу!");
        }
    }

    /// <summary>
    /// Has three outcomes: resume a paused channel, pause a playing one, or otherwise restart the
    /// current song from the beginning. The last case covers no channel, an invalid handle, a
    /// stopped channel and a failed isPlaying call.
    /// </summary>
    private void ToggleMusic()
    {
        if (currentBoombox == null)
        {
            Logger.LogWarning("Сначала создай бумбокс через F8.");
            return;
        }

        // An empty playlist is rescanned on demand, so MP3s added after startup are found.
        if (songs.Length == 0)
        {
            RefreshPlaylist();

            if (songs.Length == 0)
            {
                Logger.LogWarning("В папке Music нет MP3.");
                return;
            }
        }

        if (hasChannel && channel.hasHandle())
        {
            if (isPaused)
            {
                // isPaused and wasPlaying change only when FMOD accepts the call, so they keep
                // matching the channel.
                RESULT result = channel.setPaused(false);

                if (result == RESULT.OK)
                {
                    isPaused = false;
                    wasPlaying = true;
                    Logger.LogInfo("Музыка продолжена.");
                }

                return;
            }

            bool playing;
            RESULT playingResult = channel.isPlaying(out playing);

            if (playingResult == RESULT.OK && playing)
            {
                RESULT result = channel.setPaused(true);

                if (result == RESULT.OK)
                {
                    isPaused = true;
                    Logger.LogInfo("Пауза.");
                }

                return;
            }
        }

        PlayCurrentSong(0, false);
    }

    /// <summary>
    /// Opens songs[currentSong] as a stream and plays it, started paused, on the master channel
    /// group. It then sets volume, 3D range and position, seeks, and unpauses unless startPaused is
    /// set. Every failure after the sound exists calls StopMusic, so no half-built handles are left
    /// behind.
    /// </summary>
    private void PlayCurrentSong(uint startPositionMs, bool startPaused)
    {
        if (currentBoombox == null)
            return;

        if (songs.Length == 0)
            return;

        StopMusic();

        string filePath = songs[currentSong];

        Logger.LogInfo("Открываем MP3: " + Path.GetFileName(filePath));

        try
        {
            FMOD.System fmodSystem = RuntimeManager.CoreSystem;

            // CREATESTREAM decodes from disk while playing instead of loading the whole file.
            // LOOP_OFF lets the channel end, so CheckSongEnd can move to the next song.
            RESULT result = fmodSystem.createSound(
                filePath,
                MODE.CREATESTREAM |
                MODE._3D |
                MODE._3D_LINEARROLLOFF |
                MODE.LOOP_OFF,
                out sound
            );

            if (result != RESULT.OK)
            {
                Logger.LogError("Не удалось открыть MP3: " + result);
                return;
            }

            // Set right after creation, so StopMusic releases the sound on any later failure.
            hasSound = true;

            ChannelGroup masterGroup;
            result = fmodSystem.getMasterChannelGroup(out masterGroup);

            if (result != RESULT.OK)
            {
                Logger.LogError("Ошибка звуковой группы: " + result);
                StopMusic();
                return;
            }

            // The third argument starts the channel paused, so position, 3D attributes and the
            // seek take effect before anything is heard.
            result = fmodSystem.playSound(
                sound,
                masterGroup,
                true,
                out channel
            );

            if (result != RESULT.OK)
            {
                Logger.LogError("Ошибка запуска MP3: " + result);
                StopMusic();
                return;
            }

            hasChannel = true;

            channel.setVolume(volume);
            // Linear rolloff between these distances: full volume within 2 units, fading to
            // silence at 25.
            channel.set3DMinMaxDistance(2f, 25f);
            RESULT dopplerResult = channel.set3DDopplerLevel(0f);

            if (dopplerResult != RESULT.OK)
            {
                Logger.LogWarning(
                    "Не удалось отключить Доплер: " + dopplerResult
                );
            }

            // Places the channel at the boombox before it can be heard.
            UpdateSoundPosition();

            if (startPositionMs > 0)
            {
                uint songLength;

                RESULT lengthResult = sound.getLength(
                    out songLength,
                    TIMEUNIT.MS
                );

                if (lengthResult == RESULT.OK && songLength > 0)
                {
                    // Clamps to the last millisecond. For example, a saved 200000 ms in a 180000
                    // ms song seeks to 179999. If getLength fails, playback starts from 0.
                    uint targetPosition = Math.Min(
                        startPositionMs,
                        songLength - 1
                    );

                    channel.setPosition(targetPosition, TIMEUNIT.MS);
                }
            }

            result = channel.setPaused(startPaused);

            if (result != RESULT.OK)
            {
                Logger.LogError("Не удалось настроить паузу: " + result);
                StopMusic();
                return;
            }

            isPaused = startPaused;
            wasPlaying = !startPaused;
            // A two-second grace period before end checks begin.
            nextEndCheck = Time.time + 2f;

            Logger.LogInfo(
                "Сейчас играет: " + Path.GetFileName(filePath)
            );
        }
        catch (Exception exception)
        {
            Logger.LogError("Ошибка FMOD: " + exception);
            StopMusic();
        }
    }

    /// <summary>
    /// Copies the boombox's world position to the channel every frame, with zero velocity.
    /// </summary>
    private void UpdateSoundPosition()
    {
        if (
            currentBoombox == null ||
            !hasChannel ||
            !channel.hasHandle()
        )
            return;

        Vector3 position = currentBoombox.transform.position;

        FMOD.VECTOR fmodPosition = new FMOD.VECTOR();
        fmodPosition.x = position.x;
        fmodPosition.y = position.y;
        fmodPosition.z = position.z;

        FMOD.VECTOR fmodVelocity = new FMOD.VECTOR();
        fmodVelocity.x = 0;
        fmodVelocity.y = 0;
        fmodVelocity.z = 0;

        RESULT result = channel.set3DAttributes(
            ref fmodPosition,
            ref fmodVelocity
        );

        if (result != RESULT.OK)
        {
            // Only an invalid handle on paused music stops playback. A playing channel's handle
            // turns invalid when FMOD frees it at the song's end, which CheckSongEnd handles next.
            // Other errors are ignored, and the next frame tries again.
            if (result == RESULT.ERR_INVALID_HANDLE && isPaused)
            {
                Logger.LogWarning("FMOD-канал стал недействительным.");
                StopMusic();
            }
        }
    }

    /// <summary>
    /// Checks only a channel that was started unpaused, is not paused now, and is past its grace
    /// time. Errors other than an invalid handle stop the music without moving to the next song.
    /// </summary>
    private void CheckSongEnd()
    {
        if (
            !hasChannel ||
            !channel.hasHandle() ||
            isPaused ||
            !wasPlaying ||
            Time.time < nextEndCheck
        )
            return;

        bool playing;

        RESULT result = channel.isPlaying(out playing);

        // FMOD frees a channel whose song has ended, so an invalid handle counts as that end.
        if (result != RESULT.OK && result != RESULT.ERR_INVALID_HANDLE)
        {
            Logger.LogWarning(
                "FMOD-канал недоступен: " + result
            );

            StopMusic();
            return;
        }

        if (result == RESULT.ERR_INVALID_HANDLE || !playing)
        {
            Logger.LogInfo("Песня закончилась.");
            // NextSong wraps around, so the playlist loops back to the first song after the last.
            NextSong();
        }
    }

    private void NextSong()
    {
        if (currentBoombox == null)
            return;

        if (songs.Length == 0)
        {
            RefreshPlaylist();
        }

        if (songs.Length == 0)
            return;

        // With 3 songs, index 2 wraps to 0.
        currentSong = (currentSong + 1) % songs.Length;

        PlayCurrentSong(0, false);
    }

    private void PreviousSong()
    {
        if (currentBoombox == null)
            return;

        if (songs.Length == 0)
        {
            RefreshPlaylist();
        }

        if (songs.Length == 0)
            return;

        // Adding songs.Length keeps the value non-negative: index 0 of 3 gives (0 - 1 + 3) % 3 =
        // 2.
        currentSong = (currentSong - 1 + songs.Length) % songs.Length;

        PlayCurrentSong(0, false);
    }

    private void ChangeVolume(float amount)
    {
        // Steps past either end stop at the limit; for example, 0.95 + 0.1 gives 1.
        volume = Mathf.Clamp01(volume + amount);

        // The new value is stored in any case, so the next song also uses it.
        if (hasChannel && channel.hasHandle())
        {
            channel.setVolume(volume);
        }

        Logger.LogInfo(
            "Громкость: " +
            Mathf.RoundToInt(volume * 100) +
            "%"
        );
    }

    /// <summary>
    /// Stops a restore that is still running before starting a new one, so only the latest scene
    /// change resumes music.
    /// </summary>
    private void OnSceneChanged(
        Scene oldScene,
        Scene newScene
    )
    {
        if (sceneCoroutine != null)
        {
            StopCoroutine(sceneCoroutine);
        }

        sceneCoroutine = StartCoroutine(
            RestoreAfterSceneChange()
        );
    }

    private IEnumerator RestoreAfterSceneChange()
    {
        // A restarted restore keeps what the stopped one saved, since that one's StopMusic ran.
        if (!changingScene)
        {
            resumeMusic = false;
            resumePaused = false;
            savedPositionMs = 0;
        }

        changingScene = true;

        // Records whether to resume, whether paused, and the position, because StopMusic below
        // drops the channel.
        if (hasChannel && channel.hasHandle())
        {
            bool playing;
            RESULT status = channel.isPlaying(out playing);

            // A paused song still counts as music to resume, and it comes back paused.
            resumeMusic =
                isPaused ||
                (status == RESULT.OK && playing);

            resumePaused = isPaused;

            if (resumeMusic)
            {
                channel.getPosition(
                    out savedPositionMs,
                    TIMEUNIT.MS
                );
            }
        }

        Logger.LogInfo(
            "Смена локации. Переподключаем звук."
        );

        StopMusic();

        // A realtime wait, unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(0.5f);

        // Clearing both caches forces GetPluginBoombox to search for the plugin again. Because the
        // loop sets currentBoombox itself, the next FindBoombox sees no change and leaves the
        // restored song playing.
        currentBoombox = null;
        boomboxPlugin = null;

        // Polls every 0.2 seconds of real time, for at most 5 seconds.
        float deadline =
            Time.realtimeSinceStartup + 5f;

        while (
            currentBoombox == null &&
            Time.realtimeSinceStartup < deadline
        )
        {
            currentBoombox = GetPluginBoombox();

            if (currentBoombox == null)
            {
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        // Cleared before PlayCurrentSong so Update resumes normal work. If no boombox is found,
        // music stays stopped until the user spawns one and presses P.
        changingScene = false;
        sceneCoroutine = null;

        if (currentBoombox == null)
        {
            Logger.LogWarning(
                "В новой локации бумбокс не найден. " +
                "Создай его через F8."
            );

            yield break;
        }

        Logger.LogInfo(
            "Бумбокс найден в новой локации."
        );

        if (resumeMusic)
        {
            Logger.LogInfo(
                "Восстанавливаем песню с позиции " +
                (savedPositionMs / 1000f) +
                " секунд."
            );

            PlayCurrentSong(
                savedPositionMs,
                resumePaused
            );
        }
    }

    /// <summary>
    /// Stops the channel before releasing its sound. Each step runs only for a handle that exists,
    /// so the method can be called when nothing is playing. Resetting isPaused and wasPlaying makes
    /// CheckSongEnd ignore the cleared channel.
    /// </summary>
    private void StopMusic()
    {
        wasPlaying = false;
        isPaused = false;

        if (hasChannel)
        {
            if (channel.hasHandle())
            {
                channel.stop();
            }

            hasChannel = false;
            channel.clearHandle();
        }

        if (hasSound)
        {
            if (sound.hasHandle())
            {
                sound.release();
            }

            hasSound = false;
            sound.clearHandle();
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes, cancels any pending restore and frees the FMOD handles when the plugin
        // object is destroyed.
        SceneManager.activeSceneChanged -= OnSceneChanged;

        if (sceneCoroutine != null)
        {
            StopCoroutine(sceneCoroutine);
        }

        StopMusic();
    }
}
