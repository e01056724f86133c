// A stand-in for X (x.com, pbs.twimg.com and video.twimg.com) on this machine, for Twitter.Helper's
// runs and tests: HTTPS with a self-signed certificate made at start, pages built from a JSON data
// file (see sample.json) that carry the DOM Twitter.Helper's selectors read, timelines filled in
// batches from GraphQL-shaped responses, blank media, and a Synology Chat webhook that prints what it
// is sent. Chromium reaches it through BROWSING_HOST_RULES; HttpClient through the hosts file and
// SSL_CERT_FILE.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OtpNet;

namespace XSite;

public record Account(string Username, string Password, string Name, string? Otp);

public record Post(string Author, string Time, string[]? Images, string[]? Videos);

public record Profile(string User, Post[] Posts);

public record Community(string Id, Post[] Posts, string[]? Media);

public record Data(int Batch, Account[] Accounts, Profile[] Profiles, Community[] Communities, Post[] Home);

public sealed class Site : IAsyncDisposable
{
    private const string Cookie = "auth_token";

    private Site(WebApplication app) => this.App = app;

    public WebApplication App { get; }

    /// <summary>
    /// The profiles followed through their Follow button.
    /// </summary>
    public List<string> Follows { get; } = [];

    public static Site Start(int port, string dataFile, string certificateFile)
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = Certificate(certificateFile);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var site = new Site(builder.Build());
        var app = site.App;

        // A session is the account whose Name equals the auth_token cookie that the login below
        // sets, whereas on X that cookie holds an opaque token rather than a name.
        Account? Session(HttpContext context) => data.Accounts.FirstOrDefault(account => account.Name == context.Request.Cookies[Cookie]);
        IResult Page(HttpContext context, string main) => Results.Content(Layout(Session(context), main), "text/html; charset=utf-8");

        app.MapGet("/", context => Page(context, Session(context) is null ? "<a href='/login'>Log in</a>" : "<h1>Home</h1>").ExecuteAsync(context));
        app.MapGet("/login", context => Page(context, LoginForm(null)).ExecuteAsync(context));
        // This answers with JSON telling whether the username has an OTP, unlike X, where
        // /i/flow/login is the login page itself.
        app.MapGet("/i/flow/login", (string username) => Results.Json(new { otp = data.Accounts.Any(account => account.Username == username && account.Otp != null) }));
        app.MapPost("/login", async context =>
        {
            var form = await context.Request.ReadFormAsync();
            var account = data.Accounts.FirstOrDefault(account => account.Username == form["username"] && account.Password == form["password"]
                && (account.Otp is null || new Totp(Base32Encoding.ToBytes(account.Otp)).VerifyTotp(form["code"].ToString(), out _, VerificationWindow.RfcSpecifiedNetworkDelay)));

            if (account is null)
            {
                await Page(context, LoginForm("Wrong password")).ExecuteAsync(context);
                return;
            }

            context.Response.Cookies.Append(Cookie, account.Name, new CookieOptions { Secure = true, HttpOnly = true, Path = "/", Expires = DateTimeOffset.Now.AddDays(30) });
            context.Response.Redirect("/home");
        });
        app.MapGet("/home", context => Page(context, Timeline(string.Empty, "HomeTimeline", string.Empty, string.Empty)).ExecuteAsync(context));
        app.MapGet("/i/communities/{id}", (HttpContext context, string id) => data.Communities.FirstOrDefault(community => community.Id == id) is { } community
            ? Page(context, Timeline(string.Empty, "CommunityTweets", id, community.Media is null ? string.Empty : $"<nav><a role='tab' href='#media' onclick=\"start('CommunityMedia', '{id}')\"><div><div><span>Media</span></div></div></a></nav>"))
            : Results.NotFound());
        app.MapGet("/{user}", (HttpContext context, string user) => data.Profiles.FirstOrDefault(profile => profile.User == user) is { } profile
            ? Page(context, Timeline($"{profile.Posts.Length:N0} posts", "UserTweets", user, Follow(user)))
            : Page(context, Timeline(string.Empty, "UserTweets", user, string.Empty)));
        app.MapGet("/{user}/media", (HttpContext context, string user) => data.Profiles.FirstOrDefault(profile => profile.User == user) is { } profile
            ? Page(context, Timeline($"{MediaPosts(profile).Sum(post => post.Images!.Length + (post.Videos?.Length ?? 0)):N0} photos &amp; videos", "UserMedia", user, Follow(user)))
            : Page(context, Timeline(string.Empty, "UserMedia", user, string.Empty)));
        // The user is added to Follows without any check that a session exists, unlike X, which
        // lets only a logged-in account follow.
        app.MapPost("/i/api/follow/{user}", (string user) =>
        {
            lock (site.Follows) site.Follows.Add(user);
        });
        app.MapGet("/i/api/graphql/{id}/{operation}", (string operation, string key, int cursor) =>
        {
            Post[] posts = operation switch
            {
                "UserTweets" => data.Profiles.FirstOrDefault(profile => profile.User == key)?.Posts ?? [],
                "UserMedia" => data.Profiles.FirstOrDefault(profile => profile.User == key) is { } profile ? MediaPosts(profile) : [],
                "CommunityTweets" => data.Communities.FirstOrDefault(community => community.Id == key)?.Posts ?? [],
                "CommunityMedia" => data.Communities.FirstOrDefault(community => community.Id == key)?.Media?.Select(image => new Post(key, string.Empty, [image], null)).ToArray() ?? [],
                _ => data.Home
            };
            var batch = posts.Skip(cursor * data.Batch).Take(data.Batch).Select(post => new { itemContent = new { tweet_results = new { result = Tweet(post) } } });
            // The cursor is the batch index as text, for example "2" after batch 1 when more posts
            // remain, whereas X's cursors are opaque strings.
            var next = (cursor + 1) * data.Batch < posts.Length ? (cursor + 1).ToString() : null;
            // Media timelines come as one module of items, the others as one entry a post.
            object[] entries = operation.EndsWith("Media") ? [new { content = new { items = batch.Select(item => new { item }) } }] : [.. batch.Select(content => new { content })];
            return Results.Json(new { data = new { user = new { result = new { timeline = new { timeline = new { instructions = new[] { new { entries = entries.Append(new { content = new { value = next } }) } } } } } } } });
        });
        // Every media id gets the same blank bitmap, served as image/bmp even when format=jpg is
        // asked for, unlike pbs.twimg.com, which serves that image in the asked format.
        app.MapGet("/media/{id}", () => Results.Bytes(BlankBitmap, "image/bmp"));
        // Every video path gets 65536 zero bytes labelled video/mp4, unlike video.twimg.com, which
        // serves the stored video.
        app.MapGet("/amplify_video/{**path}", () => Results.Bytes(new byte[65536], "video/mp4"));
        // The webhook takes any request without checking a token and prints only the payload's
        // text, ignoring file_url, whereas Synology Chat checks the token and posts the file too.
        app.MapPost("/webapi/entry.cgi", async context =>
        {
            var payload = (await context.Request.ReadFormAsync())["payload"].ToString();
            Console.WriteLine($"[chat] {JsonDocument.Parse(payload).RootElement.GetProperty("text").GetString()}");
            await context.Response.WriteAsJsonAsync(new { success = true });
        });

