/*
 * Tests the music and effects plug-ins through FMOD. World fills the Music folder with the chosen
 * files from tests/data, and the tests press keys to play, pause, skip and change volume. The
 * results are read from three places: the log, the channel's position and its recorded volume and
 * 3D position, and private fields such as currentSong, isPaused, lastBeatTime and waves. The
 * helpers below fetch the channel, its play position in milliseconds, the last song played, and
 * the heights of the equalizer bars.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using FMOD;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MusicTests
{
    private static Channel Channel(World world) => (Channel)world.Field<BoomboxMusic>("channel");

    private static uint Position(World world)
    {
        Channel(world).getPosition(out uint position, TIMEUNIT.MS);
        return position;
    }

    /// <summary>
    /// The last log line holding the now-playing message, trimmed so EndsWith can match the file
    /// name.
    /// </summary>
    private static string LastPlayed(World world) =>
        world.Log.Split('\n').Last(line => line.Contains("Сейчас играет: ")).Trim();

    /// <summary>
    /// The y scale of each bar renderer under the equalizer is its current height.
    /// </summary>
    private static float[] BarHeights(World world) =>
        World.Named("Adjustable Equalizer").Single().GetComponentsInChildren<MeshRenderer>().Select(r => r.transform.localScale.y).ToArray();

    [Fact]
    public void PWithoutBoomboxOrSongsSaysWhatIsMissing()
    {
        using World world = new World();
        // The two messages tell apart a missing boombox and an empty Music folder.
        world.Press("p");
        Assert.Contains("Сначала создай бумбокс через F8.", world.Log);

        world.Press("f8");
        world.Press("p");
        Assert.Contains("В папке Music нет MP3.", world.Log);
    }

    [Fact]
    public void PPlaysTheFirstSongPausesAndResumesWithTheBarsMovingOnlyWhilePlaying()
    {
        using World world = new World("2-tone.mp3", "1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        Assert.Contains("Сейчас играет: 1-bass.mp3", world.Log);
        world.Run(0.4f);
        Assert.Contains(BarHeights(world), height => height > 0.01f);

        world.Press("p");
        Assert.Contains("Пауза.", world.Log);
        Assert.Equal("PAUSE", World.Named("Volume Text").Single().GetComponent<TextMesh>().text);
        // While paused, the position does not move for 0.6 s and every bar sinks below 0.009.
        uint paused = Position(world);
        world.Run(0.6f);
        Assert.Equal(paused, Position(world));
        Assert.All(BarHeights(world), height => Assert.True(height < 0.009f));

        world.Press("p");
        Assert.Contains("Музыка продолжена.", world.Log);
        world.Run(0.3f);
        // After 0.3 s of play the position must advance between 200 and 500 ms, which leaves room
        // for uneven frame timing.
        Assert.InRange(Position(world), paused + 200, paused + 500);
    }

    [Fact]
    public void NextAndPreviousWrapAtBothEnds()
    {
        using World world = new World("1-bass.mp3", "2-tone.mp3", "3-short.mp3");
        world.Press("f8");
        world.Press("p");
        // B from song 0 wraps to the last index, 2, and N from there wraps back to 0.
        world.Press("b");
        Assert.Equal(2, (int)world.Field<BoomboxMusic>("currentSong"));
        Assert.EndsWith("3-short.mp3", LastPlayed(world));

        world.Press("n");
        Assert.Equal(0, (int)world.Field<BoomboxMusic>("currentSong"));
        Assert.EndsWith("1-bass.mp3", LastPlayed(world));
    }

    [Fact]
    public void VolumeKeysSetTheChannelAndTheDisplay()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        // Both minus keys lower the volume by 10, so 70 → 60 → 50. That is 0.5 on the channel and
        // VOL50% on the display.
        world.Press("minus");
        world.Press("numpadMinus");

        Assert.Equal(0.5f, Handles.Get<ChannelData>(Channel(world).handle).volume, 3);
        Assert.Equal("VOL50%", World.Named("Volume Text").Single().GetComponent<TextMesh>().text);
    }

    [Fact]
    public void AnEndedSongMovesOnByItself()
    {
        using World world = new World("3-short.mp3", "2-tone.mp3");
        world.Press("f8");
        world.Press("p");

        // A short song must report its end within 4 seconds.
        Assert.True(world.Run(4f, () => world.Log.Contains("Песня закончилась.")));
        Assert.EndsWith("3-short.mp3", LastPlayed(world));
    }

    [Fact]
    public void AFileThatIsNotMp3IsNotPlayed()
    {
        using World world = new World();
        // The fake file is written after World has filled the folder, so it is found when P reads
        // the folder. FMOD rejects it with ERR_FORMAT and no channel is kept.
        File.WriteAllText(Path.Combine(System.AppContext.BaseDirectory, "Music", "broken.mp3"), "not an mp3");
        world.Press("f8");
        world.Press("p");

        Assert.Contains("Не удалось открыть MP3: ERR_FORMAT", world.Log);
        Assert.False((bool)world.Field<BoomboxMusic>("hasChannel"));
    }

    [Fact]
    public void TheSoundStandsAtTheBoomboxCarriedOrDropped()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        world.Press("e");
        world.Turn(90f);
        Engine.Frame();
        Engine.Frame();

        VECTOR sound = Handles.Get<ChannelData>(Channel(world).handle).position;
        World.Near(world.Boombox.transform.position, new Vector3(sound.x, sound.y, sound.z));
        // The channel's 3D position must match both the carried boombox and the turned held spot
        // (0.95, 1.25, 0) from the pickup test.
        World.Near(new Vector3(0.95f, 1.25f, 0f), new Vector3(sound.x, sound.y, sound.z));
    }

    [Fact]
    public void BassPulsesSendStrongRingsFromBothSpeakersAtThePulseRate()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        // Each frame records any new lastBeatTime, together with the six newest rings as that
        // beat's rings. The condition always returns false, so all 1.8 s run.
        var beats = new System.Collections.Generic.List<float>();
        var beatRings = new System.Collections.Generic.List<object>();
        world.Run(1.8f, () =>
        {
            float beat = (float)world.Field<BoomboxEffects>("lastBeatTime");
            IList waves = (IList)world.Field<BoomboxEffects>("waves");

            if (beat > 0f && !beats.Contains(beat))
            {
                beats.Add(beat);
                beatRings.AddRange(waves.Cast<object>().Skip(waves.Count - 6));
            }

            return false;
        });
        float Strength(object ring) => (float)ring.GetType().GetField("strength").GetValue(ring);
        Vector3 Place(object ring) => ((GameObject)ring.GetType().GetField("gameObject").GetValue(ring)).transform.localPosition;

        Assert.Contains("FFT подключён. Анализируем бас!", world.Log);
        Assert.InRange(beats.Count, 2, 4);
        // Over 1.8 s the bass gives 2 to 4 beats, 0.4 to 0.6 s apart, and every beat ring has
        // strength of at least 1. Exactly half the rings sit at negative local x, so each beat is
        // split evenly between the two speakers.
        Assert.All(beats.Skip(1).Zip(beats, (b, a) => b - a), gap => Assert.InRange(gap, 0.4f, 0.6f));
        Assert.All(beatRings, ring => Assert.True(Strength(ring) >= 1f));
        Assert.Equal(beatRings.Count / 2, beatRings.Count(ring => Place(ring).x < 0f));
    }

    [Fact]
    public void AQuietHighToneSendsOnlyBackgroundRingsOnceASecond()
    {
        using World world = new World("2-tone.mp3");
        world.Press("f8");
        world.Press("p");
        var waves = new System.Collections.Generic.List<float>();
        world.Run(1.6f, () =>
        {
            float wave = (float)world.Field<BoomboxEffects>("lastWaveTime");

            if (wave > 0f && !waves.Contains(wave))
                waves.Add(wave);

            return false;
        });

        // A lastBeatTime still at -10 means no beat was ever registered. In 1.6 s exactly two
        // background rings appear, 1.0 to 1.1 s apart.
        Assert.Equal(-10f, (float)world.Field<BoomboxEffects>("lastBeatTime"));
        Assert.Equal(2, waves.Count);
        Assert.InRange(waves[1] - waves[0], 1f, 1.1f);
    }

    [Fact]
    public void RingsFadeAndGoAndTheFftIsReleasedWhenTheMusicStops()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        world.Run(0.3f);
        LineRenderer ring = World.Named("Boombox Sound Wave").First().GetComponent<LineRenderer>();
        float width = ring.startWidth;
        world.Run(0.1f);
        // The first ring's width shrinks within 0.1 s. After a pause and 1.2 s all rings are gone
        // and the FFT is released.
        Assert.True(ring.startWidth < width);

        world.Press("p");
        world.Run(1.2f);
        Assert.Empty(World.Named("Boombox Sound Wave"));
        Assert.False((bool)world.Field<BoomboxEffects>("hasFFT"));
    }

    [Fact]
    public void ASceneChangeRestoresTheSongWhereItWasOnTheNewBoombox()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        world.Run(0.5f);
        SceneManager.LoadScene("Cave");
        // The scene change is logged at once, and the restore happens only after F8 makes a new
        // boombox. Play resumes from 0.5 s, at 500 to 700 ms, and is not paused.
        Assert.Contains("Смена локации. Переподключаем звук.", world.Log);
        world.Run(1f);
        world.Press("f8");

        Assert.True(world.Run(1f, () => world.Log.Contains("Восстанавливаем песню с позиции 0.5")));
        Assert.InRange(Position(world), 500u, 700u);
        Assert.False((bool)world.Field<BoomboxMusic>("isPaused"));
    }

    [Fact]
    public void PausedMusicComesBackPausedAndWithoutABoomboxTheSearchGivesUp()
    {
        using World world = new World("1-bass.mp3");
        world.Press("f8");
        world.Press("p");
        // The second P pauses, so the song is restored paused. Loading Field with no F8 makes the
        // search give up within 6 seconds.
        world.Press("p");
        SceneManager.LoadScene("Cave");
        world.Press("f8");

        Assert.True(world.Run(1.5f, () => world.Log.Contains("Сейчас играет")  && world.Log.Contains("Восстанавливаем")));
        Assert.True((bool)world.Field<BoomboxMusic>("isPaused"));

        SceneManager.LoadScene("Field");
        Assert.True(world.Run(6f, () => world.Log.Contains("В новой локации бумбокс не найден. Создай его через F8.")));
    }

    [Fact]
    public void ASavedPositionPastTheEndSeeksToTheLastMillisecond()
    {
        using World world = new World("3-short.mp3");
        world.Press("f8");
        // PlayCurrentSong is called directly with a start position of 200000 ms, far past the end
        // of the short song. The play position lands on length − 1.
        typeof(BoomboxMusic).GetMethod("PlayCurrentSong", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(world.Plugin<BoomboxMusic>(), new object[] { 200000u, true });

        ((Sound)world.Field<BoomboxMusic>("sound")).getLength(out uint length, TIMEUNIT.MS);
        Assert.Equal(length - 1, Position(world));
    }
}
