/*
 * Hooks the AppDomain unhandled-exception event so that a crash is logged as fatal before the
 * process goes down.
 */
using System;
using System.Threading;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.AddinInstaller
{
    public class CrashHelper
    {
        public static void Setup()
        {
            // Each call adds another handler. After logging, the handler sleeps five minutes on
            // the crashing thread, which delays termination by that long.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.IsTerminating)
                {
                    LogUtil.Logger.Fatal("runtime crashing !!!!");
                }

                if (e.ExceptionObject is Exception exception)
                {
                    LogUtil.Logger.Fatal(exception.Message);
                }

                Thread.Sleep(TimeSpan.FromMinutes(5));
            };
        }
    }
}
