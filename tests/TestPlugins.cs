/*
 * Defines the OpenTAP plugins the tests load: an instrument, component settings with a unit and a
 * conditional property, and steps that delay, run their children, publish a result table, ask for
 * user input and record a swept value. It also holds a one-time cleanup that clears the settings
 * directory.
 */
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

        [Unit("Hz", true)]
        public double Frequency { get; set; } = 1e6;

        /// <summary>
        /// OnlyForTwo is enabled only while Count is 2 and hidden otherwise, so with the default
        /// Count of 1 it is hidden.
        /// </summary>
        [EnabledIf(nameof(Count), 2, HideIfDisabled = true)]
        public string OnlyForTwo { get; set; } = "two";
    }

    [Display("Delay Step")]
    public class DelayStep : TestStep
    {
        public int DelayMs { get; set; } = 1;
        public Verdict Result { get; set; } = Verdict.Pass;

        public override void Run()
        {
            // Sleeps for DelayMs milliseconds, then raises the verdict to Result, Pass by default.
            TapThread.Sleep(DelayMs);
            UpgradeVerdict(Result);
        }
    }

    [Display("Parent Step")]
    [AllowAnyChild]
    public class ParentStep : TestStep
    {
        /// <summary>
        /// Runs the children and nothing else, so the step itself adds no work to a run.
        /// </summary>
        public override void Run() => RunChildSteps();
    }

    internal static class TestSetup
    {
        /// <summary>
        /// Static, so only the first call in a process deletes the directory; later calls return at
        /// once.
        /// </summary>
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

namespace RestApi.Tests
{
    using System.Collections.Generic;

    [Display("Publish Step")]
    public class PublishStep : TestStep
    {
        public override void Run()
        {
            // Publishes one table named Measurements with a single Voltage column holding 1.5 and
            // 2.5.
            PublishResult(new ResultTable("Measurements", new[] { new ResultColumn("Voltage", new[] { 1.5, 2.5 }) }));
            UpgradeVerdict(Verdict.Pass);
        }
    }

    public class Question
    {
        public string Name { get; set; } = "Question";
        public string Answer { get; set; } = "none";
    }

    [Display("Ask Step")]
    public class AskStep : TestStep
    {
        public string Answer { get; set; }

        public override void Run()
        {
            var question = new Question();
            // Waits up to 20 s for the question to be filled; if nothing changes it, Answer keeps
            // the default "none".
            UserInput.Request(question, TimeSpan.FromSeconds(20));
            Answer = question.Answer;
            UpgradeVerdict(Verdict.Pass);
        }
    }

    [Display("Record Step")]
    public class RecordStep : TestStep
    {
        /// <summary>
        /// Shared by every RecordStep and kept across runs, so a caller must clear it before
        /// counting.
        /// </summary>
        public static readonly List<int> Seen = new List<int>();
        public int Value { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(90);

        public override void Run()
        {
            Seen.Add(Value);
            UpgradeVerdict(Verdict.Pass);
        }
    }
}
