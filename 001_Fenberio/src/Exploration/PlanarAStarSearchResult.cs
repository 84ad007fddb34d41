namespace Fenberio.Exploration
{
    public enum PlanarAStarSearchResult
    {
        /// <summary>
        /// NotRun is 0, the state before any search result is stored.
        /// </summary>
        NotRun,
        Success,
        InvalidGrid,
        StartOutsideGrid,
        TargetOutsideGrid,
        StartBlocked,
        TargetBlocked,
        SameCellSegmentBlocked,
        NodeLimitReached,
        OpenSetExhausted,
        NearestToBlockedTarget,
        /// <summary>
        /// A path was found, but the list the caller uses kept fewer than two points.
        /// </summary>
        SmoothingFailed
    }
}
