// Stand-in for the game's items, terminal entries, entrances and interaction triggers.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
}

public class TerminalNode : ScriptableObject
{
}

public class TerminalKeyword : ScriptableObject
{
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }

    // out of the holder's hands
    public void DiscardItem()
    {
        if (playerHeldBy != null && playerHeldBy.currentlyHeldObjectServer == this) playerHeldBy.currentlyHeldObjectServer = null;
        playerHeldBy = null;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public int entranceId;

    /// <summary>
    /// Only logs; the game plays the door sound at the entrance points.
    /// </summary>
    public void PlayAudioAtTeleportPositions()
    {
        Debug.Log("Entrance " + entranceId + ": the door creaks");
    }
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
}
