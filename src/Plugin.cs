/*
 * Adds terminal commands that raise the group credit balance, raise quota progress, or reroll the
 * store's decor and item sales. A Harmony prefix on the terminal's sentence parser passes the
 * newly typed text to Command.Parse. On a match it answers with its own node and the game's parser
 * is skipped. MoneyNetwork is a hidden component that persists across scenes; the host runs
 * commands directly, while clients send them as Netcode named messages. The host checks the sender
 * and its own config permissions, applies the change and replies, and it pushes quota and shop
 * state to clients, which ask for that state once per connection.
 */
namespace TerminalAddMoney;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin("galrorex.fun.terminaladdmoney", "Terminal Add Money", "1.0.0.4")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Instance is assigned here but not read anywhere else in this code.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// These three flags are read only inside MoneyNetwork.Execute on the host, so the host's
    /// config decides what remote players may run.
    /// </summary>
    internal static ConfigEntry<bool> MoneyHostOnly;
    internal static ConfigEntry<bool> QuotaHostOnly;
    internal static ConfigEntry<bool> RerollHostOnly;
    private static ManualLogSource log;

    private void Awake()
    {
        Instance = this;
        log = Logger;
        MoneyHostOnly = Config.Bind("Permissions", "AddMoneyHostOnly", false, "Restrict AddMoney/AddM to the host.");
        QuotaHostOnly = Config.Bind("Permissions", "AddQuotaHostOnly", true, "Restrict AddQuota/AddQ to the host.");
        RerollHostOnly = Config.Bind("Permissions", "RerollHostOnly", true, "Restrict Reroll/RR to the host.");
        // Only CommandPatch is patched, so other Harmony-annotated types in the assembly are not
        // applied by this call.
        new Harmony("galrorex.fun.terminaladdmoney").PatchAll(typeof(CommandPatch));
        // Ensure runs at load and again on every scene load, so a destroyed controller is
        // recreated by the next scene.
        MoneyNetwork.Ensure();
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("Terminal Add Money 1.0.0.4 loaded. Commands: AddMoney <amount>, AddM <amount>, AddQuota <amount>, AddQ <amount>, Reroll, RR.");
    }

    private static void SceneLoaded(Scene scene, LoadSceneMode mode) => MoneyNetwork.Ensure();
    /// <summary>
    /// The null check allows logging before Awake has stored the logger.
    /// </summary>
    internal static void Log(string text) => log?.LogInfo(text);
}