        app.StartAsync().GetAwaiter().GetResult();
        return site;
    }

    /// <summary>
    /// The posts of the profile's own that hold images.
    /// </summary>
    private static Post[] MediaPosts(Profile profile) => [.. profile.Posts.Where(post => post.Author == profile.User && post.Images?.Length > 0)];

    private static object Tweet(Post post) => new
    {
        core = new { screen_name = post.Author },
        legacy = new
        {
            created_at = post.Time,
            entities = new
            {
                media = (post.Images ?? []).Select(image => (object)new { type = "photo", media_url_https = $"https://pbs.twimg.com/media/{image}?format=jpg&name=small" })
                    .Concat((post.Videos ?? []).Select(video => new
                    {
                        type = "video",
                        media_url_https = $"https://pbs.twimg.com/amplify_video_thumb/{video}/img/{video}.jpg",
                        video_info = new
                        {
                            variants = new object[]
                            {
                                new { content_type = "application/x-mpegURL", url = $"https://video.twimg.com/amplify_video/{video}/pl/{video}.m3u8" },
                                new { bitrate = 256000, content_type = "video/mp4", url = $"https://video.twimg.com/amplify_video/{video}/vid/avc1/480x270/{video}.mp4?tag=16" },
                                new { bitrate = 2176000, content_type = "video/mp4", url = $"https://video.twimg.com/amplify_video/{video}/vid/avc1/1280x720/{video}.mp4?tag=16" },
                                new { bitrate = 832000, content_type = "video/mp4", url = $"https://video.twimg.com/amplify_video/{video}/vid/avc1/640x360/{video}.mp4?tag=16" }
                            }
                        }
                    }))
            }
        }
    };

    private static string Follow(string user) => $"<button aria-label='Follow @{user}' onclick=\"follow(this, '{user}')\"><div><span><span>Follow</span></span></div></button>";

    private static string Button(string text, string type = "button", string onclick = "") => $"<button type='{type}' onclick=\"{onclick}\"><div><span><span>{text}</span></span></div></button>";

    private static string LoginForm(string? error) =>
        $"<p>{error}</p><form method='post' action='/login'><input type='hidden' name='username' id='username'>" +
        $"<div id='step1'><input name='text'>{Button("Next", onclick: "next()")}</div><div id='step2'></div></form>";

    /// <summary>
    /// A timeline: the header's count, what stands above the posts, and the posts, which the
    /// script fetches in batches.
    /// </summary>
    private static string Timeline(string count, string operation, string key, string top) =>
        $"<div data-testid='TopNavBar'>{string.Concat(Enumerable.Repeat("<div>", 9))}{count}{string.Concat(Enumerable.Repeat("</div>", 9))}</div>" +
        $"{top}<section><div><div id='timeline'></div></div></section><script>start('{operation}', '{key}')</script>";

    private static string Layout(Account? account, string main) => $$"""
        <!DOCTYPE html>
        <html><head><meta charset="utf-8"><title>X</title><style>img { display: block; width: 300px; height: 300px; }</style>
        <script>
        const account = {{JsonSerializer.Serialize(account?.Name)}};
        let operation, key, cursor, loading = false;
        function openMenu() {
            if (!document.querySelector("div[aria-label='Account']")) document.body.insertAdjacentHTML('beforeend', `<div aria-label="Account" role="menu"><a tabindex="-1" role="menuitem"><div><span>@${account}</span></div></a></div>`);
        }
        async function next() {
            const step = document.getElementById('step1'), username = step.querySelector('input').value;
            document.getElementById('username').value = username;
            step.remove();
            const flow = await (await fetch('/i/flow/login?username=' + encodeURIComponent(username))).json();
            document.getElementById('step2').innerHTML = '<input name="password" type="password">' + (flow.otp ? '<input name="code" data-testid="ocfEnterTextTextInput">' : '')
                + `{{Button("${flow.otp ? 'Next' : 'Log in'}", "submit")}}`;
        }
        async function follow(button, user) {
            await fetch('/i/api/follow/' + user, { method: 'POST' });
            button.setAttribute('aria-label', 'Following @' + user);
            button.querySelector('span span').textContent = 'Following';
        }
        function start(newOperation, newKey) {
            operation = newOperation; key = newKey; cursor = '0';
            document.getElementById('timeline').innerHTML = '';
            more();
        }
        async function more() {
            if (loading || cursor === null) return;
            loading = true;
            const json = await (await fetch(`/i/api/graphql/stand-in/${operation}?key=${encodeURIComponent(key)}&cursor=${cursor}`)).json();
            for (const entry of json.data.user.result.timeline.timeline.instructions[0].entries) {
                if ('value' in entry.content) cursor = entry.content.value;
                for (const item of entry.content.items ?? (entry.content.itemContent ? [{ item: entry.content }] : [])) render(item.item.itemContent.tweet_results.result, 'items' in entry.content);
            }
            loading = false;
            // A page shorter than the window can't be scrolled, so it asks for the next batch itself.
            if (document.documentElement.scrollHeight <= innerHeight) more();
        }
        function render(tweet, grid) {
            const images = tweet.legacy.entities.media.filter(media => media.type === 'photo').map(media => `<img src="${media.media_url_https}">`), user = tweet.core.screen_name;
            const cell = document.createElement('div');
            cell.dataset.testid = 'cellInnerDiv';
            cell.innerHTML = grid ? images.join('') : `<div><div><article><div><div><div><div></div><div></div><div><a href="/${user}"><div dir="ltr"><span>@${user}</span></div></a>`
                + `<time>${tweet.legacy.created_at}</time>${images.map(image => `<div aria-labelledby="media">${image}</div>`).join('')}</div></div></div></div></article></div></div>`;
            document.getElementById('timeline').append(cell);
        }
        addEventListener('scroll', () => { if (innerHeight + scrollY >= document.documentElement.scrollHeight - 100) more(); });
        </script></head>
        <body><header>{{(account is null ? string.Empty : "<button data-testid='DashButton_ProfileIcon_Link' onclick='openMenu()'>Profile</button>")}}</header>
        <main>{{main}}</main></body></html>
        """;

    /// <summary>
    /// A white 24-bit bitmap of 240 x 160, over 100 KiB.
    /// </summary>
    private static readonly byte[] BlankBitmap = MakeBitmap(240, 160);

    private static byte[] MakeBitmap(int width, int height)
    {
        var bytes = new byte[54 + width * height * 3];
        Array.Fill(bytes, (byte)0xFF, 54, bytes.Length - 54);
        "BM"u8.CopyTo(bytes);
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 2);
        foreach (var (offset, value) in new[] { (10, 54), (14, 40), (18, width), (22, height), (34, bytes.Length - 54) })
        {
            BitConverter.GetBytes(value).CopyTo(bytes, offset);
        }

        BitConverter.GetBytes((short)1).CopyTo(bytes, 26);
        BitConverter.GetBytes((short)24).CopyTo(bytes, 28);
        return bytes;
    }

    /// <summary>
    /// A self-signed certificate for the hosts it stands in for, written as PEM to file.
    /// </summary>
    private static X509Certificate2 Certificate(string file)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=x.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var name in new[] { "x.com", "pbs.twimg.com", "video.twimg.com", "localhost" })
        {
            names.AddDnsName(name);
        }

        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(file, certificate.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync() => await this.App.DisposeAsync();
}
