/*
 * Declares nested types used by NetworkMenu: a titled section that groups a list of item data, an
 * enum for the menu's top-level screen, and an enum naming which modal panel is shown, including
 * Unchanged and None.
 */
using Unity.Netcode;
using UnityEngine;
using Unity.Netcode.Transports.UTP;
using Unity.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

public partial class NetworkMenu : NetworkBehaviour
{
    public struct ArsenalSectionGroup { public string sectionTitle; public List<ItemData> items; }
    private enum MenuState { PressAnyKey, MainLobby, InGame }
    private enum ModalState { Unchanged, None, Operators, OperatorSkins, Weapons, WeaponSkins, BattlePass, Stats, Gacha, GameRules, Settings, ConnectIP, FullDesc }
}
