/*
 * Holds tutorial text either as one string for every platform or as separate PC and mobile
 * strings, and picks the string to show at runtime from PlatformBootstrap.IsMobile. The serialized
 * flag useSharedText selects the mode: Shared sets it, the constructor clears it, and GetText,
 * SharedText, PcText and MobileText all branch on it first. GetText and SharedText fall back to
 * the other stored string when the wanted one is empty. PcText and MobileText do not fall back;
 * they return their own field or an empty string.
 */
using System;
using Fenberio.Platform;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Carries no data; only its presence on a field matters, and here it marks the three text
    /// fields of MultiPlatformText.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class CharacterCountLabelAttribute : Attribute
    {
    }

    /// <summary>
    /// 教程/引导对白的「按平台分发」多行文本。
    /// 设计动机：对白之前只能在编辑器里写一份字符串，PC + 移动端共用的内容往往要么被迫写一份"兼容两边"的
    /// 折中版本，要么分两份又担心改漏一份。这里把"PC 文案 / 移动端文案"作为一等字段暴露出来，并允许两边共用一份字符串；
    /// 运行时（编辑器 Play Mode、打包后）会按 <see cref="PlatformBootstrap.IsMobile"/> 自动选中正确的那一份。
    /// 为了兼容可以直接把 MultiPlatformText 隐式转换为普通 string 使用，这样所有现有的调用点
    /// 不需要逐一改写签名。
    /// </summary>
    [Serializable]
    public struct MultiPlatformText
    {
        /// <summary>
        /// Hidden from the inspector and false by default, so a default or constructor-made value
        /// starts in per-platform mode.
        /// </summary>
        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private bool useSharedText;

        [UnityEngine.SerializeField]
        [CharacterCountLabel]
        [UnityEngine.Tooltip("PC 与移动端共用的文案。")]
        private string sharedText;

        [UnityEngine.SerializeField]
        [CharacterCountLabel]
        [UnityEngine.Tooltip("PC 端文案。留空时 fallback 到 mobileText。")]
        private string pcText;

        [UnityEngine.SerializeField]
        [CharacterCountLabel]
        [UnityEngine.Tooltip("移动端文案。留空时 fallback 到 pcText。")]
        private string mobileText;

        public MultiPlatformText(string pcText = null, string mobileText = null)
        {
            useSharedText = false;
            sharedText = null;
            this.pcText = pcText;
            this.mobileText = mobileText;
        }

        public bool IsShared => useSharedText;

        /// <summary>
        /// Returns the stored shared string with no fallback, mapping null to an empty string,
        /// unlike SharedText below.
        /// </summary>
        internal string RawSharedText => sharedText ?? string.Empty;

        public string SharedText
        {
            get
            {
                // An empty shared string borrows pcText, then mobileText. For example, shared ""
                // with pc null and mobile "Tap" yields "Tap", and all three empty yields "".
                if (string.IsNullOrEmpty(sharedText))
                {
                    return PreferredExistingText() ?? string.Empty;
                }

                return sharedText;
            }
        }

        /// <summary>
        /// In per-platform mode this returns pcText or "" even when mobileText is filled. `??`
        /// binds tighter than `?:`, so the null check applies only to the per-platform branch.
        /// </summary>
        public string PcText => useSharedText ? SharedText : pcText ?? string.Empty;
        public string MobileText => useSharedText ? SharedText : mobileText ?? string.Empty;

        /// <summary>
        /// The object initializer leaves pcText and mobileText null, so an empty shared text has
        /// nothing to fall back to and resolves to "".
        /// </summary>
        public static MultiPlatformText Shared(string text = null)
        {
            return new MultiPlatformText
            {
                useSharedText = true,
                sharedText = text
            };
        }

        /// <summary>
        /// In per-platform mode the result can be null or empty when both strings are empty. The
        /// SharedText path always returns a non-null string.
        /// </summary>
        public string GetText()
        {
            if (useSharedText)
            {
                return SharedText;
            }

            // mobileText / pcText 任一为空时退回另一份，避免某一端漏写后完全没字——即便教程出来是 PC 文案，也比空白
            // 强。这里不上报空文本，调用方如果需要可以在自己的 inspector 里另外加校验。
            return PlatformBootstrap.IsMobile
                ? !string.IsNullOrEmpty(mobileText) ? mobileText : pcText
                : !string.IsNullOrEmpty(pcText) ? pcText : mobileText;
        }

        /// <summary>
        /// pcText wins whenever it is non-empty. The result may be null, which SharedText maps to
        /// "".
        /// </summary>
        private string PreferredExistingText()
        {
            return string.IsNullOrEmpty(pcText) ? mobileText : pcText;
        }

        // 故意做成 implicit 的：所有原本接收 string 的调用点（例如把文本直接交给 TutorialDialoguePage 或 DialogueManager）
        // 不用一处处改成 .GetText()，自动按当前平台解析出应显示的那一份。
        public static implicit operator string(MultiPlatformText text) => text.GetText();
    }
}
