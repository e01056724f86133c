namespace Twitter.Helper.Models;

public class TwitterRecordUpdateCommunityModel : TwitterRecordUpdateModel
{
    /// <summary>
    /// The last segment of Directory.
    /// </summary>
    public string? CommunityId => this.UserName;
}
