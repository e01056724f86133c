/*
 * Enum of post kinds whose values are character codes, each with a display description.
 */
using System.ComponentModel;

namespace Twitter.Helper.Enums;

public enum PostType
{
    [Description("貼文")]
    Post = 'P',

    [Description("媒體")]
    Media = 'M'
}
