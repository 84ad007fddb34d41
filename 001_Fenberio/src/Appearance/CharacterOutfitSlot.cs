/*
 * Names the two slots a character's outfit is split into, Hat and Clothing, which are stored by
 * their declaration position.
 */
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using Fenberio.Farming;
using Fenberio.Compendium;
using Fenberio.Farming.Hybridization;
using Fenberio.Farming.Grafting;
using Fenberio.Appearance;

namespace Fenberio.Appearance
{
    public enum CharacterOutfitSlot
    {
        Hat,
        Clothing
    }
}
