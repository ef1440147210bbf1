using UnityEngine;

namespace UniversalCartHitch.Belt;

/// <summary>
/// Logs where a Belt Connector item appears (in the shop or as an owned item).
/// </summary>
public sealed class BeltConnectorItem : MonoBehaviour
{
    /// <summary>
    /// Runs once, when the item first becomes active, so each appearance is logged once.
    /// </summary>
    private void Start()
    {
        Vector3 p = transform.position;
        string where = SemiFunc.RunIsShop() ? "on sale in the shop" : "as an owned item";
        UniversalCartHitch.Logger.LogInfo(
            $"Belt Connector: item APPEARED {where} at ({p.x:F1}, {p.y:F1}, {p.z:F1}).");
    }
}
