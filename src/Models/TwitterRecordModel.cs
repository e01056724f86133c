/*
 * A row per User with its UserSHA and two counts, Stored and Historied.
 */
namespace Twitter.Helper.Models;

public class TwitterRecordModel
{
    public long Id { get; set; }

    public string? User { get; set; }

    public string? UserSHA { get; set; }

    public int Stored { get; set; }

    public int Historied { get; set; }
}
