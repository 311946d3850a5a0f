// Stands in for the game's terminal, store, quota clock and round.
using System.Linq;

public class TerminalNode : UnityEngine.ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class Terminal : Unity.Netcode.NetworkBehaviour
{
    public TMPro.TMP_InputField screenText = new();
    public int textAdded;
    public bool terminalInUse;
    public TerminalNode currentNode;
    public int groupCredits;
    public string[] buyableItemsList;
    public string[] buyableVehicles;
    // One per item, then one per vehicle; 100 means no sale.
    public int[] itemSalesPercentages;
    public System.Collections.Generic.List<TerminalNode> ShipDecorSelection = new();

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) => groupCredits = newGroupCredits;

    // Two decor entries are on offer, chosen by the round's seed.
    public void RotateShipDecorSelection()
    {
        System.Random random = new(StartOfRound.Instance.randomMapSeed);
        ShipDecorSelection.Clear();
        ShipDecorSelection.AddRange(StartOfRound.Instance.unlockablesList.unlockables.Where(u => u.shopSelectionNode != null)
            .OrderBy(u => random.Next()).Take(2).Select(u => u.shopSelectionNode));
    }

    // About half the items and vehicles go on sale, chosen by the round's seed.
    public void SetItemSales()
    {
        System.Random random = new(StartOfRound.Instance.randomMapSeed);
        for (int i = 0; i < itemSalesPercentages.Length; i++)
            if (random.Next(2) == 0) itemSalesPercentages[i] = 100 - 10 * random.Next(1, 9);
    }

    /// <summary>
    /// The game's parser for the text typed since the last prompt.
    /// </summary>
    public TerminalNode ParsePlayerSentence()
    {
        string word = screenText.text[^textAdded..].Trim();
        TerminalNode node = UnityEngine.ScriptableObject.CreateInstance<TerminalNode>();
        node.clearPreviousText = true;
        node.displayText = "[\"" + word + "\" is not a command.]\n\n";
        if (!word.Equals("store", System.StringComparison.OrdinalIgnoreCase)) return node;
        node.displayText = "STORE\n" + string.Concat(buyableItemsList.Concat(buyableVehicles).Select((name, i) => "* " + name
            + (itemSalesPercentages[i] < 100 ? " (" + (100 - itemSalesPercentages[i]) + "% OFF)" : "") + "\n"))
            + "Ship decor: " + string.Join(", ", ShipDecorSelection.Select(decor => decor.displayText)) + "\n\n";
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        System.Console.Write(node.displayText);
        textAdded = 0;
    }
}

public class TimeOfDay : Unity.Netcode.NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int profitQuota;
    public int quotaFulfilled;

    private void Awake() => Instance = this;

    // Writes the quota monitor's text.
    public void UpdateProfitQuotaCurrentTime() => System.Console.WriteLine("Quota monitor: " + quotaFulfilled + " / " + profitQuota);
}

public class StartOfRound : Unity.Netcode.NetworkBehaviour
{
    public static StartOfRound Instance;
    public int randomMapSeed;
    public UnlockablesList unlockablesList = UnityEngine.ScriptableObject.CreateInstance<UnlockablesList>();
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;

    private void Awake()
    {
        Instance = this;
        Unity.Netcode.NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnect;
    }

    // On the host, a joining client takes the first free player slot.
    private void OnClientConnect(ulong clientId)
    {
        GameNetcodeStuff.PlayerControllerB player = allPlayerScripts.FirstOrDefault(p => !p.isPlayerControlled);
        if (player == null) return;
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
    }
}

public class UnlockablesList : UnityEngine.ScriptableObject
{
    public System.Collections.Generic.List<UnlockableItem> unlockables = new();
}

public class UnlockableItem
{
    // Set for ship decor sold at the terminal.
    public TerminalNode shopSelectionNode;
}
