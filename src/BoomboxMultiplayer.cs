/*
 * Synchronizes one boombox across a Mirror session, with the server as the authority. The server
 * reads its boombox and music state by reflection from CustomBoombox and BoomboxMusic. It keeps
 * the boombox in a holder's hand and sends a State message to all clients every 0.15 seconds.
 * Clients spawn a local copy, place it at the received pose in LateUpdate and mirror song, play,
 * pause and volume in ApplyMusic. A client's key presses become Request messages, which the server
 * checks against the sender's identity before acting on them.
 */
using System;
using System.Reflection;
using BepInEx;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

[BepInPlugin("mitaro.customboombox.multiplayer", "Boombox Multiplayer", "1.3.0")]
[BepInDependency("example.customboombox", BepInDependency.DependencyFlags.HardDependency)]
public class BoomboxMultiplayer : BaseUnityPlugin
{
    private const BindingFlags Flags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Server snapshot; when exists is false the other fields keep their default values, and a
    /// holderNetId of 0 means no holder.
    /// </summary>
    public struct State : NetworkMessage
    {
        public bool exists;
        public Vector3 position;
        public Quaternion rotation;
        public bool playing;
        public bool paused;
        public int song;
        public float volume;
        public uint positionMs;
        public uint holderNetId;
    }

    /// <summary>
    /// Action codes: 1 pick up or drop, 2 toggle music, 3 next song, 4 previous song, 5 volume
    /// down, 6 volume up.
    /// </summary>
    public struct Request : NetworkMessage
    {
        public byte action;
        public uint playerNetId;
    }

    private CustomBoombox boombox;
    private BoomboxMusic music;
    private FieldInfo activeField, musicObjectField, songField, volumeField, pausedField;
    private FieldInfo hasChannelField, channelField;
    private MethodInfo spawnMethod, playMethod, toggleMethod, nextMethod, prevMethod, volumeMethod;
    private GameObject hostObject, remoteObject;
    /// <summary>
    /// netId of the player carrying the boombox on the server; 0 means nobody.
    /// </summary>
    private uint holderId;
    /// <summary>
    /// Reset when the client or server stops, so the handlers are registered again on the next
    /// start.
    /// </summary>
    private bool clientRegistered, serverRegistered;
    private float nextState;
    /// <summary>
    /// Starts at -1 so the first playing state counts as a new track.
    /// </summary>
    private int lastSong = -1;
    private bool lastPlaying, lastPaused;
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    private bool haveTarget;
    /// <summary>
    /// Prevents ApplyMusic from being entered again while it is already running.
    /// </summary>
    private bool applyingRemote;

    /// <summary>
    /// The field order must match ReadState exactly; changing one requires the same change in the
    /// other.
    /// </summary>
    private static void WriteState(NetworkWriter w, State s)
    {
        w.WriteBool(s.exists); w.WriteVector3(s.position); w.WriteQuaternion(s.rotation);
        w.WriteBool(s.playing); w.WriteBool(s.paused); w.WriteInt(s.song);
        w.WriteFloat(s.volume); w.WriteUInt(s.positionMs); w.WriteUInt(s.holderNetId);
    }

    private static State ReadState(NetworkReader r)
    {
        State s = new State();
        s.exists = r.ReadBool(); s.position = r.ReadVector3(); s.rotation = r.ReadQuaternion();
        s.playing = r.ReadBool(); s.paused = r.ReadBool(); s.song = r.ReadInt();
        s.volume = r.ReadFloat(); s.positionMs = r.ReadUInt(); s.holderNetId = r.ReadUInt();
        return s;
    }

    private static void WriteRequest(NetworkWriter w, Request req)
    {
        w.WriteByte(req.action); w.WriteUInt(req.playerNetId);
    }

    private static Request ReadRequest(NetworkReader r)
    {
        Request req = new Request();
        req.action = r.ReadByte(); req.playerNetId = r.ReadUInt();
        return req;
    }

