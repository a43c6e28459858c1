// Stand-in for the game's assembly (assembly_valheim.dll): hits, damage and damage modifiers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public struct DamageModifiers
    {
    }
}
