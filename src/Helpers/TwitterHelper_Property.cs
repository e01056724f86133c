using PuppeteerSharp;
using System;

namespace Twitter.Helper.Helpers
{
    internal partial class TwitterHelper
    {
        /// <summary>
        /// Twitter 請求
        /// </summary>
        private EventHandler<RequestEventArgs>? Request;

        /// <summary>
        /// Twitter 回應
        /// </summary>
        private EventHandler<ResponseCreatedEventArgs>? Response;
    }
}
