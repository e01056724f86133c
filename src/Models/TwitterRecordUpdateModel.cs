namespace Twitter.Helper.Models;

public class TwitterRecordUpdateModel
{
    public string? Directory { get; set; }

    public int Count { get; set; }

    public int Record { get; set; }

    public int LastDate { get; set; }

    /// <summary>
    /// The last segment of Directory.
    /// </summary>
    public string? UserName => Path.GetFileName(this.Directory);
}
