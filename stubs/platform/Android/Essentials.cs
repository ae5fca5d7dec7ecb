// Stand-in for Xamarin.Essentials' MainThread (the served package throws off a device): written
// here from the app's callers, not the real library.
using System;
using StandIn;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>Runs the action on the device's main thread: inline when called there or when no
        /// device is running (e.g. in a unit test), else posted.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (AndroidDevice.IsMainThread) action();
            else AndroidDevice.Post(action);
        }
    }
}
