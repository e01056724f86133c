using System.ComponentModel;

namespace Twitter.Helper.Enums
{
    /// <summary>
    /// Values are character codes, so default(TwitterPostChannel) is 0 and matches neither member.
    /// </summary>
    public enum TwitterPostChannel
    {
        /// <summary>
        /// 貼文
        /// </summary>
        [Description("貼文")]
        Post = 'P',
        /// <summary>
        /// 媒體
        /// </summary>
        [Description("媒體")]
        Media = 'M'
    }
}
