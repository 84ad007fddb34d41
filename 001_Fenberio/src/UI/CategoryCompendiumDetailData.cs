namespace Fenberio.UI
{
    /// <summary>
    /// Right-pane content for one Inventory → Tips compendium entry.
    /// </summary>
    public readonly struct CategoryCompendiumDetailData
    {
        public CategoryCompendiumDetailData(string description)
        {
            // Stored as given. The struct's default value carries a null Description.
            Description = description;
        }

        /// <summary>
        /// Local item description body shown below the aggregate recipe panel.
        /// </summary>
        public string Description { get; }
    }
}
