using Fenberio.Managers;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 可由 Escape 关闭的二级界面。
    /// </summary>
    public interface IEscapeClosableSubInterface
    {
        /// <summary>
        /// Reports whether this sub-interface is open and therefore a candidate for
        /// CloseFromEscape.
        /// </summary>
        bool IsOpenForEscape { get; }
        /// <summary>从当前二级界面回到 Escape 菜单。</summary>
        void CloseFromEscape();
    }
}
