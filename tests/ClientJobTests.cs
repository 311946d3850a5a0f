/*
 * Runs the example as separate host and client processes joined over loopback TCP, types commands
 * into their standard input and waits for the lines they print. Host and Client each wait for the
 * session's server line, so the host has registered its handlers before a client joins. WaitFor
 * consumes output in order, so each awaited line must come after the one before it. The last test
 * plays the host itself with a raw listener and hand-framed messages, to check which state the
 * client takes.
 */
namespace TerminalAddMoney.Tests;

using System.Linq;
using Xunit;

public sealed class ClientJobTests
{
    [Fact]
    public void ClientCommandRunsOnTheHostAndShowsItsReply()
    {
        int port = Wire.FreePort();
        using ExampleProcess host = ExampleProcess.Host(port);
        using ExampleProcess client = ExampleProcess.Client(port);
        // Program.Start gives the host 60 credits, so adding 25 from the client leaves 85.
        client.Type("AddM 25");
        client.WaitFor("\nCommand request sent to host.\n");
        client.WaitFor("\nAdded 25 credits. Group balance: 85.\n");
    }

    [Fact]
    public void HostOnlySettingsDecideWhatClientsMayRun()
    {
        int port = Wire.FreePort();
        using (ExampleProcess host = ExampleProcess.Host(port))
        using (ExampleProcess client = ExampleProcess.Client(port))
        {
            // With no config file a client is refused AddQuota and Reroll, while AddMoney from a
            // client goes through in the first test.
            client.Type("AddQ 5");
            client.WaitFor("\nOnly the host may use AddQuota/AddQ.\n");
            client.Type("RR");
            client.WaitFor("\nOnly the host may use Reroll/RR.\n");
        }
        port = Wire.FreePort();
        using (ExampleProcess host = ExampleProcess.Host(port,
            "[Permissions]\nAddMoneyHostOnly = true\nAddQuotaHostOnly = false\nRerollHostOnly = false\n"))
        using (ExampleProcess client = ExampleProcess.Client(port))
        {
            client.Type("AddM 5");
            client.WaitFor("\nOnly the host may use AddMoney/AddM.\n");
            client.Type("AddQ 5");
            // A fresh host starts at 0 of a 130 quota, so adding 5 gives 5/130.
            client.WaitFor("\nAdded 5 to quota progress: 5/130.\n");
            client.Type("RR");
            client.WaitFor("\nStore rerolled. Type STORE to view the new selection and discounts.\n");
        }
    }

    [Fact]
    public void HostKeepsClientsQuotaAndStoreInStep()
    {
        int port = Wire.FreePort();
        using ExampleProcess host = ExampleProcess.Host(port);
        host.Type("AddQ 50");
        host.Type("RR");
        string store = Store(host);
        using ExampleProcess client = ExampleProcess.Client(port);
        // A client that joins after the changes is still sent the host's quota, here the 50 added
        // above.
        client.WaitFor("Quota monitor: 50 / 130\n");
        StoreBecomes(client, store);
        host.Type("AddQ 10");
        client.WaitFor("Quota monitor: 60 / 130\n");
        host.Type("RR");
        StoreBecomes(client, Store(host));
    }

    [Fact]
    public async System.Threading.Tasks.Task ClientAppliesOnlyWholeValidStateFromTheHost()
    {
        System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using ExampleProcess client = new(null, "client", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        using System.Net.Sockets.TcpClient host = await listener.AcceptTcpClientAsync()
            .WaitAsync(System.TimeSpan.FromSeconds(30));
        listener.Stop();
        client.WaitFor("server=False.");
        System.IO.Stream stream = host.GetStream();
        // Quota values are progress then quota, as the 5 / 10 line below shows; a progress of -1
        // must not be applied.
        Wire.Send(stream, Wire.Quota, -1, 10);
        // Decor 2 and 3, and every item and vehicle at 50.
        Wire.Send(stream, Wire.Shop, new[] { 2, 2, 3, 8 }.Concat(Enumerable.Repeat(50, 8)).ToArray());
        // Unlockable 0 is no decor, 101 is no sale, and 7 sales do not fit 8 items and vehicles.
        Wire.Send(stream, Wire.Shop, new[] { 1, 0, 8 }.Concat(Enumerable.Repeat(10, 8)).ToArray());
        Wire.Send(stream, Wire.Shop, new[] { 1, 1, 8, 101 }.Concat(Enumerable.Repeat(10, 7)).ToArray());
        Wire.Send(stream, Wire.Shop, new[] { 1, 1, 7 }.Concat(Enumerable.Repeat(10, 7)).ToArray());
        Wire.Send(stream, Wire.Quota, 5, 10);
        Assert.DoesNotContain("Quota monitor: -1", client.WaitFor("Quota monitor: 5 / 10\n"));
        client.Type("store");
        // Unlockables 2 and 3 are Shower and Record player, and eight items and vehicles at 50
        // print eight (50% OFF) marks, so none of the later shop messages took effect.
        Assert.Equal(8, client.WaitFor("Ship decor: Shower, Record player\n").Split("(50% OFF)").Length - 1);
    }

    private static string Store(ExampleProcess example)
    {
        example.Type("store");
        string seen = example.WaitFor("Ship decor: ") + example.WaitFor("\n");
        // Only the last listing is kept, since earlier screens may sit in the output read.
        return seen[seen.LastIndexOf("STORE\n")..];
    }

    // The store that the host sends may arrive a frame after the quota, so STORE is typed until it shows.
    private static void StoreBecomes(ExampleProcess client, string store)
    {
        for (int tries = 0; Store(client) != store; tries++) Assert.True(tries < 50, "The client's store is not the host's.");
    }
}
