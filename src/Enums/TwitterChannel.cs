using System.ComponentModel;

namespace Twitter.Helper.Enums
{
    /// <summary>
    /// Values are the character codes of 'U' and 'C'; Description holds the display label.
    /// </summary>
    public enum TwitterChannel
    {
        /// <summary>
        /// 使用者
        /// </summary>
        [Description("使用者")]
        User = 'U',
        /// <summary>
        /// 社群
        /// </summary>
        [Description("社群")]
        Community = 'C'
    }
}
