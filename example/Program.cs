/*
 * Loads the saved settings, starts one export with them, prints each status message with its
 * thread number, and keeps Main blocked until the exporter raises its completion event.
 */
using System;
using System.Threading;
using DK_ExchangeBackup;

namespace Example
{
    //Runs one backup with the saved settings (the defaults when there are none), as the UI app would
    class Program
    {
        static void Main()
        {
            Settings settings = new Settings();
            settings.LoadSettings();

            Dk_ExchangeExported.Dk_ExchangeExported exporter = new Dk_ExchangeExported.Dk_ExchangeExported();
            // Starts unsignaled, so WaitOne below blocks until the completion handler sets it.
            ManualResetEvent completed = new ManualResetEvent(false);
            exporter.onStatusChanged += (text, threadNum) =>
            {
                Console.WriteLine("[{0}] {1}", threadNum, text);
                exporter.UpdateStatusText(text);
            };
            exporter.onExportCompleted += () => completed.Set();

            exporter.doExchangeBackup(settings.MainExportDir, settings.LogonUserName, settings.LocaleID, settings.CodePageID, settings.NumOfThreads, WaitForExit: true);
            completed.WaitOne();
        }
    }
}