internal static class Command
{
    /// <summary>
    /// Returns false only when the first word is not one of the six command names, which hands the
    /// text back to the game. A true result with amount 0 means usage error. Examples: "addm 250"
    /// gives 250, "AddM -5" and "AddM 5 6" give 0, and "rr" gives amount 1 with reroll true.
    /// </summary>
    internal static bool Parse(string text, out int amount, out bool quota, out bool reroll)
    {
        amount = 0;
        quota = false;
        reroll = false;
        // A null separator array splits on any whitespace, and empty entries are dropped so
        // repeated spaces do not create words.
        var words = text.Trim().Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0
            || (!words[0].Equals("AddMoney", System.StringComparison.OrdinalIgnoreCase)
             && !words[0].Equals("AddM", System.StringComparison.OrdinalIgnoreCase)
             && !words[0].Equals("AddQuota", System.StringComparison.OrdinalIgnoreCase)
             && !words[0].Equals("AddQ", System.StringComparison.OrdinalIgnoreCase)
             && !words[0].Equals("Reroll", System.StringComparison.OrdinalIgnoreCase)
             && !words[0].Equals("RR", System.StringComparison.OrdinalIgnoreCase)))
            return false;
        quota = words[0].Equals("AddQuota", System.StringComparison.OrdinalIgnoreCase)
             || words[0].Equals("AddQ", System.StringComparison.OrdinalIgnoreCase);
        reroll = words[0].Equals("Reroll", System.StringComparison.OrdinalIgnoreCase)
             || words[0].Equals("RR", System.StringComparison.OrdinalIgnoreCase);
        if (reroll)
        {
            // Reroll takes no argument; 1 is only a "valid" marker, and any extra word makes it 0
            // so the usage text is shown.
            amount = words.Length == 1 ? 1 : 0;
            return true;
        }
        // NumberStyles.None rejects signs, spaces and separators, TryParse fails on values beyond
        // int range, and parsed > 0 rejects "0", so amount stays 0 in all those cases.
        if (words.Length == 2 && int.TryParse(words[1], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int parsed) && parsed > 0)
            amount = parsed;
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class CommandPatch
{
    /// <summary>
    /// A single node is reused for every reply, so each call overwrites the text of the previous
    /// one.
    /// </summary>
    private static TerminalNode reply;

    internal static TerminalNode Reply(string text)
    {
        if (reply == null) reply = ScriptableObject.CreateInstance<TerminalNode>();
        reply.clearPreviousText = true;
        // The trailing "\n\n" matters because ReceiveReply compares the current node's text
        // against the sent-to-host message with this suffix.
        reply.displayText = text + "\n\n";
        return reply;
    }

    [HarmonyPrefix]
    private static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        string typed = __instance.screenText.text;
        // textAdded counts the characters typed after the prompt; clamping keeps the Substring
        // start inside the screen text, so only the player's own input is parsed.
        int added = Mathf.Clamp(__instance.textAdded, 0, typed.Length);
        if (!Command.Parse(typed.Substring(typed.Length - added), out int amount,
            out bool quota, out bool reroll))
            return true;
        string message = amount == 0
            ? (reroll ? "Usage: Reroll (alias: RR)."
                : quota ? "Usage: AddQuota <positive whole number> (alias: AddQ)."
                : "Usage: AddMoney <positive whole number> (alias: AddM).")
            : MoneyNetwork.Request(__instance, amount, quota, reroll);
        __result = Reply(message);
        // Returning false skips the original method, so the game uses the node assigned to
        // __result.
        return false;
    }
}

internal sealed class MoneyNetwork : MonoBehaviour
{
    /// <summary>
    /// Host and clients must use identical channel names, because handlers are looked up by these
    /// strings on both sides.
    /// </summary>
    private const string RequestChannel = "galrorex.fun.addmoney.request.v2";
    private const string ReplyChannel = "galrorex.fun.addmoney.reply.v1";
    private const string QuotaChannel = "galrorex.fun.addmoney.quota.v1";
    private const string QuotaStateRequest = "galrorex.fun.addmoney.quota.state.v1";
    private const string ShopChannel = "galrorex.fun.addmoney.shop.v1";
    private static MoneyNetwork instance;
    private Unity.Netcode.NetworkManager manager;
    /// <summary>
    /// On a client this is the terminal that sent the last request; the host's reply is shown on
    /// it.
    /// </summary>
    private Terminal pendingTerminal;
    /// <summary>
    /// This client-side flag makes the quota state request go out once per connection; Register
    /// clears it whenever the manager changes.
    /// </summary>
    private bool quotaRequested;
    /// <summary>
    /// Set on the host after a reroll, so later state requests also receive the shop selection.
    /// </summary>
    private bool hasRerolled;

    /// <summary>
    /// If a controller is already known, it is reactivated. Otherwise an existing one is found or a
    /// hidden, scene-persistent object is created, and Register then attaches it to the current
    /// network manager.
    /// </summary>
    internal static void Ensure()
    {
        if (instance != null)
        {
            if (!instance.gameObject.activeSelf) instance.gameObject.SetActive(true);
            instance.enabled = true;
            return;
        }
        instance = FindObjectOfType<MoneyNetwork>();
        if (instance == null)
        {
            GameObject host = new GameObject("TerminalAddMoney.Network");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            // AddComponent runs Awake before returning, so instance is already set here.
            instance = host.AddComponent<MoneyNetwork>();
            Plugin.Log("[Lifecycle] Money controller created.");
        }
        if (instance != null) instance.Register();
    }

