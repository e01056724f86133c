// Reads a profile's media to its end, saves its images and videos, and reports the count.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Twitter.Helper;

// The profile comes from the first command-line argument, and "alice" is used when none is given.
var user = args.FirstOrDefault() ?? "alice";
// appsettings.json is looked for in the program's base directory, not the working directory, so it
// has to sit beside the built program.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
using var provider = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddTwitterHelper().BuildServiceProvider();
using var scope = provider.CreateScope();
var twitter = scope.ServiceProvider.GetRequiredService<ITwitterHelper>();
var notify = scope.ServiceProvider.GetRequiredService<ITwitterNotifyHelper>();

await twitter.LoginAsync();
Console.WriteLine("Logged in");

var (count, skip, posts) = await twitter.GetMediaAsync(user);
var images = posts.ToList();
// The posts from GetMediaAsync are extended by each ScrollMediaAsync batch, and the loop stops
// only once the helper sets TimelineEnd.
while (!twitter.TimelineEnd)
{
    images.AddRange((await twitter.ScrollMediaAsync()).Posts);
}

Console.WriteLine($"{user}: {count} photos & videos, {skip} already saved, {images.Count} images to save");

var downloaded = 0;
foreach (var image in images)
{
    var model = await twitter.DownloadImageAsync(image, DateTimeOffset.Now);
    // A file counts only when more than zero bytes were written, so three images of 500, 0 and 80
    // bytes add 2.
    downloaded += model.DownloadBytes > 0 ? 1 : 0;
    Console.WriteLine($"Image {model.Url} -> {model.DownloadFile} ({model.DownloadBytes} bytes)");
}

foreach (var video in await twitter.GetPostVideoAsync(user))
{
    var bytes = await twitter.DownloadVideoAsync(video);
    downloaded += bytes > 0 ? 1 : 0;
    Console.WriteLine($"Video {video.Url} -> {video.Name} ({bytes} bytes)");
}

Console.WriteLine($"Saved {downloaded}; reported: {await notify.SendDownloadAsync(user, downloaded)}");
