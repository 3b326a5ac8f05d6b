/*
 * Shared file plumbing for the SurfaceGuard processes: fixed paths under the common application
 * data folder, the settings, status and cloud records stored there as JSON, and a rotating text
 * log. Settings are read through Cfg.Load, which replaces out-of-range values with bounds, while
 * status and cloud files are read without validation. Every JSON write goes through AtomicWrite
 * under one in-process lock, and reads open the files with sharing that tolerates a concurrent
 * replace. Callers judge whether the agent is alive by comparing the status heartbeat against the
 * measure interval.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SurfaceGuard
{
    // Gemeinsam genutzte Pfade/Konstanten
    internal static class Paths
    {
        public const string Version = "5.7";
        /// <summary>
        /// Machine-wide data folder shared by all processes of the product; every path property
        /// below derives from it.
        /// </summary>
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SurfaceGuard");
        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SurfaceGuard");
        public const string AgentTask = "SurfaceGuardAgent";
        public const string HotkeyTask = "SurfaceGuardHotkey";
        public const string RegKey = @"SOFTWARE\SurfaceGuard";

        /// <summary>
        /// Each property rebuilds its path on every call, so DataDir stays the single source.
        /// </summary>
        public static string SettingsPath { get { return Path.Combine(DataDir, "settings.json"); } }
        public static string StatusPath   { get { return Path.Combine(DataDir, "status.json"); } }
        public static string CloudPath    { get { return Path.Combine(DataDir, "cloud.json"); } }
        public static string LogPath      { get { return Path.Combine(DataDir, "agent.log"); } }
        public static string TriggerDir   { get { return Path.Combine(DataDir, "triggers"); } }
        public static string TouchTrigger { get { return Path.Combine(TriggerDir, "touch-restart.req"); } }
        public static string UpdateTrigger{ get { return Path.Combine(TriggerDir, "update-check.req"); } }
        public static string MessageFile  { get { return Path.Combine(DataDir, "message.txt"); } }
        public static string MessageLog   { get { return Path.Combine(DataDir, "message-log.txt"); } }
        public static string HelperAlive  { get { return Path.Combine(DataDir, "helper-alive.txt"); } }
        public static string NotifyFile   { get { return Path.Combine(DataDir, "notify.txt"); } }

        /// <summary>
        /// Creates the data folder and the trigger subfolder when they are absent; writers call
        /// this before each write so a deleted folder is recreated.
        /// </summary>
        public static void EnsureData()
        {
            if (!Directory.Exists(DataDir)) Directory.CreateDirectory(DataDir);
            if (!Directory.Exists(TriggerDir)) Directory.CreateDirectory(TriggerDir);
        }

        /// <summary>
        /// Returns only "kiosk" or "standard": a missing key, missing value, any other string or a
        /// registry error all yield "standard".
        /// </summary>
        public static string Edition()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(RegKey))
                {
                    if (k != null)
                    {
                        var v = k.GetValue("Edition");
                        if (v != null)
                        {
                            var s = v.ToString();
                            if (s == "kiosk" || s == "standard") return s;
                        }
                    }
                }
            }
            catch { }
            return "standard";
        }
    }

    // Gemeinsame Einstellungen
    public class SgSettings
    {
        /// <summary>
        /// Constructor defaults apply whenever no settings file exists or it cannot be parsed;
        /// Cfg.Load then bounds several of these values.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string Language { get; set; }
        public int TargetTempC { get; set; }
        public bool ThermostatEnabled { get; set; }
        public int MeasureIntervalSec { get; set; }
        public int ControlIntervalSec { get; set; }
        public int TouchCheckSec { get; set; }
        public bool TouchAutoRestart { get; set; }
        public int HotkeyHoldSec { get; set; }
        public int MinCpuLimit { get; set; }
        public int MaxCpuLimit { get; set; }
        public bool HelperEnabled { get; set; }
        public bool OverlayHidden { get; set; }
        /// <summary>
        /// Hash, salt and iteration count are kept together; empty hash and salt are the normal
        /// state when no password has been set.
        /// </summary>
        public string PwHash { get; set; }
        public string PwSalt { get; set; }
        public int PwIterations { get; set; }
        public string PendingKioskPw { get; set; }
        public int KioskPwVer { get; set; }

        public SgSettings()
        {
            SchemaVersion = 1;
            Language = "de";
            TargetTempC = 55;
            ThermostatEnabled = true;
            MeasureIntervalSec = 1;
            ControlIntervalSec = 5;
            TouchCheckSec = 5;
            TouchAutoRestart = true;
            HotkeyHoldSec = 2;
            MinCpuLimit = 30;
            MaxCpuLimit = 100;
            HelperEnabled = true;
            OverlayHidden = false;
            PwHash = "";
            PwSalt = "";
            PwIterations = 20000;
            PendingKioskPw = "";
            KioskPwVer = 0;
        }
    }

    // gemeinsamer Status (Heartbeat)
    public class SgStatus
    {
        /// <summary>
        /// Heartbeat is a timestamp string that StatusFresh parses in round-trip form; the nullable
        /// readings mean no value was available.
        /// </summary>
        public string Heartbeat { get; set; }
        public string AgentVersion { get; set; }
        public int AgentPid { get; set; }
        public int? TempC { get; set; }
        public int? LoadPct { get; set; }
        public int? LimitAC { get; set; }
        public int? LimitDC { get; set; }
        public int TargetTempC { get; set; }
        public bool ThermostatEnabled { get; set; }
        public bool SensorLost { get; set; }
        public int TouchTotal { get; set; }
        public int TouchBad { get; set; }
        public bool? TouchOk { get; set; }
        public string LastTouchRestart { get; set; }
        public string LastAction { get; set; }
        public bool Locked { get; set; }
        public string GrantState { get; set; }
        public int TrialDaysLeft { get; set; }
    }

    // Cloud-/Lizenz-Status des Geräts (cloud.json)
    public class CloudState
    {
        public string DeviceUid { get; set; }
        public string Serial { get; set; }
        public string Name { get; set; }
        public string Edition { get; set; }
        public string Token { get; set; }
        public bool Registered { get; set; }
        public string PendingKey { get; set; }
        public string Status { get; set; }
        public int DaysLeft { get; set; }
        public int AppliedVer { get; set; }
        public string ServerUrl { get; set; }
        public string LastContactUtc { get; set; }
        public string LastUpdateVer { get; set; }
        public string LastUpdateTryUtc { get; set; }
        public string GrantState { get; set; }
        public string GrantUntilUtc { get; set; }
        public string PendingFeedback { get; set; }

        /// <summary>
        /// All strings start empty rather than null, so a fresh record serializes without null
        /// fields.
        /// </summary>
        public CloudState()
        {
            DeviceUid = ""; Serial = ""; Name = ""; Edition = ""; Token = "";
            Registered = false; PendingKey = ""; Status = ""; DaysLeft = 0; AppliedVer = 0;
            ServerUrl = ""; LastContactUtc = ""; LastUpdateVer = ""; LastUpdateTryUtc = "";
            GrantState = ""; GrantUntilUtc = ""; PendingFeedback = "";
        }
    }

    // JSON-Datei-IO mit Schreib-Lock
    internal static class Cfg
    {
        // UTF-8 *mit* BOM
        private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);

        // ein Prozess-internes Lock für die Dateizugriffe
        private static readonly object Gate = new object();

        // Zahl auf [min,max] begrenzen
        private static int Clamp(int v, int min, int max, int def)
        {
            // The def argument is not used: any out-of-range value becomes the nearer bound, not
            // the default.
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // Schreiben in eine EINDEUTIGE Temp-Datei + atomar ersetzen (File.Replace,
        // Fallback File.Move, 50 ms Backoff, 8 Versuche)
        private static void AtomicWrite(string path, string content)
        {
            // The temp name combines the process id and a GUID, so two processes saving the same
            // file never share a temp file; Gate only serializes threads within one process.
            Paths.EnsureData();
            string tmp = path + "." + Process.GetCurrentProcess().Id + "." +
                         Guid.NewGuid().ToString("N") + ".tmp";
            // If the temp file cannot be written the save is dropped silently and the target stays
            // untouched.
            try { File.WriteAllText(tmp, content, Utf8Bom); }
            catch { return; }
            // Up to 8 attempts with 50 ms pauses, about 400 ms in total, to outlast a reader or
            // another process holding the target.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    // Replace swaps the content in one step when the target exists; Move is used
                    // only for the first save.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                }
                catch { Thread.Sleep(50); }
            }
            // After the last failed attempt the temp file is removed so failed saves do not leave
            // .tmp files behind.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        // FileShare ReadWrite UND Delete, damit der Temp-File+Replace-Wechsel
        // Leser nicht blockiert
        private static string ReadShared(string path)
        {
            // Returns null both for a missing file and after 4 failed attempts 40 ms apart, so
            // callers treat both cases as empty.
            if (!File.Exists(path)) return null;
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    // Delete sharing lets File.Replace in another process swap the file while this
                    // handle is open; the reader then sees either the old or the new content.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        return sr.ReadToEnd();
                }
                catch { Thread.Sleep(40); }
            }
            return null;
        }

        public static SgSettings Load()
        {
            // Start from constructor defaults; a missing, empty or unparsable file leaves these in
            // place, and only a parse failure is logged.
            SgSettings s = new SgSettings();
            string raw = ReadShared(Paths.SettingsPath);
            if (!string.IsNullOrEmpty(raw))
            {
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Properties absent from the JSON keep the values set by the SgSettings
                    // constructor.
                    SgSettings o = js.Deserialize<SgSettings>(raw);
                    if (o != null) s = o;
                }
                catch (Exception ex) { Log.Write("Einstellungen unlesbar, Standardwerte: " + ex.Message, "WARN"); }
            }
            // Bounding runs on every load, including defaults, so callers may rely on these
            // ranges; for example 90 becomes 85 and 40 becomes 45.
            s.TargetTempC        = Clamp(s.TargetTempC, 45, 85, 55);
            s.MeasureIntervalSec = Clamp(s.MeasureIntervalSec, 1, 10, 1);
            s.ControlIntervalSec = Clamp(s.ControlIntervalSec, 2, 30, 5);
            // Zero is allowed here, unlike the other intervals.
            s.TouchCheckSec      = Clamp(s.TouchCheckSec, 0, 60, 5);
            s.HotkeyHoldSec      = Clamp(s.HotkeyHoldSec, 1, 10, 2);
            s.MinCpuLimit        = Clamp(s.MinCpuLimit, 20, 80, 30);
            // The lower bound is the already-bounded minimum, so Max never falls below Min; for
            // example Min 50 and Max 40 gives Max 50.
            s.MaxCpuLimit        = Clamp(s.MaxCpuLimit, s.MinCpuLimit, 100, 100);
            // A null Language fails all three comparisons and falls back to "de".
            if (s.Language != "de" && s.Language != "tr" && s.Language != "en") s.Language = "de";
            if (s.PwHash == null) s.PwHash = "";
            if (s.PwSalt == null) s.PwSalt = "";
            if (s.PendingKioskPw == null) s.PendingKioskPw = "";
            s.PwIterations       = Clamp(s.PwIterations, 1000, 500000, 20000);
            return s;
        }

        /// <summary>
        /// Unlike WriteStatus, a serialization error propagates to the caller, while write failures
        /// inside AtomicWrite are swallowed.
        /// </summary>
        public static void Save(SgSettings s)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            string json = js.Serialize(s);
            lock (Gate) { AtomicWrite(Paths.SettingsPath, json); }
        }

        /// <summary>
        /// Errors are swallowed completely, so a failed heartbeat write never interrupts the
        /// caller.
        /// </summary>
        public static void WriteStatus(SgStatus st)
        {
            try
            {
                Paths.EnsureData();
                JavaScriptSerializer js = new JavaScriptSerializer();
                string json = js.Serialize(st);
                lock (Gate) { AtomicWrite(Paths.StatusPath, json); }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a missing, empty or unparsable file; callers must handle null before
        /// using any field.
        /// </summary>
        public static SgStatus ReadStatus()
        {
            try
            {
                string raw = ReadShared(Paths.StatusPath);
                if (string.IsNullOrEmpty(raw)) return null;
                JavaScriptSerializer js = new JavaScriptSerializer();
                return js.Deserialize<SgStatus>(raw);
            }
            catch { return null; }
        }

        /// <summary>
        /// A heartbeat counts as fresh when it is at most 5 seconds in the future, allowing clock
        /// skew, and younger than three measure intervals plus 6 seconds; with interval 1 that
        /// means under 9 seconds, with interval 10 under 36.
        /// </summary>
        public static bool StatusFresh(SgStatus st, int measureIntervalSec)
        {
            if (st == null || string.IsNullOrEmpty(st.Heartbeat)) return false;
            try
            {
                DateTime hb = DateTime.Parse(st.Heartbeat, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind);
                // ToUniversalTime makes heartbeats written with a zone offset and those written as
                // UTC comparable.
                double age = (DateTime.UtcNow - hb.ToUniversalTime()).TotalSeconds;
                return age >= -5 && age < (measureIntervalSec * 3 + 6);
            }
            catch { return false; }
        }

        /// <summary>
        /// Callers can compare this against an earlier value to see whether settings changed; any
        /// error yields DateTime.MinValue.
        /// </summary>
        public static DateTime SettingsWriteTimeUtc()
        {
            try { return File.GetLastWriteTimeUtc(Paths.SettingsPath); }
            catch { return DateTime.MinValue; }
        }

        // ---- Cloud-Status -----------------------------------------------------

        public static CloudState LoadCloud()
        {
            // Parse errors are ignored here without a log entry, so a corrupt cloud file silently
            // reads as a fresh, unregistered state.
            CloudState c = new CloudState();
            string raw = ReadShared(Paths.CloudPath);
            if (!string.IsNullOrEmpty(raw))
            {
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    CloudState o = js.Deserialize<CloudState>(raw);
                    if (o != null) c = o;
                }
                catch { }
            }
            // Only these two fields are normalized; other strings may still be null if the JSON
            // contained explicit nulls.
            if (c.DeviceUid == null) c.DeviceUid = "";
            if (c.Token == null) c.Token = "";
            return c;
        }

        public static void SaveCloud(CloudState c)
        {
            Paths.EnsureData();
            JavaScriptSerializer js = new JavaScriptSerializer();
            string json = js.Serialize(c);
            // Shares Gate with the settings and status writes, so within one process only one of
            // these files is written at a time.
            lock (Gate) { AtomicWrite(Paths.CloudPath, json); }
        }
    }

    // Protokoll mit Rotation
    internal static class Log
    {
        /// <summary>
        /// Separate from Cfg's lock, so logging from inside a settings load cannot deadlock against
        /// a settings save.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true); // UTF8 mit BOM

        public static void Write(string message, string level)
        {
            try
            {
                Paths.EnsureData();
                lock (Gate)
                {
                    if (File.Exists(Paths.LogPath))
                    {
                        FileInfo fi = new FileInfo(Paths.LogPath);
                        // Past 1 MiB the current log becomes agent.log.old, replacing any earlier
                        // one, so at most about 2 MiB of log is kept.
                        if (fi.Length > 1048576) // ~1 MB -> einmal rotieren
                        {
                            string old = Paths.LogPath + ".old";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(Paths.LogPath, old);
                        }
                    }
                    // Timestamps use local time, unlike the UTC heartbeat in the status file.
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine;
                    // Any error in rotation or appending is swallowed, so logging can never throw
                    // into the caller.
                    File.AppendAllText(Paths.LogPath, line, Utf8Bom);
                }
            }
            catch { }
        }

        /// <summary>
        /// Convenience overload that logs at level INFO.
        /// </summary>
        public static void Write(string message) { Write(message, "INFO"); }
    }
}