    private void Awake()
    {
        // Mirror serializes these message types through the static delegates, so they are set here
        // before any message is sent.
        Writer<State>.write = WriteState; Reader<State>.read = ReadState;
        Writer<Request>.write = WriteRequest; Reader<Request>.read = ReadRequest;
        Logger.LogInfo("[MULTIPLAYER] 1.3 loaded");
    }

    /// <summary>
    /// Looks for the two objects on every call until both are found, and does the reflection
    /// lookups only once; if any member is missing, it disables the component, which stops Update.
    /// </summary>
    private bool Resolve()
    {
        if (boombox == null) boombox = FindFirstObjectByType<CustomBoombox>();
        if (music == null) music = FindFirstObjectByType<BoomboxMusic>();
        if (boombox == null || music == null) return false;
        if (activeField != null) return true;
        Type bt = boombox.GetType(), mt = music.GetType();
        activeField = bt.GetField("activeBoombox", Flags);
        spawnMethod = bt.GetMethod("SpawnBoombox", Flags);
        musicObjectField = mt.GetField("currentBoombox", Flags);
        songField = mt.GetField("currentSong", Flags);
        volumeField = mt.GetField("volume", Flags);
        pausedField = mt.GetField("isPaused", Flags);
        hasChannelField = mt.GetField("hasChannel", Flags);
        channelField = mt.GetField("channel", Flags);
        playMethod = mt.GetMethod("PlayCurrentSong", Flags);
        toggleMethod = mt.GetMethod("ToggleMusic", Flags);
        nextMethod = mt.GetMethod("NextSong", Flags);
        prevMethod = mt.GetMethod("PreviousSong", Flags);
        volumeMethod = mt.GetMethod("ChangeVolume", Flags);
        if (activeField == null || spawnMethod == null || songField == null || musicObjectField == null ||
            volumeField == null || pausedField == null || hasChannelField == null || channelField == null ||
            playMethod == null || toggleMethod == null || nextMethod == null || prevMethod == null || volumeMethod == null)
        {
            Logger.LogError("[MULTIPLAYER] Missing field or method in CustomBoombox/BoomboxMusic");
            enabled = false;
            return false;
        }
        return true;
    }

    private void Update()
    {
        if (!Resolve()) return;
        if (NetworkClient.active && !clientRegistered)
        {
            // The false argument lets the handler run without authentication.
            NetworkClient.RegisterHandler<State>(OnState, false);
            clientRegistered = true;
            Logger.LogInfo("[MULTIPLAYER] Client handler registered");
        }
        if (!NetworkClient.active) clientRegistered = false;
        if (NetworkServer.active && !serverRegistered)
        {
            NetworkServer.RegisterHandler<Request>(OnRequest, false);
            serverRegistered = true;
            Logger.LogInfo("[MULTIPLAYER] Server handler registered");
        }
        if (!NetworkServer.active)
        {
            serverRegistered = false;
            holderId = 0;
            hostObject = null;
        }
        if (NetworkServer.active)
        {
            // Read again every frame, because CustomBoombox may replace or clear its active
            // object.
            hostObject = activeField.GetValue(boombox) as GameObject;
            if (hostObject != null && holderId != 0) FollowHolder();
            if (Time.unscaledTime >= nextState)
            {
                // Example: a send at 10.00 schedules the next one for 10.15, which gives about 6
                // to 7 snapshots per second whatever the frame rate.
                nextState = Time.unscaledTime + 0.15f;
                NetworkServer.SendToAll(CaptureState());
            }
            // A host returns here, so it never sends requests; OnState also ignores messages on a
            // host.
            return;
        }
        // Input is read only when a remote copy exists; Keyboard.current is null when there is no
        // keyboard.
        if (!NetworkClient.active || remoteObject == null || Keyboard.current == null) return;
        Keyboard k = Keyboard.current;
        if (k.eKey.wasPressedThisFrame) SendRequest(1);
        if (k.pKey.wasPressedThisFrame) SendRequest(2);
        if (k.nKey.wasPressedThisFrame) SendRequest(3);
        if (k.bKey.wasPressedThisFrame) SendRequest(4);
        if (k.minusKey.wasPressedThisFrame || k.numpadMinusKey.wasPressedThisFrame) SendRequest(5);
        if (k.equalsKey.wasPressedThisFrame || k.numpadPlusKey.wasPressedThisFrame) SendRequest(6);
    }

