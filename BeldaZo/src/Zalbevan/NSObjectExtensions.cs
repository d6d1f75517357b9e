#if PLATFORM_OSX
namespace Zalbevan
{
    using System;

    using Foundation;

    static public class NSObjectExtensions
    {
        public static void RunOnMainThread(this NSObject nsObject, Action action)
        {
            nsObject.InvokeOnMainThread(() => Helpers.TryExecuteAction(action));
        }

        public static void RunOnMainThreadAsync(this NSObject nsObject, Action action)
        {
            nsObject.BeginInvokeOnMainThread(() => Helpers.TryExecuteAction(action));
        }
    }
}
#endif
