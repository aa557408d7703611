/*
 * Settings holder pairing a URL and modal flag with an Action<object> callback that stays null
 * unless set.
 */
namespace Vigilante.Core
{
    using System;

    public class WebViewParameters
    {
        public Action<object> Callback { get; set; }
        public bool IsModal { get; set; }
        public string Url { get; set; }
    }
}