    private void LateUpdate()
    {
        // Applied every LateUpdate, so the copy sits at the last received pose without
        // interpolation and jumps with each snapshot.
        if (!NetworkServer.active && remoteObject != null && haveTarget)
        {
            remoteObject.transform.position = targetPosition;
            remoteObject.transform.rotation = targetRotation;
        }
    }

    private void SendRequest(byte action)
    {
        if (NetworkClient.localPlayer == null) return;
        NetworkClient.Send(new Request { action = action, playerNetId = NetworkClient.localPlayer.netId });
    }

    private void OnRequest(NetworkConnectionToClient sender, Request req)
    {
        // Requests are ignored while the server has no boombox.
        if (!NetworkServer.active || hostObject == null || sender == null || sender.identity == null) return;
        // Rejects a request that names a player other than the connection's own identity.
        if (sender.identity.netId != req.playerNetId) return;
        try
        {
            if (req.action == 1)
            {
                // Action 1 toggles: the holder drops the boombox, while a free boombox is taken
                // only from closer than 4 units. Example: with holderId 0 and a distance of 3.5,
                // the sender becomes the holder; requests from other players are ignored while it
                // is held.
                if (holderId == req.playerNetId) holderId = 0;
                else if (holderId == 0 && Vector3.Distance(sender.identity.transform.position, hostObject.transform.position) < 4f)
                    holderId = req.playerNetId;
                Logger.LogInfo("[MULTIPLAYER] Holder: " + holderId);
            }
            else if (req.action == 2) toggleMethod.Invoke(music, null);
            else if (req.action == 3) nextMethod.Invoke(music, null);
            else if (req.action == 4) prevMethod.Invoke(music, null);
            else if (req.action == 5) volumeMethod.Invoke(music, new object[] { -0.1f });
            else if (req.action == 6) volumeMethod.Invoke(music, new object[] { 0.1f });
        }
        catch (Exception e) { Logger.LogError("[MULTIPLAYER] Request: " + e); }
    }

    private void FollowHolder()
    {
        // If the holder has despawned or lacks an inventory or hand, holderId is cleared and the
        // boombox stays where it was last placed.
        if (!NetworkServer.spawned.TryGetValue(holderId, out NetworkIdentity ni) || ni == null)
        {
            holderId = 0;
            return;
        }
        Component inventoryComponent = ni.GetComponentInChildren<PlayerInventory>();
        if (inventoryComponent == null)
        {
            holderId = 0;
            return;
        }
        FieldInfo handField = inventoryComponent.GetType().GetField("handTransform", Flags);
        Transform hand = handField == null ? null : handField.GetValue(inventoryComponent) as Transform;
        if (hand == null)
        {
            holderId = 0;
            return;
        }
        // Copies the world pose of the holder's private handTransform each frame.
        hostObject.transform.position = hand.position;
        hostObject.transform.rotation = hand.rotation;
    }

