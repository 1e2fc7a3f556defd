using System;
using System.Diagnostics;
using System.Linq;

namespace PrivoTra
{
    /// <summary>
    /// 媒体变更事件参数
    /// 包含 Strength (元数据强度) 和 Kind (变更类型) 字段。
    /// </summary>
    public class MediaChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 媒体元数据信息 (Title, Artist, CoverData, SourceAppId)
        /// </summary>
        public MediaInfo Info { get; }

        /// <summary>
        /// 元数据信号强度
        /// - Strong:  完整/可信。
        /// - Weak:    疑似异常（如空标题、过短标题或应用名占位）。
        /// </summary>
        public MetadataStrength Strength { get; }

        /// <summary>
        /// 变更类型
        /// </summary>
        public MediaChangeKind Kind { get; }

        // --- 以下字段用于审计与诊断 ---

        internal DateTime SignalUtc { get; }
        /// <summary>
        /// This is in Stopwatch units, not DateTime ticks. Divide differences by
        /// Stopwatch.Frequency to get seconds.
        /// </summary>
        internal long SignalTicks { get; }
        
        /// <summary>
        /// 关联的会话对象（信号来源会话）。
        /// </summary>
        internal object? SourceSession { get; init; }

        // 构造函数：用于兼容旧代码或简化的调用场景
        public MediaChangedEventArgs(
            MediaInfo info, 
            MetadataStrength? strength = null, 
            MediaChangeKind kind = MediaChangeKind.TrackChanged)
        {
            Info = info;
            // 如果未显式指定，则自动评估强度
            // 这样旧代码传参 new MediaChangedEventArgs(info) 依然可用
            Strength = strength ?? EvaluateStrength(info);
            Kind = kind;
            // Both timestamps record when these args were built, not when the player changed its
            // metadata.
            SignalUtc = DateTime.UtcNow;
            SignalTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// 启发式评估元数据强度
        /// 判定标准：标题和歌手非空、长度至少 2，且标题不是 "Pandora" 应用名占位。
        /// </summary>
        private static MetadataStrength EvaluateStrength(MediaInfo info)
        {
            if (info == null) return MetadataStrength.Weak;
            
            // Null title or artist becomes empty, so the blank check below rejects it.
            var title = info.Title ?? "";
            var artist = info.Artist ?? "";

            // 1) 空：视为弱
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(artist))
                return MetadataStrength.Weak;

            // 2) 太短：可能是异常标题（例如单字符）
            if (title.Trim().Length < 2 || artist.Trim().Length < 2)
                return MetadataStrength.Weak;

            // 3) Pandora 在进入窗口时可能先发布 Title="Pandora"，
            // 这个是应用名占位，不应该被当作真正的 Strong。
            if (title.Equals("Pandora", StringComparison.OrdinalIgnoreCase) ||
                title.Contains("- Pandora", StringComparison.OrdinalIgnoreCase))
            {
                // Contains matches anywhere, so "Song - Pandora" is weak as well as a bare
                // "Pandora".
                return MetadataStrength.Weak;
            }

            // Length is checked after trimming, so " a " is weak, but "AB" by "CD" is already
            // strong.
            return MetadataStrength.Strong;
        }
    }
}
