// Stand-in for the maker's NET.Helper.Browsing package (not served by any registry): a browsing
// helper over PuppeteerSharp driving Debian's Chromium (/usr/bin/chromium). When the environment
// variable BROWSING_HOST_RULES is set, it goes to Chromium as --host-resolver-rules together with
// --ignore-certificate-errors, so that x.com can be pointed at a stand-in site on this machine.
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Extensions.DependencyInjection;
using PuppeteerSharp;
using System.Text.Json;

namespace NET.Helper.Browsing
{
    public interface IBrowsingHelper : IDisposable
    {
        event EventHandler<RequestEventArgs>? Request;

        event EventHandler<ResponseCreatedEventArgs>? Response;

        /// <summary>
        /// The current page's HTML, parsed, and all elements matching selector.
        /// </summary>
        IEnumerable<IElement> this[string selector] { get; }

        Task OpenByBrowserAsync(string? cookieFile, bool requestInterception);

        Task PageToAsync(string url, int interval, string? cookieFile = null);

        Task<bool> TryPageClickAsync(string selector);

        Task<bool> TryPageClickAsync(string selector, string childSelector, string text);

        Task<bool> TryPageInputAsync(string selector, string? text);

        Task PageClickAsync(string selector);

        /// <summary>
        /// Scrolls one screen down and waits interval seconds; true when the page could not scroll
        /// further.
        /// </summary>
        Task<bool> PageScrollDownAsync(int interval);

        Task ScreenshotAsync(string folder);
    }

    internal class BrowsingHelper(bool isDebug) : IBrowsingHelper
    {
        private const int WaitTimeout = 3000;

        private IBrowser? browser;

        private IPage? page;

        public event EventHandler<RequestEventArgs>? Request;

        public event EventHandler<ResponseCreatedEventArgs>? Response;

        private IPage Page => this.page ?? throw new InvalidOperationException("The browser is not open.");

        public IEnumerable<IElement> this[string selector] => new HtmlParser().ParseDocument(Task.Run(() => this.Page.GetContentAsync()).GetAwaiter().GetResult()).QuerySelectorAll(selector);

        public async Task OpenByBrowserAsync(string? cookieFile, bool requestInterception)
        {
            List<string> args = ["--disable-background-networking"];

            if (Environment.UserName == "root")
            {
                args.Add("--no-sandbox");
            }

            if (Environment.GetEnvironmentVariable("BROWSING_HOST_RULES") is { Length: > 0 } hostRules)
            {
                args.Add($"--host-resolver-rules=\"{hostRules}\"");
                args.Add("--ignore-certificate-errors");
            }

            this.browser = await Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = "/usr/bin/chromium", Headless = !isDebug, Args = [.. args] });
            this.page = await this.browser.NewPageAsync();
            this.page.Request += (sender, e) => this.Request?.Invoke(this, e);
            this.page.Response += (sender, e) => this.Response?.Invoke(this, e);

            if (File.Exists(cookieFile))
            {
                await this.page.SetCookieAsync(JsonSerializer.Deserialize<CookieParam[]>(await File.ReadAllTextAsync(cookieFile)) ?? []);
            }

            if (requestInterception)
            {
                await this.page.SetRequestInterceptionAsync(true);
            }
        }

        public async Task PageToAsync(string url, int interval, string? cookieFile = null)
        {
            await this.Page.GoToAsync(url);
            await Task.Delay(interval * 1000);

            if (cookieFile != null)
            {
                await File.WriteAllTextAsync(cookieFile, JsonSerializer.Serialize(await this.Page.GetCookiesAsync()));
            }
        }

        public async Task<bool> TryPageClickAsync(string selector)
        {
            try
            {
                await this.ClickAsync(await this.Page.WaitForSelectorAsync(selector, new WaitForSelectorOptions { Timeout = WaitTimeout }));
                return true;
            }
            catch (WaitTaskTimeoutException)
            {
                return false;
            }
        }

        public async Task<bool> TryPageClickAsync(string selector, string childSelector, string text)
        {
            try
            {
                var handle = await this.Page.WaitForFunctionAsync(
                    "(selector, childSelector, text) => [...document.querySelectorAll(selector)].find(element => [...element.querySelectorAll(childSelector)].some(child => child.textContent.trim() === text))",
                    new WaitForFunctionOptions { Timeout = WaitTimeout },
                    selector, childSelector, text);
                await this.ClickAsync((IElementHandle)handle);
                return true;
            }
            catch (WaitTaskTimeoutException)
            {
                return false;
            }
        }

        public async Task<bool> TryPageInputAsync(string selector, string? text)
        {
            try
            {
                var element = await this.Page.WaitForSelectorAsync(selector, new WaitForSelectorOptions { Timeout = WaitTimeout, Visible = true });
                await element.TypeAsync(text ?? string.Empty);
                return true;
            }
            catch (WaitTaskTimeoutException)
            {
                return false;
            }
        }

        public async Task PageClickAsync(string selector) => await this.ClickAsync(await this.Page.QuerySelectorAsync(selector) ?? throw new SelectorException($"No node found for selector: {selector}"));

        public async Task<bool> PageScrollDownAsync(int interval)
        {
            await this.Page.EvaluateExpressionAsync("window.scrollBy(0, window.innerHeight)");
            await Task.Delay(interval * 1000);

            return await this.Page.EvaluateExpressionAsync<bool>("window.scrollY + window.innerHeight >= document.documentElement.scrollHeight - 1");
        }

        public async Task ScreenshotAsync(string folder)
        {
            Directory.CreateDirectory(folder);
            await this.Page.ScreenshotAsync(Path.Combine(folder, $"{DateTime.Now:yyyyMMddHHmmssfff}.png"));
        }

        /// <summary>
        /// Clicks element and waits until the page's network is idle, so that a navigation or a
        /// fetch that the click starts has finished before the next wait reads the page.
        /// </summary>
        private async Task ClickAsync(IElementHandle element)
        {
            await element.ClickAsync();

            try
            {
                await this.Page.WaitForNetworkIdleAsync(new WaitForNetworkIdleOptions { IdleTime = 500, Timeout = 10000 });
            }
            catch (TimeoutException)
            {
            }
        }

        public void Dispose()
        {
            this.browser?.Dispose();
            this.browser = null;
            this.page = null;
        }
    }
}

namespace NET.Helper.Browsing.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddBrowsingHelper(this IServiceCollection services, bool isDebug = false)
        {
            services.AddScoped<IBrowsingHelper>(_ => new BrowsingHelper(isDebug));
            return services;
        }
    }
}