    private State CaptureState()
    {
        State s = new State();
        // With no boombox, only exists=false is sent, which tells clients to remove their copy.
        s.exists = hostObject != null;
        if (!s.exists) return s;
        s.position = hostObject.transform.position; s.rotation = hostObject.transform.rotation;
        s.song = (int)songField.GetValue(music); s.volume = (float)volumeField.GetValue(music);
        s.paused = (bool)pausedField.GetValue(music);
        // "Playing" means the music has an FMOD channel; pausing is tracked separately.
        s.playing = (bool)hasChannelField.GetValue(music);
        s.holderNetId = holderId;
        if (s.playing)
        {
            // A failure to read the position is logged as a warning, and the state is still sent.
            try
            {
                FMOD.Channel ch = (FMOD.Channel)channelField.GetValue(music);
                if (ch.hasHandle()) ch.getPosition(out s.positionMs, FMOD.TIMEUNIT.MS);
            }
            catch (Exception e) { Logger.LogWarning("[MULTIPLAYER] FMOD position: " + e.Message); }
        }
        return s;
    }

    private void OnState(State s)
    {
        // The host ignores its own broadcast, and nothing is applied until Resolve succeeds.
        if (NetworkServer.active || !Resolve()) return;
        if (!s.exists)
        {
            if (remoteObject != null) Destroy(remoteObject);
            // Clearing activeField means CustomBoombox holds no destroyed object, and resetting
            // the last values makes the next playing state start the song fresh.
            remoteObject = null; activeField.SetValue(boombox, null); haveTarget = false; lastSong = -1; lastPlaying = false;
            return;
        }
        if (remoteObject == null)
        {
            try
            {
                // Spawns through CustomBoombox's own method, then takes the object it stored; if
                // there is none, this state is skipped and the spawn is retried on the next one.
                spawnMethod.Invoke(boombox, null);
                remoteObject = activeField.GetValue(boombox) as GameObject;
                if (remoteObject == null) return;
                Logger.LogInfo("[MULTIPLAYER] Host boombox created locally");
            }
            catch (Exception e) { Logger.LogError("[MULTIPLAYER] Spawn: " + e); return; }
        }
        // Points BoomboxMusic at the local copy so playback is attached to it.
        if (musicObjectField.GetValue(music) != remoteObject) musicObjectField.SetValue(music, remoteObject);
        targetPosition = s.position; targetRotation = s.rotation; haveTarget = true;
        ApplyMusic(s);
    }

    private void ApplyMusic(State s)
    {
        if (applyingRemote) return;
        applyingRemote = true;
        try
        {
            volumeField.SetValue(music, s.volume);
            // Example: the last state had song 2 playing and this one has song 3 playing, so the
            // song restarts at the server's positionMs.
            bool newTrack = lastSong != s.song || lastPlaying != s.playing;
            if (!s.playing)
            {
                if (lastPlaying) music.GetType().GetMethod("StopMusic", Flags).Invoke(music, null);
                songField.SetValue(music, s.song);
            }
            else if (newTrack)
            {
                songField.SetValue(music, s.song);
                // Starts from the server's position in milliseconds with its paused flag; this
                // happens only on a new track, so later drift is not corrected.
                playMethod.Invoke(music, new object[] { s.positionMs, s.paused });
                Logger.LogInfo("[MULTIPLAYER] Synced song " + s.song);
            }
            else if (lastPaused != s.paused)
            {
                // A pause change on the same track pauses or resumes the channel directly, without
                // restarting the song.
                FMOD.Channel ch = (FMOD.Channel)channelField.GetValue(music);
                if (ch.hasHandle()) ch.setPaused(s.paused);
                pausedField.SetValue(music, s.paused);
            }
            if (s.playing)
            {
                FMOD.Channel ch = (FMOD.Channel)channelField.GetValue(music);
                // The volume is pushed to the channel on every state.
                if (ch.hasHandle()) ch.setVolume(s.volume);
            }
            // Stored only after a successful apply; after an exception these values are not
            // updated, so the next state tries the change again.
            lastSong = s.song;
            lastPlaying = s.playing;
            lastPaused = s.paused;
        }
        catch (Exception e) { Logger.LogError("[MULTIPLAYER] Music sync: " + e); }
        finally { applyingRemote = false; }
    }
}
