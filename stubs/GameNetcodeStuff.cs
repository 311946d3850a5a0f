// Stands in for the game's player controller.
namespace GameNetcodeStuff;

public class PlayerControllerB : Unity.Netcode.NetworkBehaviour
{
    public ulong actualClientId;
    public bool isPlayerControlled;
    public bool isPlayerDead;
}
