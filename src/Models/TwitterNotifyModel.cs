/*
 * A stored row with an Id, a User and its UserSHA.
 */
namespace Twitter.Helper.Models;

public class TwitterNotifyModel
{
    public long Id { get; set; }

    public string? User { get; set; }

    public string? UserSHA { get; set; }
}
