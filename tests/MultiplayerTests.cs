/*
 * Tests that boombox state crosses the network both ways. This process acts as host, while a
 * second copy of the start program runs as a Peer client over loopback. The client proves what it
 * received only through its printed output, so Dumped asks it for a dump and cuts one object's
 * position out of that text. The last test swaps roles: the peer hosts and this process connects,
 * to check that the server checks who a request is for.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MultiplayerTests
{
    /// <summary>
    /// This process hosts; the start program joins it as a client.
    /// </summary>
    private static Peer Join(World world)
    {
        // Passing 0 lets StartHost pick a free port and return it. The factory builds the player
        // object for the client that joins.
        int port = NetworkServer.StartHost(0, world.player, () => PlayerInventory.CreatePlayer("Remote Player", false));
        Peer client = new Peer();
        client.Send("join 127.0.0.1:" + port);
        // The join counts as complete once the server has two spawned objects, the host's player
        // and the remote one, and the client has printed its handler line. It waits at most 10
        // seconds.
        Assert.True(world.Run(10f, () => NetworkServer.spawned.Count == 2 && client.Output.Contains("Client handler registered")));
        return client;
    }

    private static string Dumped(World world, Peer peer, string name)
    {
        // Remembering the output length makes the searches below look only at the reply to this
        // dump, not at earlier ones.
        int before = peer.Output.Length;
        peer.Send("dump");
        world.Run(2f, () => peer.Output.IndexOf("Player pos", before) >= 0 && peer.Output.IndexOf("[Animator]", before) >= 0);
        string line = peer.Output.Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith(name + " pos"));
        // A dump line reads "<name> pos…" followed by " scale". The value starts name length + 5
        // characters in and ends before " scale", so for CustomBoombox (13 characters) it starts
        // at index 18. The method returns null when the client listed no such object.
        return line?.Substring(name.Length + 5, line.IndexOf(" scale") - name.Length - 5);
    }

    [Fact]
    public void TheHostsBoomboxAndSongReachTheClient()
    {
        using World world = new World("1-bass.mp3", "2-tone.mp3");
        using Peer client = Join(world);
        world.Press("f8");
        world.Press("e");
        world.Turn(90f);

        Assert.True(world.Run(3f, () => client.Output.Contains("[MULTIPLAYER] Host boombox created locally")));
        // An extra 0.3 s lets the position after the turn reach the client before both sides are
        // compared at three decimals.
        world.Run(0.3f);
        Assert.Equal(world.Boombox.transform.position.ToString("F3"), Dumped(world, client, "CustomBoombox"));

        world.Press("p");
        Assert.True(world.Run(3f, () => client.Output.Contains("[MULTIPLAYER] Synced song 0")));
        world.Press("n");
        Assert.True(world.Run(3f, () => client.Output.Contains("[MULTIPLAYER] Synced song 1")));

        SceneManager.LoadScene("Cave");
        world.Run(0.5f);
        // A null result means the client no longer lists the boombox after the host's scene
        // change.
        Assert.Null(Dumped(world, client, "CustomBoombox"));
    }

    [Fact]
    public void AClientsKeysActOnTheHost()
    {
        using World world = new World("1-bass.mp3");
        using Peer client = Join(world);
        world.Press("f8");
        Assert.True(world.Run(3f, () => client.Output.Contains("Host boombox created locally")));

        client.Send("press p");
        Assert.True(world.Run(3f, () => world.Log.Contains("Сейчас играет: 1-bass.mp3")));
        client.Send("press minus");
        // A single minus from the client drops the host's volume field below 0.65.
        Assert.True(world.Run(3f, () => (float)world.Field<BoomboxMusic>("volume") < 0.65f));

        client.Send("press e");
        // Holder 2 is the client's player; Holder 0 means nobody holds the boombox.
        Assert.True(world.Run(3f, () => world.Log.Contains("[MULTIPLAYER] Holder: 2")));
        World.Near(new Vector3(0.25f, 1.3f, 0.5f), world.Boombox.transform.position);
        client.Send("press e");
        Assert.True(world.Run(3f, () => world.Log.Contains("[MULTIPLAYER] Holder: 0")));
    }

    [Fact]
    public void APickupFromMoreThanFourUnitsAwayDoesNotTakeHold()
    {
        using World world = new World();
        using Peer client = Join(world);
        world.Press("f8");
        Assert.True(world.Run(3f, () => client.Output.Contains("Host boombox created locally")));
        // Moving netId 2, the client's player, to (0, 0, -3) puts it √(1.6² + 5²) ≈ 5.25 from the
        // boombox at (0, 1.6, 2). That is beyond the pickup range, so the server answers with
        // Holder 0.
        NetworkServer.spawned[2].transform.position = new Vector3(0f, 0f, -3f);

        client.Send("press e");
        Assert.True(world.Run(3f, () => world.Log.Contains("[MULTIPLAYER] Holder:")));
        Assert.Contains("[MULTIPLAYER] Holder: 0", world.Log);
    }

    [Fact]
    public void ARequestForAnotherPlayerIsIgnored()
    {
        // Starting and stopping a listener on port 0 finds a free loopback port for the peer to
        // host on.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using World world = new World();
        using Peer host = new Peer();
        host.Send("host " + port);
        host.Send("press f8");
        Assert.True(world.Run(10f, () => host.Output.Contains("Бумбокс создан!")));
        NetworkClient.Connect("127.0.0.1", port, world.player);
        Assert.True(world.Run(3f, () => NetworkClient.localPlayer != null));

        // The first request names netId 1, which is not this client's player, and the second names
        // its own player. The host logging Holder 2 but never Holder 1 shows the first request was
        // dropped.
        NetworkClient.Send(new BoomboxMultiplayer.Request { action = 1, playerNetId = 1 });
        NetworkClient.Send(new BoomboxMultiplayer.Request { action = 1, playerNetId = NetworkClient.localPlayer.netId });
        Assert.True(world.Run(3f, () => host.Output.Contains("[MULTIPLAYER] Holder:")));
        Assert.Contains("[MULTIPLAYER] Holder: 2", host.Output);
        Assert.DoesNotContain("[MULTIPLAYER] Holder: 1", host.Output);
    }
}
