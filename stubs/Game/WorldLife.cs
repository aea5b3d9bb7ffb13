// Stand-in for the game's creatures and events: BaseAI, AnimalAI, RandEventSystem, RandomEvent, the
// Character members that ask about a creature (GetAllCharacters, IsDead, IsPlayer, IsTamed, GetBaseAI)
// and the player's teleport and death (Player.TeleportTo, Player.OnDeath).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    public Faction m_faction = Faction.ForestMonsters; // a player's is always Players
    public bool m_dead;
    public bool m_tamed;

    public static List<Character> GetAllCharacters() =>
        new List<Character>(Object.FindObjectsByType<Character>(FindObjectsSortMode.None));

    public Faction GetFaction() => IsPlayer() ? Faction.Players : m_faction;
    public bool IsDead() => m_dead;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public partial class Player
{
    // The player arrives at once; a teleport already under way refuses another.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => m_dead = true;
}

// A creature's mind: it is alerted when it notices a foe; aggravated when provoked.
public partial class BaseAI : MonoBehaviour
{
    bool m_alerted;
    public bool m_aggravated;

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;
    public bool IsAggravated() => m_aggravated;

    // Two characters are foes when their factions differ, unless one is tamed and the other a player.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a.GetFaction() == b.GetFaction()) return false;
        bool playerA = a.GetFaction() == Character.Faction.Players, playerB = b.GetFaction() == Character.Faction.Players;
        if ((playerA && b.IsTamed()) || (playerB && a.IsTamed())) return false;
        return true;
    }
}

public partial class AnimalAI : BaseAI
{
}

public partial class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

// The raids: at most one runs, around a position.
public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_activeEvent = ev;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;
}
