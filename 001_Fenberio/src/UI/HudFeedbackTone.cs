namespace Fenberio.UI
{
    /// <summary>
    /// HUD 反馈提示的语气。
    /// </summary>
    public enum HudFeedbackTone
    {
        /// <summary>
        /// Info is 0, the tone a default-initialized field carries.
        /// </summary>
        Info,
        Success,
        Warning,
        Error
    }
}
