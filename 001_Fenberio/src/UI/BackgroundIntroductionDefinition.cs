/*
 * Asset data for the intro slideshow: an ordered list of slides, each with an ordered list of
 * elements holding an image and caption text. The view reads these in order and reveals one
 * element per click. Both Count properties return 0 when their list is null.
 */
using System.Collections.Generic;
using Fenberio.Audio;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// 背景介绍数据：一组翻页幻灯片。每张幻灯片里的文字与图片按顺序
    /// 逐一出现；所有元素出现后才可继续翻到下一张。
    /// </summary>
    [CreateAssetMenu(menuName = "Fenberio/UI/背景介绍幻灯片", fileName = "BackgroundIntroduction")]
    public sealed class BackgroundIntroductionDefinition : ScriptableObject
    {
        [SerializeField, InspectorName("幻灯片列表")] private List<Slide> slides = new List<Slide>();

        public IReadOnlyList<Slide> Slides => slides;
        public int Count => slides?.Count ?? 0;

        [System.Serializable]
        public sealed class Slide
        {
            /// <summary>
            /// (0, 0) lets the view fall back to its own default exit direction.
            /// </summary>
            [SerializeField, InspectorName("移出方向"), Tooltip("该页移出屏幕的方向；设为 (0, 0) 时使用界面的默认方向。")]
            private Vector2 exitDirection = Vector2.left;
            [SerializeField, InspectorName("移出音效"), Tooltip("该页开始移出屏幕时播放；留空则不播放。")]
            private SoundCue exitSound = new SoundCue();
            /// <summary>
            /// List order is the reveal order. A slide whose element count is zero is skipped by
            /// the view.
            /// </summary>
            [SerializeField, InspectorName("按点击顺序出现的元素")] private List<SlideElement> elements = new List<SlideElement>();

            public Vector2 ExitDirection => exitDirection;
            public SoundCue ExitSound => exitSound;
            public IReadOnlyList<SlideElement> Elements => elements;
            public int Count => elements?.Count ?? 0;
        }

        [System.Serializable]
        public sealed class SlideElement
        {
            [SerializeField, InspectorName("图片")] private Sprite sprite;
            /// <summary>
            /// The view anchors each image at the page centre, so this is an offset from the
            /// centre; the rotation is in degrees about Z.
            /// </summary>
            [SerializeField, InspectorName("图片位置")] private Vector2 imagePosition;
            [SerializeField, InspectorName("图片缩放")] private Vector2 imageScale = Vector2.one;
            [SerializeField, InspectorName("图片旋转")] private float imageRotation;
            /// <summary>
            /// Empty or whitespace text hides the caption for that element.
            /// </summary>
            [SerializeField, InspectorName("文字"), TextArea(2, 5)] private string text;

            public Sprite Sprite => sprite;
            public Vector2 ImagePosition => imagePosition;
            public Vector2 ImageScale => imageScale;
            public float ImageRotation => imageRotation;
            public string Text => text;
        }
    }
}
