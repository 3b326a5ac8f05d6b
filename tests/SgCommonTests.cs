/*
 * xUnit tests for the shared library that run against the real data folder and the real HKLM
 * registry key. The constructor and Dispose both delete that folder and key, so each test starts
 * from an empty state and leaves nothing behind. The tests cover the settings round trip, defaults
 * and range clamping, heartbeat freshness, cloud state, log rotation, edition lookup and folder
 * creation.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SurfaceGuard;
using Xunit;

// Alle Tests teilen den echten Datenordner und den echten Registry-Schlüssel
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SgCommonTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so calling Dispose here also clears anything an
    /// aborted earlier run left behind.
    /// </summary>
    public SgCommonTests() { Dispose(); }

    public void Dispose()
    {
        if (Directory.Exists(Paths.DataDir)) Directory.Delete(Paths.DataDir, true);
        // Passing false means a missing key is not an error, which matters on the first clean-up.
        Registry.LocalMachine.DeleteSubKeyTree(Paths.RegKey, false);
    }

    private static void WriteRaw(string path, string content)
    {
        // The folder has to be recreated first because Dispose removed it, which lets tests plant
        // corrupt or oversized files without going through Cfg.
        Paths.EnsureData();
        File.WriteAllText(path, content);
    }

    // ---- Einstellungen ----------------------------------------------------

    [Fact]
    public void SaveThenLoadKeepsValuesWithBomAndNoTempFile()
    {
        SgSettings s = new SgSettings();
        s.TargetTempC = 70;
        s.Language = "tr";
        s.PwHash = "abc";
        Cfg.Save(s);

        SgSettings back = Cfg.Load();
        Assert.Equal(70, back.TargetTempC);
        Assert.Equal("tr", back.Language);
        Assert.Equal("abc", back.PwHash);
        byte[] bytes = File.ReadAllBytes(Paths.SettingsPath);
        // The first three bytes must be the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
        // No .tmp file may remain in the data folder after a save.
        Assert.Empty(Directory.GetFiles(Paths.DataDir, "*.tmp"));
        Assert.True((DateTime.UtcNow - Cfg.SettingsWriteTimeUtc()).TotalSeconds < 60);
    }

    [Fact]
    public void LoadGivesDefaultsForMissingAndUnparsableFile()
    {
        // With no settings file at all, Load returns the default target of 55.
        Assert.Equal(55, Cfg.Load().TargetTempC);

        WriteRaw(Paths.SettingsPath, "{kaputt");
        SgSettings s = Cfg.Load();
        Assert.Equal(55, s.TargetTempC);
        Assert.Equal("de", s.Language);
        // The unparsable file is reported in the log as a warning rather than thrown.
        Assert.Contains("[WARN]", File.ReadAllText(Paths.LogPath));
    }

    [Fact]
    public void LoadAppliesRangeRules()
    {
        // Each field breaks one rule: 90 exceeds the maximum and is clamped to 85, a MaxCpuLimit
        // below MinCpuLimit is raised to 50, the unknown language falls back to de, and null
        // strings become empty.
        WriteRaw(Paths.SettingsPath, "{\"TargetTempC\":90,\"MinCpuLimit\":50,\"MaxCpuLimit\":40," +
            "\"Language\":\"xx\",\"PwHash\":null,\"PwSalt\":null,\"PendingKioskPw\":null}");
        SgSettings s = Cfg.Load();
        Assert.Equal(85, s.TargetTempC);
        Assert.Equal(50, s.MaxCpuLimit);
        Assert.Equal("de", s.Language);
        Assert.Equal("", s.PwHash);
        Assert.Equal("", s.PwSalt);
        Assert.Equal("", s.PendingKioskPw);

        WriteRaw(Paths.SettingsPath, "{\"TargetTempC\":0,\"Language\":null}");
        s = Cfg.Load();
        // The lower bound works the same way, so 0 is raised to 45.
        Assert.Equal(45, s.TargetTempC);
        Assert.Equal("de", s.Language);
    }

    // ---- Heartbeat --------------------------------------------------------

    [Fact]
    public void WrittenStatusReadsBackFresh()
    {
        SgStatus st = new SgStatus();
        st.Heartbeat = DateTime.UtcNow.ToString("o");
        st.TargetTempC = 60;
        st.TempC = 48;
        Cfg.WriteStatus(st);

        SgStatus back = Cfg.ReadStatus();
        Assert.Equal(60, back.TargetTempC);
        Assert.Equal(48, back.TempC);
        Assert.True(Cfg.StatusFresh(back, 1));
    }

    [Fact]
    public void StatusFreshRules()
    {
        SgStatus st = new SgStatus();
        Assert.False(Cfg.StatusFresh(null, 1));
        // A status whose heartbeat was never set is not fresh.
        Assert.False(Cfg.StatusFresh(st, 1));
        st.Heartbeat = DateTime.UtcNow.AddSeconds(-10).ToString("o");
        // A heartbeat 10 seconds old is stale at interval 1 but fresh at interval 2, so the
        // allowed age grows with the interval.
        Assert.False(Cfg.StatusFresh(st, 1));
        Assert.True(Cfg.StatusFresh(st, 2));
        st.Heartbeat = DateTime.UtcNow.AddSeconds(10).ToString("o");
        // A heartbeat 10 seconds in the future is rejected.
        Assert.False(Cfg.StatusFresh(st, 1));
        // A local timestamp with no zone offset still counts as fresh, so it is not misread as
        // UTC.
        st.Heartbeat = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        Assert.True(Cfg.StatusFresh(st, 1));
    }

    [Fact]
    public void ReadStatusGivesNullForMissingAndGarbledFile()
    {
        Assert.Null(Cfg.ReadStatus());
        WriteRaw(Paths.StatusPath, "{kaputt");
        Assert.Null(Cfg.ReadStatus());
    }

    // ---- Cloud-Status -----------------------------------------------------

    [Fact]
    public void SaveCloudThenLoadCloudKeepsValues()
    {
        CloudState c = new CloudState();
        c.DeviceUid = "dev-1";
        c.Registered = true;
        c.Status = "active";
        Cfg.SaveCloud(c);

        CloudState back = Cfg.LoadCloud();
        Assert.Equal("dev-1", back.DeviceUid);
        Assert.True(back.Registered);
        Assert.Equal("active", back.Status);
    }

    [Fact]
    public void LoadCloudGivesEmptyDefaults()
    {
        Assert.Equal("", Cfg.LoadCloud().Status);
        WriteRaw(Paths.CloudPath, "nicht json");
        Assert.Equal("", Cfg.LoadCloud().Status);
        // Explicit nulls in the cloud file are normalised to empty strings.
        WriteRaw(Paths.CloudPath, "{\"DeviceUid\":null,\"Token\":null}");
        CloudState c = Cfg.LoadCloud();
        Assert.Equal("", c.DeviceUid);
        Assert.Equal("", c.Token);
    }

    // ---- Protokoll --------------------------------------------------------

    [Fact]
    public void LogWriteAppendsTimestampedLines()
    {
        Log.Write("eins", "WARN");
        Log.Write("zwei");
        string[] lines = File.ReadAllLines(Paths.LogPath);
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[WARN\] eins$", lines[0]);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[INFO\] zwei$", lines[1]);
    }

    [Fact]
    public void LogRotatesPastOneMegabyte()
    {
        string old = Paths.LogPath + ".old";
        WriteRaw(old, "alt");
        // 1048577 bytes is one byte over 1 MiB, enough to trigger rotation on the next write.
        WriteRaw(Paths.LogPath, new string('x', 1048577));
        Log.Write("neu");
        // The old backup is replaced by the former log, and the new log holds only the fresh line.
        Assert.Equal(1048577, new FileInfo(old).Length);
        Assert.EndsWith("[INFO] neu", File.ReadAllText(Paths.LogPath).TrimEnd());
        Assert.True(new FileInfo(Paths.LogPath).Length < 100);
    }

    // ---- Edition ----------------------------------------------------------

    [Fact]
    public void EditionFromRegistry()
    {
        // With no registry value the edition is standard, and only kiosk is accepted as an
        // alternative, so premium also falls back to standard.
        Assert.Equal("standard", Paths.Edition());
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Paths.RegKey))
        {
            k.SetValue("Edition", "kiosk");
            Assert.Equal("kiosk", Paths.Edition());
            k.SetValue("Edition", "premium");
            Assert.Equal("standard", Paths.Edition());
        }
    }

    // ---- Datenordner ------------------------------------------------------

    [Fact]
    public void SaveCreatesMissingDataFolder()
    {
        // Dispose has removed the folder, so Save must recreate it along with the trigger
        // subfolder.
        Assert.False(Directory.Exists(Paths.DataDir));
        Cfg.Save(new SgSettings());
        Assert.True(Directory.Exists(Paths.TriggerDir));
        Assert.True(File.Exists(Paths.SettingsPath));
    }
}
