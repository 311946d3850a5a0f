// Does the host program's part: loads the plug-in as BepInEx does, builds the ship, starts a session and
// types standard input into the terminal.
namespace TerminalAddMoney.Example;

using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Terminal terminal = Start(args);
        // Lines are read on their own thread so that frames keep running while none is typed.
        System.Collections.Concurrent.BlockingCollection<string> lines = new();
        new System.Threading.Thread(() =>
        {
            for (string line; (line = System.Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out string line, 20)) Type(terminal, line);
            MonoBehaviour.RunFrame();
        }
    }

    /// <summary>
    /// Loads the plug-in and builds the ship; args are empty for the main menu, or "host" or "client" and
    /// an optional port.
    /// </summary>
    public static Terminal Start(string[] args)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameObject ship = new GameObject("Ship");
        // The network manager comes first: the round watches it for joining clients.
        Unity.Netcode.NetworkManager network = ship.AddComponent<Unity.Netcode.NetworkManager>();
        StartOfRound round = ship.AddComponent<StartOfRound>();
        round.randomMapSeed = 1234;
        round.allPlayerScripts = Enumerable.Range(0, 4)
            .Select(i => new GameNetcodeStuff.PlayerControllerB { isPlayerControlled = i == 0 }).ToArray();
        round.unlockablesList.unlockables.Add(new UnlockableItem());
        foreach (string decor in new[] { "Television", "Shower", "Record player", "Goldfish", "Jukebox" })
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = decor;
            round.unlockablesList.unlockables.Add(new UnlockableItem { shopSelectionNode = node });
        }
        TimeOfDay day = ship.AddComponent<TimeOfDay>();
        day.profitQuota = 130;
        Terminal terminal = ship.AddComponent<Terminal>();
        terminal.terminalInUse = true;
        terminal.groupCredits = 60;
        terminal.buyableItemsList = new[] { "Walkie-talkie", "Flashlight", "Shovel", "Lockpicker", "Ladder", "Boombox" };
        terminal.buyableVehicles = new[] { "Truck", "Tractor" };
        terminal.itemSalesPercentages = Enumerable.Repeat(100,
            terminal.buyableItemsList.Length + terminal.buyableVehicles.Length).ToArray();
        terminal.RotateShipDecorSelection();
        terminal.SetItemSales();
        UnityEngine.SceneManagement.SceneManager.LoadScene("Ship");
        ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)7777;
        if (args.Length > 0 && args[0] == "host") network.StartHost(port);
        else if (args.Length > 0 && args[0] == "client") network.StartClient(port);
        return terminal;
    }

    /// <summary>
    /// Types one line and submits it, as the game's terminal does.
    /// </summary>
    public static void Type(Terminal terminal, string line)
    {
        terminal.screenText.text += line;
        terminal.textAdded = line.Length;
        terminal.LoadNewNode(terminal.ParsePlayerSentence());
    }
}
