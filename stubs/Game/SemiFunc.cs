// Stand-in for the game's SemiFunc helper class and its InputKey enum (single-player answers; inputs read UnityEngine.Input).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum InputKey
{
    Interact,
}

public static class SemiFunc
{
    public enum itemType
    {
        cart,
        healthPack,
        tool,
        drone,
    }

    public enum itemVolume
    {
        small,
        medium,
        large,
    }

    public enum itemSecretShopType
    {
        none,
    }

    private static PhysicsMaterial _slippery;

    public static bool IsMultiplayer() => !PhotonNetwork.OfflineMode && PhotonNetwork.InRoom;

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.LevelName;

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.ShopName;

    /// <summary>
    /// This stub always returns false, unlike the game's method, which tells whether the current
    /// level is the arena.
    /// </summary>
    public static bool RunIsArena() => false;

    public static bool MenuLevel() => RunManager.instance == null || RunManager.instance.levelCurrent == RunManager.MenuName;

    /// <summary>
    /// This stub always returns true, unlike the game's method, which is false while a text input
    /// such as chat is active.
    /// </summary>
    public static bool NoTextInputsActive() => true;

    internal static KeyCode KeyFor(InputKey key)
    {
        return key switch
        {
            InputKey.Interact => KeyCode.E,
            _ => KeyCode.None,
        };
    }

    public static bool InputDown(InputKey key) => Input.GetKeyDown(KeyFor(key));

    public static bool InputHold(InputKey key) => Input.GetKey(KeyFor(key));

    public static string InputDisplayReplaceTags(string text, string tagPrefix, string tagSuffix)
    {
        return text.Replace("[interact]", tagPrefix + KeyFor(InputKey.Interact) + tagSuffix);
    }

    public static List<PlayerAvatar> PlayerGetList()
    {
        return GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    }

    public static Enemy EnemyGetFromIndex(int enemyIndex)
    {
        return enemyIndex >= 0 && enemyIndex < Enemy.spawned.Count ? Enemy.spawned[enemyIndex] : null;
    }

    public static PhysicsMaterial PhysicMaterialSlippery()
    {
        if (_slippery == null)
        {
            _slippery = new PhysicsMaterial("Slippery");
        }
        return _slippery;
    }
}
