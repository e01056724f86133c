/*
 * Exposes the post, notify and record tables of one Entity Framework context, each got through Set
 * whenever the property is read.
 */
using Microsoft.EntityFrameworkCore;

namespace Twitter.Helper.Models;

public class TwitterDbContext(DbContextOptions<TwitterDbContext> options) : DbContext(options)
{
    public DbSet<TwitterPostModel> TwitterPosts => this.Set<TwitterPostModel>();

    public DbSet<TwitterNotifyModel> TwitterNotifies => this.Set<TwitterNotifyModel>();

    public DbSet<TwitterRecordModel> TwitterRecords => this.Set<TwitterRecordModel>();
}
