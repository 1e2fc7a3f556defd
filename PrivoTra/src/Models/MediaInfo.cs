/*
 * Carries one track's metadata, with strings defaulting to empty, and derives checks from it.
 * IsComplete needs a title and an artist longer than one character, HasCover needs non-empty cover
 * bytes, and Summary formats these into one line.
 */
namespace PrivoTra
{
    public class MediaInfo
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public string AlbumArtist { get; set; } = "";
        public int TrackNumber { get; set; }
        public int DiscNumber { get; set; }
        public byte[]? CoverData { get; set; }
        
        // 兼容旧版元数据结构，如果包含来源标识则填入
        public string? SourceAppId { get; set; }

        /// <summary>
        /// 增加对短标题的判断。
        /// 如果标题只有1个字符（如单个字母 "B"），很可能是误读，视为不完整。
        /// </summary>
        public bool IsComplete => !string.IsNullOrEmpty(Title) && 
                                  !string.IsNullOrEmpty(Artist) && 
                                  Title.Length > 1 && 
                                  Artist.Length > 1;
        
        /// <summary>
        /// An empty byte array counts as no cover, just like null.
        /// </summary>
        public bool HasCover => CoverData != null && CoverData.Length > 0;
        
        /// <summary>
        /// Example: Artist "A", Title "B", empty Album and no cover give "A - B (Album: , Cover:
        /// No)".
        /// </summary>
        public string Summary => $"{Artist} - {Title} (Album: {Album}, Cover: {(HasCover ? "Yes" : "No")})";
    }
}
