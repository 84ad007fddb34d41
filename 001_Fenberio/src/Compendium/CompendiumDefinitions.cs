/*
 * Lists compendium entry categories and the rarity tiers, which are declared from Common to
 * Legendary.
 */
namespace Fenberio.Compendium
{
    public enum CompendiumCategory
    {
        Plant,
        Enemy,
        Item,
        Skin,
        Outfit,
        PlantPart,
        Event
    }

    public enum CompendiumRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary
    }
}
