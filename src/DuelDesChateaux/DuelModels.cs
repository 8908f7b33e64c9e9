/*
 * Serializable value types and enums that describe a duel's state: game phases, missile mechanisms
 * and their damage and radius numbers, aim input, bonus offers, terrain holes, gates, and the
 * clouds, eggs, quakes and explosions that outlive a single shot. The structs only hold data.
 * Because they are value types, assigning one copies it, so changing a copy taken from an array
 * leaves the array entry unchanged.
 */
using System;
using UnityEngine;

namespace DuelDesChateaux
{
public enum DuelPhase{Menu,Bonus,Aim,Flight,Impact,Won}
public enum MissileMechanism
{
Explosion,Drill,Penetrating,GroundShock,CastlePiercing,
Ricochet,LifeSteal,Split,
Egg,Grapple,Balloon,Ghost,StickyStar,Paint,Hammer,Cloud
}
public enum DuelBonusKind{Fortification,Heal,Missile}
public enum DuelBurstKind{Explosion,Bounce,Split,Drain,Pierce,Quake}
[Serializable]
public struct MissileStats
{
public int damage,environmentDamage,castleRadius,wallRadius,groundRadius;
}
[Serializable]
public struct DuelAim
{
public float angle,power;
public int missile;
}
[Serializable]
public struct DuelBonusOffer
{
public DuelBonusKind kind;
public int missile;
}
[Serializable]
public struct DuelHole
{
public Vector2 center,size;
public float radius;
public int damage;
}
[Serializable]
public struct DuelGate
{
public Rect bounds;
public int amount;
public bool active;
}
[Serializable]
public struct DuelCloud
{
public bool active;
public int owner,expiresTurn;
public Vector2 point;
}
[Serializable]
public struct DuelEgg
{
public bool active;
public int owner,missile,placedTurn;
public Vector2 point;
public MissileStats stats;
}
[Serializable]
public struct DuelExplosion
{
public Vector2 point,destination;
public float age,visualRadius;
public bool active;
public int missile;
public int target;
public DuelBurstKind kind;
}
[Serializable]
public struct DuelQuake
{
public bool active;
public int owner;
public Vector2 point;
public MissileStats stats;
}
/// <summary>
/// DuelHit has no [Serializable], so Unity neither saves it nor shows it in the inspector.
/// </summary>
public struct DuelHit
{
public Vector2 point;
public int target;
}
}
