// Stand-in for the game's held items, hats and players: plain classes with what the plug-in
// patches and calls, and what the host uses to look at, use and wear them.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class HeldItem : MonoBehaviour
{
    [SerializeField] private string displayName = "Item";
    [SerializeField] internal Sprite icon;

    public bool ExemptFromSave { get; private set; }

    internal string DisplayNameField { set => displayName = value; }

    public void ServerExemptFromSave() => ExemptFromSave = true;

    public string GetDisplayName() => displayName;

    /// <summary>The velocity the item leaves the hand with when dropped or thrown.</summary>
    public Vector3 ModifyDropVelocity(Vector3 velocity) => velocity;
}

public class Flashlight : HeldItem
{
    public void GetActionPrompts(List<string> list) => list.Add("[E] Toggle light");

    public void OnUseStart()
    {
        foreach (Light light in GetComponentsInChildren<Light>(true)) light.enabled = !light.enabled;
    }
}

public class HatItem : HeldItem { }

public static class ItemIcons
{
    public static Sprite For(HeldItem item) => item != null ? item.icon : null;
}

public class PlayerController : MonoBehaviour { }

public class PlayerHatWearer : MonoBehaviour
{
    public HatItem ServerWornHat { get; private set; }

    /// <summary>For the host: the player puts the hat on.</summary>
    public void ServerWear(HatItem hat)
    {
        ServerWornHat = hat;
        hat.transform.SetParent(transform, false);
        hat.transform.localPosition = new Vector3(0f, 1.5f, 0f);
    }

    public void ServerDestroyWornHat()
    {
        if (ServerWornHat == null) return;
        NetworkServer.Destroy(ServerWornHat.gameObject);
        ServerWornHat = null;
    }
}

public class PlacementGhost : MonoBehaviour { }
