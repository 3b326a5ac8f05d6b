/*
 * Exercises the shared library much as the suite's programs do. It prepares the data folder, then
 * prints the loaded settings as JSON along with the edition. If the first argument is an integer,
 * it saves that value as the target temperature and reads it back. Next it writes a heartbeat
 * status built from the current settings and reports whether that status reads back as fresh.
 * Finally it prints the cloud state and writes one log line.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace SurfaceGuard
{
    // Beispiel: nutzt die gemeinsame Bibliothek wie die Programme der Suite
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Paths.EnsureData();
            JavaScriptSerializer js = new JavaScriptSerializer();

            SgSettings s = Cfg.Load();
            Console.WriteLine("Settings: " + js.Serialize(s));
            Console.WriteLine("Edition: " + Paths.Edition());

            int target;
            // The save branch runs only when the first argument parses as an int, so "65" is saved
            // while "abc" or no argument skips straight to the heartbeat.
            if (args.Length > 0 && int.TryParse(args[0], out target))
            {
                s.TargetTempC = target;
                Cfg.Save(s);
                // Reloading prints the value after Load's range rules, so an argument of 90 is
                // shown as 85.
                s = Cfg.Load();
                Console.WriteLine("TargetTempC after save: " + s.TargetTempC);
            }

            SgStatus st = new SgStatus();
            st.Heartbeat = DateTime.UtcNow.ToString("o");
            st.AgentVersion = Paths.Version;
            st.AgentPid = Process.GetCurrentProcess().Id;
            st.TargetTempC = s.TargetTempC;
            st.ThermostatEnabled = s.ThermostatEnabled;
            Cfg.WriteStatus(st);
            // Freshness is judged against the configured measure interval, so a heartbeat written
            // a moment earlier should report True.
            Console.WriteLine("Heartbeat fresh: " + Cfg.StatusFresh(Cfg.ReadStatus(), s.MeasureIntervalSec));

            CloudState c = Cfg.LoadCloud();
            Console.WriteLine("Cloud: DeviceUid=" + c.DeviceUid + " Registered=" + c.Registered + " Status=" + c.Status);

            Log.Write("Beispiel gelaufen, TargetTempC " + s.TargetTempC);
        }
    }
}
