using System;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 遭遇等级，对应敌人的精英度。
    /// </summary>
    public enum EncounterRank { Normal, Elite, Boss }
}
