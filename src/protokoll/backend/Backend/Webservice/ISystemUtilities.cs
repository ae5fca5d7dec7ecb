/*
 * Host-application operations the web server keeps for request classes: window and tray state,
 * quitting, battery level, screenshots and running work on the GUI thread.
 */
using System;

namespace protokoll.backend.Backend.Webservice
{
    public interface ISystemUtilities
    {
        object ApplicationInstance { get; set; }

        object BrowserView { get; set; }

        void ShowStartPage();

        void Quit();

        void MinimizeApplication();

        int GetBatteryState();

        string GetScreenShotAsBase64();

        void FromTray();

        void ToTray();

        void InvokeOnGuiThread(Action action);
    }
}
