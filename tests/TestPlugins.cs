using System;
using System.IO;
using OpenTap;

namespace RestApi.Tests
{
    [Display("Test Instrument")]
    public class TestInstrument : Instrument
    {
        public double Frequency { get; set; } = 1e6;
    }

    [Display("Test Settings")]
    public class TestSettings : ComponentSettings<TestSettings>
    {
        public string Text { get; set; } = "a";
        public int Count { get; set; } = 1;
    }

    [Display("Delay Step")]
    public class DelayStep : TestStep
    {
        public int DelayMs { get; set; } = 1;
        public Verdict Result { get; set; } = Verdict.Pass;

        public override void Run()
        {
            TapThread.Sleep(DelayMs);
            UpgradeVerdict(Result);
        }
    }

    [Display("Parent Step")]
    [AllowAnyChild]
    public class ParentStep : TestStep
    {
        public override void Run() => RunChildSteps();
    }

    internal static class TestSetup
    {
        static bool done;

        /// <summary> Starts the run with no settings left by an earlier run. </summary>
        public static void CleanSettings()
        {
            if (done) return;
            done = true;
            if (Directory.Exists(ComponentSettings.SettingsDirectoryRoot))
                Directory.Delete(ComponentSettings.SettingsDirectoryRoot, true);
        }
    }
}
