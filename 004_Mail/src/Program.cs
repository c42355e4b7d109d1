using Avalonia;
using System;
using Mail.Core;

namespace Mail;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A second copy forwards its arguments (.eml files, mailto: links) to the running one
        // and exits before any UI starts.
        if (IxvaRen.SingleInstance.HandedOff(
                MailApp.Identity,
                new global::Mail.Core.AppDataStore(App.DataDirectory(args)).Directory,
                args))
            return;

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Runs only after the app's main loop has ended.
        IxvaRen.UI.AppUpdates.RestartIfUpdated(args);
    }

    // Avalonia configuration
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
