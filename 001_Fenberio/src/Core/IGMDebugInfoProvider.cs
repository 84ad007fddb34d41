/*
 * Lets a component add its own section to a GM debug readout. Implementers append text into a
 * StringBuilder that the caller owns, and GMDebugPriority gives the caller an integer to order
 * sections by.
 */
using System.Text;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using Fenberio.Farming;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace Fenberio.Core
{
    public interface IGMDebugInfoProvider
    {
        int GMDebugPriority { get; }
        string GMDebugTitle { get; }
        void AppendGMDebugInfo(StringBuilder builder);
    }
}
