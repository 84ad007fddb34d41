/*
 * Holds the economy's choices: what happens when a loan fails (home damage or the run ending),
 * when loan reminders fire, and what each merchant catalog slot holds.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using Fenberio.Farming;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Economy
{
    public enum LoanFailureMode
    {
        DamageHome,
        EndRun
    }

    /// <summary>
    /// The members run from the earliest reminder, at two days, down to the latest, at one hour.
    /// </summary>
    public enum LoanReminderMilestone
    {
        TwoDays,
        OneDay,
        TwelveHours,
        SixHours,
        ThreeHours,
        OneHour
    }

    public enum MerchantCatalogSlotType
    {
        FixedItem,
        RandomItem,
        RandomSeed
    }
}