    private void Awake()
    {
        instance = this;
        Plugin.Log("[Lifecycle] Money controller Awake.");
    }

    private void OnDestroy()
    {
        // Only the tracked controller unregisters handlers. This prevents a stray duplicate from
        // removing handlers that the live controller owns.
        if (instance != this) return;
        if (manager != null && manager.CustomMessagingManager != null)
        {
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(RequestChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(ReplyChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(QuotaChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(ShopChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(QuotaStateRequest);
        }
        instance = null;
        Plugin.Log("[Lifecycle] Money controller destroyed; next scene or command will restore it.");
    }

    private void Update()
    {
        // Register is called every frame so that starting, joining or leaving a session is noticed
        // without any other hook.
        Register();
        // Only a connected client with a spawned TimeOfDay asks for state, and only once until the
        // flag is reset.
        if (manager == null || manager.IsServer || !manager.IsConnectedClient
            || quotaRequested || TimeOfDay.Instance == null
            || !TimeOfDay.Instance.IsSpawned) return;
        // The request carries no payload; the host's SendQuotaState ignores the reader, so an
        // empty writer is enough.
        using (Unity.Netcode.FastBufferWriter writer = new Unity.Netcode.FastBufferWriter(
            1, Unity.Collections.Allocator.Temp))
            manager.CustomMessagingManager.SendNamedMessage(QuotaStateRequest,
                Unity.Netcode.NetworkManager.ServerClientId, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        quotaRequested = true;
    }

    private void Register()
    {
        Unity.Netcode.NetworkManager current = Unity.Netcode.NetworkManager.Singleton;
        // A manager that is not listening counts as no session, so handlers are dropped after
        // leaving a game.
        if (current != null && !current.IsListening) current = null;
        if (manager == current) return;
        // When the session changes, handlers go off the old manager first and per-session state is
        // reset, so nothing from a previous game leaks into the next.
        if (manager != null && manager.CustomMessagingManager != null)
        {
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(RequestChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(ReplyChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(QuotaChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(ShopChannel);
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(QuotaStateRequest);
        }
        manager = current;
        quotaRequested = false;
        hasRerolled = false;
        pendingTerminal = null;
        if (manager == null) return;
        // All five handlers are registered on every peer; each handler checks IsServer itself to
        // decide whether it applies.
        manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestChannel, ReceiveRequest);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(ReplyChannel, ReceiveReply);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(QuotaChannel, ReceiveQuota);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(ShopChannel, ReceiveShop);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(QuotaStateRequest, SendQuotaState);
        Plugin.Log("[Network] Money handlers registered; server=" + manager.IsServer + ".");
    }

    internal static string Request(Terminal terminal, int amount, bool quota, bool reroll)
    {
        Ensure();
        if (instance == null) return "Money controller could not be created; check the log.";
        instance.Register();
        if (instance.manager == null || !terminal.IsSpawned)
            return "Start a game before adding credits.";
        // Command codes are 0 for money, 1 for quota and 2 for reroll; Execute and ReceiveRequest
        // rely on these values.
        int command = reroll ? 2 : quota ? 1 : 0;
        // The host runs the command locally with host=true, which bypasses the host-only settings.
        if (instance.manager.IsServer) return instance.Execute(terminal, amount, command, true);
        using (Unity.Netcode.FastBufferWriter writer = new Unity.Netcode.FastBufferWriter(
            sizeof(int) * 2, Unity.Collections.Allocator.Temp))
        {
            // The command is written first and the amount second, the same order ReceiveRequest
            // reads them.
            writer.WriteValueSafe(command);
            writer.WriteValueSafe(amount);
            // The terminal is stored before sending so that ReceiveReply can update it when the
            // answer arrives.
            instance.pendingTerminal = terminal;
            instance.manager.CustomMessagingManager.SendNamedMessage(RequestChannel,
                Unity.Netcode.NetworkManager.ServerClientId, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
        return "Command request sent to host.";
    }

    /// <summary>
    /// The checks run in order: host readiness, command range, then permission, then terminal. A
    /// remote player blocked by a host-only setting therefore gets the permission message even when
    /// the terminal is not ready.
    /// </summary>
    private string Execute(Terminal terminal, int amount, int command, bool host)
    {
        if (manager == null || !manager.IsServer) return "Host is not ready.";
        if (command < 0 || command > 2) return "Unknown command.";
        bool hostOnly = command == 1 ? Plugin.QuotaHostOnly.Value
            : command == 2 ? Plugin.RerollHostOnly.Value : Plugin.MoneyHostOnly.Value;
        if (!host && hostOnly)
            return "Only the host may use " + (command == 1 ? "AddQuota/AddQ."
                : command == 2 ? "Reroll/RR." : "AddMoney/AddM.");
        if (terminal == null || !terminal.IsSpawned) return "Terminal is not ready.";
        return command == 2 ? Reroll(terminal) : command == 1 ? ApplyQuota(amount) : ApplyMoney(terminal, amount);
    }

    /// <summary>
    /// The sum is computed in long so overflow is caught. Example: a balance of 2,147,483,000 plus
    /// 1,000 gives 2,147,484,000, which is above int.MaxValue and is rejected. A positive amount
    /// plus a balance of 0 or more never goes negative.
    /// </summary>
    private static string ApplyMoney(Terminal terminal, int amount)
    {
        long next = terminal.groupCredits + (long)amount;
        if (amount <= 0 || next > int.MaxValue || next < 0)
            return "Amount exceeds the supported credit balance.";
        terminal.groupCredits = (int)next;
        // The new value is set on the host and then pushed to clients through the game's own
        // credit sync RPC.
        terminal.SyncGroupCreditsClientRpc((int)next, -1);
        Plugin.Log("Added " + amount + " credits. Group balance: " + next + ".");
        return "Added " + amount + " credits. Group balance: " + next + ".";
    }

    private void ReceiveRequest(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        // TryBeginRead reserves the 8 bytes for the two ints that ReadValueSafe reads below.
        if (manager == null || !manager.IsServer || !reader.TryBeginRead(sizeof(int) * 2)
            || StartOfRound.Instance == null) return;
        bool approved = false;
        // A request is approved only when the sender is a player-controlled, living player;
        // anything else is dropped without a reply.
        foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == sender && player.isPlayerControlled
                && !player.isPlayerDead) { approved = true; break; }
        if (!approved) return;
        reader.ReadValueSafe(out int command);
        reader.ReadValueSafe(out int amount);
        // The terminal is looked up on the host, because the client's terminal reference is not
        // part of the message.
        Terminal terminal = FindObjectOfType<Terminal>();
        string result = Execute(terminal, amount, command, false);
        using (Unity.Netcode.FastBufferWriter writer = new Unity.Netcode.FastBufferWriter(
            512, Unity.Collections.Allocator.Temp))
        {
            // The string is written with the same character-width flag that ReceiveReply reads
            // with.
            writer.WriteValueSafe(result, false);
            manager.CustomMessagingManager.SendNamedMessage(ReplyChannel, sender,
                writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
    }

    private string ApplyQuota(int amount)
    {
        TimeOfDay day = TimeOfDay.Instance;
        if (day == null || !day.IsSpawned) return "Quota is not ready.";
        // Computed in long for the same overflow reason as ApplyMoney.
        long next = day.quotaFulfilled + (long)amount;
        if (amount <= 0 || next < 0 || next > int.MaxValue)
            return "Amount exceeds the supported quota progress.";
        day.quotaFulfilled = (int)next;
        // This is called after quotaFulfilled changes, before the new totals are broadcast to
        // clients.
        day.UpdateProfitQuotaCurrentTime();
        BroadcastQuota();
        string result = "Added " + amount + " to quota progress: " + next + "/" + day.profitQuota + ".";
        Plugin.Log(result);
        return result;
    }

    /// <summary>
    /// Writes fulfilled and then profitQuota, the order ReceiveQuota reads. With no recipient the
    /// message goes to every client.
    /// </summary>
    private void BroadcastQuota(ulong? recipient = null)
    {
        TimeOfDay day = TimeOfDay.Instance;
        if (manager == null || !manager.IsServer || day == null || !day.IsSpawned) return;
        using (Unity.Netcode.FastBufferWriter writer = new Unity.Netcode.FastBufferWriter(
            sizeof(int) * 2, Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(day.quotaFulfilled);
            writer.WriteValueSafe(day.profitQuota);
            if (recipient.HasValue)
                manager.CustomMessagingManager.SendNamedMessage(QuotaChannel, recipient.Value,
                    writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            else
                manager.CustomMessagingManager.SendNamedMessageToAll(QuotaChannel, writer,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
    }

    private void SendQuotaState(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        // The request payload is ignored. Only a sender in the connected-client table gets the
        // quota, plus the shop state if a reroll happened this session.
        if (manager != null && manager.IsServer && manager.ConnectedClients.ContainsKey(sender))
        {
            BroadcastQuota(sender);
            if (hasRerolled) BroadcastShop(FindObjectOfType<Terminal>(), sender);
        }
    }

    private void ReceiveQuota(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        // Runs only on clients and only for messages from the server; the size check covers both
        // ints.
        if (manager == null || manager.IsServer || sender != Unity.Netcode.NetworkManager.ServerClientId
            || !reader.TryBeginRead(sizeof(int) * 2)) return;
        reader.ReadValueSafe(out int fulfilled);
        reader.ReadValueSafe(out int quota);
        // Negative values are discarded so a malformed message does not change local quota state.
        if (fulfilled < 0 || quota < 0 || TimeOfDay.Instance == null) return;
        TimeOfDay.Instance.quotaFulfilled = fulfilled;
        TimeOfDay.Instance.profitQuota = quota;
        TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
    }

    /// <summary>
    /// The map seed is temporarily replaced so the terminal's decor and sales routines run with a
    /// new seed. The finally block restores the original seed even if one of them throws.
    /// </summary>
    private string Reroll(Terminal terminal)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return "Store is not ready.";
        int oldSeed = round.randomMapSeed;
        try
        {
            // Masking with int.MaxValue clears the sign bit, so the seed is never negative. For
            // example, a hash of -5 becomes 2,147,483,643.
            round.randomMapSeed = System.Guid.NewGuid().GetHashCode() & int.MaxValue;
            // Sales are reset to 100 for every item and vehicle slot before SetItemSales is
            // called.
            terminal.itemSalesPercentages = new int[terminal.buyableItemsList.Length
                + terminal.buyableVehicles.Length];
            for (int i = 0; i < terminal.itemSalesPercentages.Length; i++)
                terminal.itemSalesPercentages[i] = 100;
            terminal.RotateShipDecorSelection();
            terminal.SetItemSales();
        }
        finally { round.randomMapSeed = oldSeed; }
        // Set only after the reroll calls return without throwing, so a failed reroll is never
        // reported to later joiners.
        hasRerolled = true;
        BroadcastShop(terminal);
        Plugin.Log("Store rerolled by host: rotating decor and item/vehicle discounts.");
        return "Store rerolled. Type STORE to view the new selection and discounts.";
    }

    /// <summary>
    /// Decor nodes are sent as their indices in the unlockables list, and nodes without a match are
    /// skipped. The layout is decor count, decor ids, sales count, then percentages. Example: 3
    /// decor ids and 10 sales make 15 ints, which is 60 bytes, exactly the buffer size.
    /// </summary>
    private void BroadcastShop(Terminal terminal, ulong? recipient = null)
    {
        if (terminal == null || StartOfRound.Instance == null) return;
        System.Collections.Generic.List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        System.Collections.Generic.List<int> decorIds = new System.Collections.Generic.List<int>();
        foreach (TerminalNode node in terminal.ShipDecorSelection)
        {
            int id = unlockables.FindIndex(item => item.shopSelectionNode == node);
            if (id >= 0) decorIds.Add(id);
        }
        // A null sales array is sent as a count of 0.
        int[] sales = terminal.itemSalesPercentages ?? new int[0];
        using (Unity.Netcode.FastBufferWriter writer = new Unity.Netcode.FastBufferWriter(
            (2 + decorIds.Count + sales.Length) * sizeof(int), Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(decorIds.Count);
            foreach (int id in decorIds) writer.WriteValueSafe(id);
            writer.WriteValueSafe(sales.Length);
            foreach (int percentage in sales) writer.WriteValueSafe(percentage);
            if (recipient.HasValue)
                manager.CustomMessagingManager.SendNamedMessage(ShopChannel, recipient.Value, writer,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
            else
                manager.CustomMessagingManager.SendNamedMessageToAll(ShopChannel, writer,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Every id and percentage is checked before the terminal is touched, so any bad value returns
    /// and leaves the local shop unchanged. The 4096 limits bound the read sizes, and the sales
    /// count must equal this client's item plus vehicle count.
    /// </summary>
    private void ReceiveShop(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        if (manager == null || manager.IsServer || sender != Unity.Netcode.NetworkManager.ServerClientId
            || !reader.TryBeginRead(sizeof(int))) return;
        reader.ReadValueSafe(out int decorCount);
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal == null || StartOfRound.Instance == null || decorCount < 0 || decorCount > 4096
            || !reader.TryBeginRead((decorCount + 1) * sizeof(int))) return;
        System.Collections.Generic.List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        System.Collections.Generic.List<TerminalNode> decor = new System.Collections.Generic.List<TerminalNode>();
        for (int i = 0; i < decorCount; i++)
        {
            reader.ReadValueSafe(out int id);
            if (id < 0 || id >= unlockables.Count || unlockables[id].shopSelectionNode == null) return;
            decor.Add(unlockables[id].shopSelectionNode);
        }
        reader.ReadValueSafe(out int salesCount);
        if (salesCount < 0 || salesCount > 4096 || !reader.TryBeginRead(salesCount * sizeof(int))) return;
        int[] sales = new int[salesCount];
        for (int i = 0; i < salesCount; i++)
        {
            reader.ReadValueSafe(out sales[i]);
            if (sales[i] < 0 || sales[i] > 100) return;
        }
        if (salesCount != terminal.buyableItemsList.Length + terminal.buyableVehicles.Length) return;
        // The list is replaced in place rather than reassigned.
        terminal.ShipDecorSelection.Clear();
        terminal.ShipDecorSelection.AddRange(decor);
        terminal.itemSalesPercentages = sales;
    }

    private void ReceiveReply(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        // Only replies from the server are accepted, and only on a client.
        if (sender != Unity.Netcode.NetworkManager.ServerClientId || manager == null || manager.IsServer) return;
        reader.ReadValueSafe(out string text, false);
        Plugin.Log(text);
        // The screen is replaced only if the terminal is still in use and still shows the
        // sent-to-host message, so a player who typed something else is not overwritten.
        if (pendingTerminal != null && pendingTerminal.terminalInUse
            && pendingTerminal.currentNode != null
            && pendingTerminal.currentNode.displayText == "Command request sent to host.\n\n")
            pendingTerminal.LoadNewNode(CommandPatch.Reply(text));
        // Cleared after every reply, so a late duplicate reply cannot change the screen.
        pendingTerminal = null;
    }
}
