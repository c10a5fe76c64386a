using System;
using SmartPower.Shared.Settings;

namespace SmartPower.Examples
{
    /// <summary>
    /// Does the settings program's part: adds a client to keep the computer on for, saves Configuration.xml and reads it back.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: SettingsExample.exe CLIENT (a client's name or IP address to stay on for)");
                return 1;
            }

            UserSettings settings = new UserSettings();
            settings.LoadSettings();
            settings.Clients.Add(args[0]);
            settings.StayOnForClients = true;
            settings.SaveSettingsToDisk();

            UserSettings saved = new UserSettings();
            saved.LoadSettings();
            Console.WriteLine("Settings source: " + saved.SettingsSource);
            Console.WriteLine("Clients: " + string.Join(", ", saved.Clients));
            Console.WriteLine("License: " + new UserLicense().FriendlyLicenseType);
            return 0;
        }
    }
}
