/*
 * Selects which hybridization interface is shown, slot-machine or classic; SlotMachine is member
 * zero, so an unset field defaults to it.
 */
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Appearance;

namespace Fenberio.Farming.Hybridization
{
    public enum PlantHybridizationInterfaceMode
    {
        SlotMachine,
        Classic
    }
}
