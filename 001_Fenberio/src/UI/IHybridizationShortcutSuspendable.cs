/*
 * An Escape-closable sub-interface that can be suspended for the hybridization shortcut, resumed
 * afterwards, and queried for that state.
 */
using Fenberio.Farming;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Fenberio.UI
{
    public interface IHybridizationShortcutSuspendable : IEscapeClosableSubInterface
    {
        bool IsSuspendedForHybridizationShortcut { get; }
        void SuspendForHybridizationShortcut();
        void ResumeAfterHybridizationShortcut();
    }
}
