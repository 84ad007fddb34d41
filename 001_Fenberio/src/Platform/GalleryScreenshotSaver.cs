/*
 * Reports the outcome of a gallery save only through the callback and writes nothing. Null or
 * empty data fails with a missing-data message, and any other input fails with an
 * unsupported-platform message.
 */
using System;

namespace Fenberio.Platform
{
    /// <summary>
    /// 截图保存工具。
    /// </summary>
    public static class GalleryScreenshotSaver
    {
        /// <param name="pngBytes">PNG 图片数据。</param>
        /// <param name="albumName">相册名称。</param>
        /// <param name="fileName">文件名（含扩展名）。</param>
        /// <param name="onComplete">完成回调：success, filePath/error。</param>
        public static void SaveToGallery(byte[] pngBytes, string albumName, string fileName, Action<bool, string> onComplete)
        {
            if (pngBytes == null || pngBytes.Length == 0)
            {
                onComplete?.Invoke(false, "图片数据为空");
                return;
            }

            onComplete?.Invoke(false, "当前平台不支持保存到系统相册");
        }
    }
}
