/*
 * Starts one host session in the test process through Program.Start and drives it with
 * Program.Type, checking the screen text and the game values each command changes. No frame loop
 * runs here, so the last test runs frames itself while raw TCP clients, framed by Wire, send
 * requests. Credits, quota and store are shared by the tests, so each reads the current value
 * first and checks only the change.
 */
namespace TerminalAddMoney.Tests;

using System.Linq;
using TerminalAddMoney.Example;
using Xunit;

/// <summary>
/// A host session in this process, as the example starts it. The plug-in loads once a process, so the
/// tests here share it and look at what changes.
/// </summary>
public sealed class HostJobTests
{
    /// <summary>
    /// Port is set before Terminal, since static fields start in text order and the host binds this
    /// port.
    /// </summary>
    private static readonly int Port = Wire.FreePort();
    private static readonly Terminal Terminal = Program.Start(new[] { "host", Port.ToString() });

    [Fact]
    public void AddMoneyAddsToTheGroupCredits()
    {
        int credits = Terminal.groupCredits;
        Program.Type(Terminal, "AddM 100");
        // Each reply is expected to be all that the screen holds, ending in a blank line.
        Assert.Equal("Added 100 credits. Group balance: " + (credits + 100) + ".\n\n", Terminal.screenText.text);
        Assert.Equal(credits + 100, Terminal.groupCredits);
    }

    [Fact]
    public void AddQuotaAddsToTheQuotaProgress()
    {
        int fulfilled = TimeOfDay.Instance.quotaFulfilled;
        Program.Type(Terminal, "AddQuota 50");
        Assert.Equal("Added 50 to quota progress: " + (fulfilled + 50) + "/130.\n\n", Terminal.screenText.text);
        Assert.Equal(fulfilled + 50, TimeOfDay.Instance.quotaFulfilled);
    }

    [Fact]
    public void RerollGivesANewStoreAndKeepsTheSeed()
    {
        // The store is built from this seed, so an unchanged seed with a changed listing shows the
        // reroll changed the store without changing randomMapSeed.
        int seed = StartOfRound.Instance.randomMapSeed;
        Program.Type(Terminal, "store");
        string store = Terminal.screenText.text;
        Program.Type(Terminal, "RR");
        Assert.Equal("Store rerolled. Type STORE to view the new selection and discounts.\n\n", Terminal.screenText.text);
        Program.Type(Terminal, "store");
        Assert.NotEqual(store, Terminal.screenText.text);
        Assert.Equal(seed, StartOfRound.Instance.randomMapSeed);
        Assert.Equal(Terminal.buyableItemsList.Length + Terminal.buyableVehicles.Length, Terminal.itemSalesPercentages.Length);
    }

    [Fact]
    public void OverflowsAreRefusedAndChangeNothing()
    {
        // Adding 1 first makes progress at least 1, so int.MaxValue more overflows even when this
        // test runs first; credits start at 60 for the same reason.
        Program.Type(Terminal, "AddQ 1");
        int credits = Terminal.groupCredits;
        int fulfilled = TimeOfDay.Instance.quotaFulfilled;
        Program.Type(Terminal, "AddM 2147483647");
        Assert.Equal("Amount exceeds the supported credit balance.\n\n", Terminal.screenText.text);
        Program.Type(Terminal, "AddQ 2147483647");
        Assert.Equal("Amount exceeds the supported quota progress.\n\n", Terminal.screenText.text);
        Assert.Equal(credits, Terminal.groupCredits);
        Assert.Equal(fulfilled, TimeOfDay.Instance.quotaFulfilled);
    }

    [Fact]
    public void RequestsAreServedOnlyForLivePlayersAndWholeKnownCommands()
    {
        int credits = Terminal.groupCredits;
        // The next client to join takes this slot.
        StartOfRound.Instance.allPlayerScripts.First(player => !player.isPlayerControlled).isPlayerDead = true;
        using System.Net.Sockets.TcpClient dead = new("127.0.0.1", Port);
        // Command 0 is AddMoney, as the reply to the same request below shows, here with an amount
        // of 1000.
        Wire.Send(dead.GetStream(), Wire.Request, 0, 1000);
        // Any client is sent the quota state, so its answer shows the request before it was handled.
        Wire.Send(dead.GetStream(), Wire.QuotaState);
        Assert.Equal(Wire.Quota, Receive(dead).Name);
        Assert.Equal(credits, Terminal.groupCredits);

        using System.Net.Sockets.TcpClient live = new("127.0.0.1", Port);
        // The test expects no reply to a request that lacks its amount, so the first reply read is
        // the one for the unknown command 3.
        Wire.Send(live.GetStream(), Wire.Request, 0);
        Wire.Send(live.GetStream(), Wire.Request, 3, 1);
        Wire.Send(live.GetStream(), Wire.Request, 0, 5);
        Receive(live).Payload.ReadValueSafe(out string unknown, false);
        Assert.Equal("Unknown command.", unknown);
        Receive(live).Payload.ReadValueSafe(out string added, false);
        Assert.Equal("Added 5 credits. Group balance: " + (credits + 5) + ".", added);
    }

    // Runs the host's frames until a message reaches the client.
    private static (string Name, Unity.Netcode.FastBufferReader Payload) Receive(System.Net.Sockets.TcpClient client)
    {
        // Nothing else runs frames in this process, so NetworkManager.Update, which delivers
        // messages and lets replies be sent, runs only here; 1000 frames of 10 ms bound the wait.
        for (int frame = 0; client.Available == 0; frame++)
        {
            Assert.True(frame < 1000, "No message reached the client.");
            UnityEngine.MonoBehaviour.RunFrame();
            System.Threading.Thread.Sleep(10);
        }
        return Wire.Read(client.GetStream());
    }
}
