/*
 * Runs a four-test PC benchmark window: a background task reads the hardware, the saved run
 * history and the settings, and then the page is rebuilt from cards that are created once and
 * refilled. ResultSet.From merges the saved runs into one result per test, so the page can show
 * tests that came from different runs. The Probe, Runs and SessionRun properties switch every read
 * between the real PC and built-in demo data, so one set of fill methods serves both views.
 * StartRun hands a runner to a background task, and a 100 ms UI timer polls the runner's snapshots
 * to drive the progress, live chart and score cards. When the run ends, the record joins the
 * history (and is saved for the real PC) and Render rebuilds the result page; while runner is set,
 * Render does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {

    /// <summary>
    /// The whole Benchmark window.
    ///
    /// Page order:
    ///  1. Notices (what is shown, and warnings about how trustworthy the results are).
    ///  2. Overall score and the tests card with its "Run" actions.
    ///  3. The four test score cards (each shows "—" until its test has run).
    ///  4. Charts: this PC next to fixed reference classes.
    ///  5. What would help most (for this computer, for what you use it for).
    ///  6. Details.
    ///  7. Comparison against an earlier run + run history.
    ///  8. Tools.
    /// While tests run, the progress, live chart and "Right now" cards are shown instead.
    /// </summary>
    internal sealed class MainWindow : AppWindow {

        /// <summary>
        /// Set by the constructor; when true, OnShown skips the hardware read and passes OnLoaded
        /// an empty Loaded, which opens the demo view.
        /// </summary>
        readonly bool startDemo;
        /// <summary>
        /// True only when both demo and running were requested; OnLoaded then starts a demo run at
        /// once, and ContentReady waits until the demo runner reports Frozen.
        /// </summary>
        readonly bool captureRunning;
        /// <summary>
        /// Copied into pendingAutoRun by OnLoaded, and only for a real reading, so the demo view
        /// never starts a run by itself.
        /// </summary>
        readonly bool autoRun;

        bool demoView;           // true while the example PC is shown
        /// <summary>
        /// Blocks Render, StartRun and the resize relayout until OnLoaded or ShowDemo has run,
        /// because the cards have nothing to show before then.
        /// </summary>
        bool loaded;
        SystemProbe realProbe;   // null until the background read finishes
        /// <summary>
        /// Demo probe and demo history exist from the start, so the demo view works even when the
        /// real read fails; the demo history lives only in memory and is never written by OnRunDone
        /// or ClearHistory.
        /// </summary>
        SystemProbe demoProbe = DemoData.Probe();
        List<RunRecord> realHistory = new List<RunRecord>();
        List<RunRecord> demoHistory = DemoData.History();
        /// <summary>
        /// Holds the "profile" and "drive" keys; it is written back with History.SaveSettings only
        /// from the real view.
        /// </summary>
        Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// One of "office", "student" or "gaming" after OnLoaded, which replaces any other saved
        /// value with "office"; SetProfile stores whatever key the tests card passes.
        /// </summary>
        string profile = "office";
        /// <summary>
        /// Stays null until a real reading exists; CurrentDrive falls back to the system drive when
        /// this letter no longer matches a drive.
        /// </summary>
        string driveLetter;
        /// <summary>
        /// A history run picked with "Compare" that becomes the baseline for every test it
        /// contains; cleared after a run, on a view switch and when history is cleared.
        /// </summary>
        RunRecord compareWith;

        // Results of this visit only (what THIS run produced).
        RunRecord sessionReal;
        /// <summary>
        /// Demo and real results of this visit are kept apart, so switching views keeps the right
        /// "Finished" or "Stopped" notice for each one.
        /// </summary>
        RunRecord sessionDemo;
        /// <summary>
        /// Message of the last failed run, shown as a red warning by BuildNotices; StartRun resets
        /// it.
        /// </summary>
        string runError;
        /// <summary>
        /// Wall time from StartRun to OnRunDone; used only in the "Finished in" notice.
        /// </summary>
        TimeSpan lastDuration;

        // Run state.
        IBenchRunner runner;
        /// <summary>
        /// A Windows Forms timer, so LiveTick runs on the UI thread and can touch the cards
        /// directly.
        /// </summary>
        readonly System.Windows.Forms.Timer liveTimer;
        /// <summary>
        /// Starts signalled because no run is active. StartRun resets it and the worker sets it in
        /// its finally block, so OnFormClosing can wait for the worker to end.
        /// </summary>
        readonly ManualResetEvent runFinished = new ManualResetEvent(true);
        DateTime runStarted;
        /// <summary>
        /// The sorted test kinds of the current run; UpdateRunning only updates cards and rows for
        /// these.
        /// </summary>
        List<TestKind> runTests = new List<TestKind>();
        /// <summary>
        /// -1 means no live chart has been drawn yet; UpdateRunning redraws whenever the snapshot's
        /// ChartVersion differs from this value.
        /// </summary>
        int chartVersion = -1;
        /// <summary>
        /// The "Right now" text that was last shown, joined with "|"; StartRun empties it so the
        /// first snapshot with any rows refills the card.
        /// </summary>
        string nowKey = "";
        /// <summary>
        /// Makes sure a capture run calls ContentReady only once, at the first tick where the demo
        /// runner is frozen.
        /// </summary>
        bool runningCaptured;
        /// <summary>
        /// While true, Render holds back ContentReady; OnLoaded clears it just before it starts the
        /// automatic run.
        /// </summary>
        bool pendingAutoRun;

        // Header actions.
        readonly FlatButton runAllBtn, stopBtn, copyBtn;

        // Page.
        readonly NoticeCard notice, notice2;
        readonly ScoreCard overall, scSingle, scMulti, scMem, scDisk;
        readonly TestsCard tests;
        readonly ProgressCard progress;
        readonly ChartCard live, cpuChart, diskChart;
        readonly KeyValueCard now, details, compare;
        readonly ItemsCard recs, historyCard;
        readonly ToolsCard tools;

        /// <summary>
        /// Invariant culture, so rounded percentages and chart labels use the same digits and
        /// separators on every locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // Everything the background load brought back.
        sealed class Loaded {
            /// <summary>
            /// A null Probe tells OnLoaded that no real reading exists, which is how OnShown opens
            /// straight into the demo view.
            /// </summary>
            public SystemProbe Probe;
            public List<RunRecord> History = new List<RunRecord>();
            public Dictionary<string, string> Settings = new Dictionary<string, string>();
        }

        /// <summary>
        /// Creates every card once. Render and StartRun later only choose which cards to show and
        /// refill them, so any new card has to be created here.
        /// </summary>
        public MainWindow(bool demo, bool running, bool autoRun)
            : base(MarkStyle.Benchmark) {
            startDemo = demo;
            // A running capture needs the demo: a running capture of the real PC is never started.
            captureRunning = demo && running;
            this.autoRun = autoRun;

            InitialSize = new Size(1260, 860);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText =
                "All tests run on your PC. The storage test writes one 1 GB temporary file and deletes it right after — your own files are never read or changed. " +
                "Results are saved only on this PC (in your local app data folder). No serial numbers or personal data are collected and nothing is sent anywhere; links simply open lanmelio.com in your browser.";

            runAllBtn = AddHeaderButton("Run all tests", "\uE768", ButtonKind.Primary,
                "Run all four tests (F5)", () => { StartRun(Scoring.All); });
            stopBtn = AddHeaderButton("Stop", "\uE71A", ButtonKind.Secondary,
                "Stop the tests (Esc)", StopRun);
            copyBtn = AddHeaderButton("Copy results", "\uE8C8", ButtonKind.Secondary,
                "Copy the results as plain text", CopyResults);
            AddStandardButtons("/apps/benchmark");
            // Hidden until StartRun; StartRun and FinishRun show either this button or the run-all
            // button, never both.
            stopBtn.Visible = false;

            notice = new NoticeCard(T);
            notice2 = new NoticeCard(T);

            overall = new ScoreCard(T, "Overall score");
            // Spans use the same 12-unit row as UpdateSpans, where 12 fills the width and 6 is
            // half of it.
            overall.Span = 3;

            tests = new TestsCard(T);
            // Runs a single test by passing a one-element list; StartRun ignores the click while
            // another run is active.
            tests.RunClicked = k => { StartRun(new[] { k }); };
            tests.StopClicked = StopRun;
            tests.DriveClicked = ShowDriveMenu;
            // SetProfile saves the new profile even during a run, but refreshes the advice only
            // when no run is active.
            tests.ProfileChanged = SetProfile;

            // The four score-overview cards.
            scSingle = new ScoreCard(T, "CPU single-core");
            scMulti = new ScoreCard(T, "CPU multi-core");
            scMem = new ScoreCard(T, "Memory");
            scDisk = new ScoreCard(T, "Storage");

            progress = new ProgressCard(T, "Running tests");
            progress.AddAction("Stop", ButtonKind.Secondary, "\uE71A", StopRun);

            live = new ChartCard(T, "Live");
            live.Span = 8;
            // Only the starting value: each new snapshot chart in UpdateRunning moves YMin to zoom
            // in on the samples.
            live.YMin = 0;
            live.YFormat = "#,0.#";
            live.EmptyText = "Starting…";

            now = new KeyValueCard(T, "Right now");
            now.Span = 4;
            now.AllowTwoColumns = false;

            cpuChart = new ChartCard(T, "Processor compared");
            cpuChart.Kind = ChartKind.Bars;
            cpuChart.TitleNote = "typical PCs · estimates";
            cpuChart.YFormat = "#,0";

            diskChart = new ChartCard(T, "Storage compared (MB/s)");
            diskChart.Kind = ChartKind.Bars;
            diskChart.TitleNote = "typical drives · estimates";
            diskChart.YFormat = "#,0";

            recs = new ItemsCard(T, "What would help most");
            recs.EmptyText = "Run all tests to get advice for this PC.";

            details = new KeyValueCard(T, "Details");

            compare = new KeyValueCard(T, "Before / after");
            compare.AllowTwoColumns = false;

            historyCard = new ItemsCard(T, "History");
            historyCard.TitleNote = "saved on this PC only";

            tools = new ToolsCard(T, this);

            // A live chart that updates every 100 ms.
            liveTimer = new System.Windows.Forms.Timer();
            liveTimer.Interval = 100;
            // The timer starts only in StartRun and is stopped by FinishRun and when the window
            // closes.
            liveTimer.Tick += delegate { LiveTick(); };
        }

        /// <summary>
        /// Can be null in the real view before the background read finishes, so callers check the
        /// probe before using it.
        /// </summary>
        SystemProbe Probe { get { return demoView ? demoProbe : realProbe; } }
        List<RunRecord> Runs { get { return demoView ? demoHistory : realHistory; } }
        RunRecord SessionRun { get { return demoView ? sessionDemo : sessionReal; } }

        /// <summary>The drive the next run will test ("C:" until the PC has been read).</summary>
        string CurrentDrive {
            // Resolution order: saved letter, then the system drive, then "C:". For example, a
            // saved "D:" whose drive was removed makes Find return null and gives the system
            // drive's letter instead.
            get {
                if (demoView) { return "C:"; }
                if (realProbe == null) { return "C:"; }
                DriveEntry d = driveLetter != null ? realProbe.Find(driveLetter) : null;
                if (d == null) { d = realProbe.SystemDrive; }
                return d == null ? "C:" : d.Letter;
            }
        }

        // ---------------------------------------------------------------------
        // loading
        // ---------------------------------------------------------------------

        protected override void OnShown(EventArgs e) {
            // Loading starts once the window is on screen; the demo path calls OnLoaded directly
            // with an empty Loaded.
            base.OnShown(e);
            if (startDemo) {
                OnLoaded(new Loaded());
            } else {
                LoadReal();
            }
        }

        void LoadReal() {
            SetSubtitle("Getting ready…");
            ShowBusy("Getting ready", "Reading the processor, memory and drives…");
            // The delegate first removes temporary files left by earlier storage tests, then reads
            // the hardware, history and settings. Any exception goes to the error delegate, which
            // logs it and offers a retry or the demo.
            RunAsync<Loaded>(delegate {
                Loaded d = new Loaded();
                DiskBench.CleanupLeftovers();
                d.Probe = SystemProbe.Collect();
                d.History = History.Load();
                d.Settings = History.LoadSettings();
                return d;
            }, OnLoaded, delegate (Exception ex) {
                KitProgram.LogError(ex);
                MessageCard card = ShowMessage(Tone.Bad, "Could not read this PC", ex.Message);
                // "Try again" calls LoadReal again, which shows the busy screen and starts a new
                // background read.
                card.AddAction("Try again", ButtonKind.Primary, "\uE72C", LoadReal);
                card.AddAction("Show demo", ButtonKind.Secondary, null, ShowDemo);
            });
        }

        void OnLoaded(Loaded l) {
            // A Loaded with a probe switches to the real view and takes its history and settings;
            // without a probe only demoView is set, and the real fields stay as they were.
            if (l.Probe != null) {
                realProbe = l.Probe;
                realHistory = l.History;
                settings = l.Settings;

                // The saved profile wins; otherwise guess from the hardware.
                string p;
                // Example: with no saved profile, a laptop without a gaming GPU gets "student",
                // and a desktop without one gets "office".
                profile = settings.TryGetValue("profile", out p)
                    ? p
                    : (realProbe.GamingGpu ? "gaming"
                        : (realProbe.Machine.IsLaptop ? "student" : "office"));
                // Protects the fill code from unexpected saved text: any value outside the three
                // known keys becomes "office".
                if (profile != "office" && profile != "student" && profile != "gaming") { profile = "office"; }

                string saved;
                // A saved drive is kept only if the new reading still finds it; otherwise the
                // system drive's letter is used, or null when there is no system drive.
                driveLetter = settings.TryGetValue("drive", out saved) && realProbe.Find(saved) != null
                    ? saved
                    : (realProbe.SystemDrive != null ? realProbe.SystemDrive.Letter : null);

                demoView = false;
            } else {
                demoView = true;    // no real reading this visit
            }

            loaded = true;
            // Cannot be true in the demo view; captureRunning always comes with the demo, so at
            // most one of the two branches below starts a run.
            pendingAutoRun = autoRun && !demoView;
            Render(true);

            // Render has already drawn the results page once; StartRun then switches to the
            // running layout right away.
            if (captureRunning) {
                StartRun(Scoring.All);
            } else if (pendingAutoRun) {
                pendingAutoRun = false;
                StartRun(Scoring.All);
            }
        }

        // ---------------------------------------------------------------------
        // view / render
        // ---------------------------------------------------------------------

        void ShowDemo() {
            // Reached from the notice and from the load error card, so it sets loaded itself:
            // after a failed read, OnLoaded may never have run.
            if (runner != null) { return; }
            demoView = true;
            compareWith = null;
            loaded = true;
            Render(true);
        }

        void BackToReal() {
            if (runner != null) { return; }
            compareWith = null;
            // When the real read never succeeded, this starts loading again instead of switching
            // to an empty real view.
            if (realProbe == null) { LoadReal(); return; }
            demoView = false;
            Render(true);
        }

        /// <summary>
        /// Builds the results page; skipped while a run is active because StartRun and
        /// UpdateRunning own the cards then, and before anything is loaded.
        /// </summary>
        void Render(bool scrollTop) {
            if (runner != null || !loaded) { return; }

            SystemProbe probe = Probe;
            // Each test in the merged set carries its own timestamp, for example SingleWhen, which
            // FillTests and BaselineFor use to tell results from different runs apart.
            ResultSet results = ResultSet.From(Runs);

            SetSubtitle(Subtitle(probe));

            FillTests(results, probe);
            foreach (TestKind k in Scoring.All) { FillScore(k, results); }
            FillOverall(results);

            List<CardBase> cards = new List<CardBase>();

            BuildNotices(results, probe, cards);
            cards.Add(overall);
            cards.Add(tests);
            cards.Add(scSingle);
            cards.Add(scMulti);
            cards.Add(scMem);
            cards.Add(scDisk);

            // Chart cards are added only when there is a matching result, so an untested PC shows
            // no empty charts.
            bool hasCpu = results.Single != null || results.Multi != null;
            if (hasCpu) {
                FillCpuChart(results);
                cards.Add(cpuChart);
            }
            if (results.Disk != null) {
                FillDiskChart(results);
                cards.Add(diskChart);
            }

            recs.SetItems(Advice.Build(this, results, probe, profile));
            cards.Add(recs);

            // Details are built only from existing results; an empty set leaves the card off the
            // page.
            if (!results.IsEmpty) {
                FillDetails(results, probe);
                cards.Add(details);
            }

            // Both cards are filled before UpdateSpans runs, because whether compare and history
            // share a row depends on compare having rows.
            bool wantsCompare = FillCompare(results);
            bool wantsHistory = FillHistory();
            if (wantsCompare) { cards.Add(compare); }
            if (wantsHistory) { cards.Add(historyCard); }
            cards.Add(tools);

            UpdateSpans();
            ShowCards(scrollTop, cards.ToArray());
            copyBtn.Enabled = !results.IsEmpty;

            // When a run starts right after this render, readiness is signalled from the run
            // instead: by LiveTick for a capture run, and by the Render after an automatic run
            // ends.
            if (!captureRunning && !pendingAutoRun) { ContentReady(); }
        }

        /// <summary>Computer line for the subtitle.</summary>
        string Subtitle(SystemProbe p) {
            // Without machine data the subtitle is only "demo" or empty; otherwise it joins name,
            // short CPU name, memory size and the demo tag with " · ".
            if (p == null || p.Machine == null) { return demoView ? "demo" : ""; }
            List<string> parts = new List<string>();
            parts.Add(p.Machine.DisplayName);
            if (p.Machine.CpuName != null) { parts.Add(ShortCpu(p.Machine.CpuName)); }
            if (p.RamBytes > 0) { parts.Add(Fmt.Memory(p.RamBytes)); }
            if (demoView) { parts.Add("demo"); }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Cuts off the integrated-graphics suffix and the " @ " clock part. For example, "Some CPU
        /// @ 2.60GHz" becomes "Some CPU". Both searches require a match after position 0, so a name
        /// that starts with a marker stays as it is.
        /// </summary>
        static string ShortCpu(string name) {
            if (name == null) { return null; }
            string s = name;
            int with = s.IndexOf(" with Radeon", StringComparison.OrdinalIgnoreCase);
            if (with > 0) { s = s.Substring(0, with); }
            int at = s.IndexOf(" @ ", StringComparison.Ordinal);
            if (at > 0) { s = s.Substring(0, at); }
            return s.Trim();
        }

        // ---------------------------------------------------------------------
        // page content
        // ---------------------------------------------------------------------

        void BuildNotices(ResultSet s, SystemProbe p, List<CardBase> cards) {
            // The first notice takes exactly one case in order: demo, no results, stopped,
            // finished this visit, then saved results. A session that produced nothing and wasn't
            // stopped gets no first notice.
            RunRecord session = SessionRun;
            bool any = false;

            if (demoView) {
                notice.Set(Tone.Info, "Demo data — example results of a thin laptop (Ryzen 5 5500U, one 8 GB memory module, NVMe SSD). Nothing on this page was measured on your PC.",
                    "Back to my PC", BackToReal);
                any = true;
            } else if (s.IsEmpty) {
                notice.Set(Tone.Info, "Ready when you are. The four tests take about a minute (longer with a hard drive) — close other apps for steady results. The storage test writes a 1 GB temporary file and deletes it; your files are never touched.",
                    "Show demo", ShowDemo);
                any = true;
            } else if (session != null && session.Stopped) {
                notice.Set(Tone.Warn, "Stopped — scores are shown for the tests that finished.");
                any = true;
            } else if (session != null && !session.IsEmpty) {
                notice.Set(Tone.Good, "Finished in " + FormatTime(lastDuration.TotalSeconds) + ". Results are saved on this PC, so you can compare them after an upgrade.");
                any = true;
            } else if (session == null) {
                notice.Set(Tone.Info, "Showing your saved results from " + F.Date(s.Newest) + ". Run the tests again to see what changed — for example after an upgrade.",
                    "Show demo", ShowDemo);
                any = true;
            }
            if (any) { cards.Add(notice); }

            // Warnings about how trustworthy this run is.
            List<string> warnings = new List<string>();
            // All warnings share one card and one tone; the tone starts at Warn and becomes Bad
            // only after a run error.
            Tone level = Tone.Warn;
            if (!demoView && runError != null) { warnings.Add("The test stopped with an error: " + runError); level = Tone.Bad; }
            if (!demoView && p != null && p.Machine != null && p.Machine.IsVirtualMachine) {
                warnings.Add("This is a virtual machine: scores show the share of the host's hardware it gets, not the host itself.");
            }
            CpuResult firstCpu = s.Multi != null ? s.Multi : s.Single;
            // The larger of the two CPU tests' background loads, with a missing value counted as
            // 0. For example, 5% single and 14% multi give 14, which reaches the 12% limit and
            // adds the warning.
            double noise = Math.Max(s.Single != null && s.Single.BackgroundPct.HasValue ? s.Single.BackgroundPct.Value : 0,
                                   s.Multi != null && s.Multi.BackgroundPct.HasValue ? s.Multi.BackgroundPct.Value : 0);
            if (firstCpu != null && noise >= 12) {
                warnings.Add("Other programs were using about " + Math.Round(noise).ToString("0", C) + "% of the processor when the CPU tests started, so CPU scores may be lower than this PC can do. Close them and run again for the best result.");
            }
            if (!demoView && p != null && p.OnBattery) {
                warnings.Add("Running on battery — Windows may hold the processor back. Plug in for full speed.");
            }
            // Prefers this visit's skip note when this run has no disk result; otherwise the
            // merged note is used only when no saved run has a disk result either.
            string skipped = session != null && session.Disk == null && session.DiskNote != null ? session.DiskNote
                : (s.Disk == null ? s.DiskNote : null);
            if (skipped != null) { warnings.Add("Storage test skipped: " + skipped); }

            if (warnings.Count > 0) {
                notice2.Set(level, string.Join(" ", warnings.ToArray()));
                cards.Add(notice2);
            }
        }

        /// <summary>
        /// Sets each row from its result or, when untested, from a short description, then resets
        /// the row states; only the storage row can end up Skipped.
        /// </summary>
        void FillTests(ResultSet s, SystemProbe p) {
            tests.SetProfile(profile);
            tests.SetDrive(CurrentDrive);

            // The newest timestamp across all tests; Older tags every row whose test was measured
            // on an earlier day.
            DateTime when = s.Newest;   // rows from an older day get a "from <date>" tag

            // CPU single-core
            if (s.Single != null) {
                Tone tone; string verdict = Scoring.Verdict(TestKind.CpuSingle, s.Single.Score, out tone);
                tests.SetRow(TestKind.CpuSingle,
                    CpuDetail(s.Single, false) + Older(s.SingleWhen, when), F.Score(s.Single.Score), verdict, tone, true);
            } else {
                tests.SetRow(TestKind.CpuSingle,
                    "One thread · integer, floating-point, sorting and compression work · about 15 s", null, null, Tone.Neutral, false);
            }

            // CPU multi-core
            if (s.Multi != null) {
                Tone tone; string verdict = Scoring.Verdict(TestKind.CpuMulti, s.Multi.Score, out tone);
                tests.SetRow(TestKind.CpuMulti,
                    CpuDetail(s.Multi, true) + Older(s.MultiWhen, when), F.Score(s.Multi.Score), verdict, tone, true);
            } else {
                // Prefers the probe's thread count and falls back to Environment.ProcessorCount
                // when the probe has none or reports 0.
                int n = p != null && p.Machine != null && p.Machine.CpuThreads > 0 ? p.Machine.CpuThreads : Environment.ProcessorCount;
                tests.SetRow(TestKind.CpuMulti, n + " threads, one per logical processor · watches for slowdowns · about 17 s");
            }

            // Memory
            if (s.Mem != null) {
                Tone tone; string verdict = Scoring.Verdict(TestKind.Memory, s.Mem.Score, out tone);
                tests.SetRow(TestKind.Memory,
                    "Read " + F.GBs(s.Mem.ReadGBs) + " · copy " + F.GBs(s.Mem.CopyGBs) + " · latency " + F.N1(s.Mem.LatencyNs) + " ns" + Older(s.MemWhen, when),
                    F.Score(s.Mem.Score), verdict, tone, true);
            } else {
                tests.SetRow(TestKind.Memory, "Read and copy bandwidth, random-access latency · about 9 s");
            }

            // Storage
            DriveEntry drive = p != null ? p.Find(CurrentDrive) : null;
            string driveText = (drive != null ? drive.Letter + " · " + drive.KindText : CurrentDrive);
            if (s.Disk != null) {
                DiskResult d = s.Disk;
                Tone tone; string verdict = Scoring.Verdict(TestKind.Storage, d.Score, out tone);
                string detail = d.Drive + " · " + (d.KindText != null ? d.KindText : "drive")
                    + " · read " + F.MBs(d.SeqReadMBs) + " · write " + F.MBs(d.SeqWriteMBs)
                    + " · 4K " + F.Kilo(d.RndReadIops) + " / " + F.Kilo(d.RndWriteIops) + " IOPS"
                    + Older(s.DiskWhen, when);
                // The result shown may be from a drive other than the one now selected, so the row
                // also names the drive the next run will test.
                if (!string.Equals(d.Drive, CurrentDrive, StringComparison.OrdinalIgnoreCase)) {
                    detail += " · next run tests " + CurrentDrive;
                }
                tests.SetRow(TestKind.Storage, detail, F.Score(d.Score), verdict, tone, true);
                tests.SetState(TestKind.Storage, TestState.Pending);
            } else if (s.DiskNote != null && SessionRun != null && SessionRun.DiskNote != null) {
                tests.SetRow(TestKind.Storage, SessionRun.DiskNote, null, null, Tone.Warn, false);
                tests.SetState(TestKind.Storage, TestState.Skipped);
            } else {
                tests.SetRow(TestKind.Storage,
                    driveText + " · sequential and 4K random speed with a 1 GB temporary file (deleted afterwards) · about 20 s");
                tests.SetState(TestKind.Storage, TestState.Pending);
            }

            // Storage has its state set in the branches above; the other three rows are reset to
            // Pending here.
            foreach (TestKind k in new[] { TestKind.CpuSingle, TestKind.CpuMulti, TestKind.Memory }) { tests.SetState(k, TestState.Pending); }
        }

        /// <summary>
        /// Compares calendar dates only: a result from earlier the same day gets no tag, while one
        /// from yesterday gets " · from" plus its date.
        /// </summary>
        static string Older(DateTime when, DateTime newest) {
            return when.Date == newest.Date ? "" : " · from " + F.Date(when);
        }

        /// <summary>
        /// For multi-core, a DropPct of 10.4 gives "slowed down 10% under load", and 3 gives
        /// "steady speed" with the change written as -3%. For single-core, the spread is floored at
        /// 0.1, so a spread of 0 shows "runs within 0.1%".
        /// </summary>
        static string CpuDetail(CpuResult r, bool multi) {
            List<string> parts = new List<string>();
            parts.Add((multi ? r.Threads + " threads · " : "") + "median of " + r.Runs.Length + " runs");
            if (r.ClockMhz.HasValue) { parts.Add(F.Ghz(r.ClockMhz.Value) + " effective"); }
            if (multi) {
                parts.Add(r.DropPct >= 8 ? "slowed down " + Math.Round(r.DropPct).ToString("0", C) + "% under load" : "steady speed (" + F.Change(-r.DropPct) + ")");
            } else {
                parts.Add("runs within " + Math.Max(0.1, r.SpreadPct).ToString("0.0", C) + "%");
            }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Any kind other than the three CPU and memory kinds maps to the storage card.
        /// </summary>
        ScoreCard CardFor(TestKind k) {
            switch (k) {
                case TestKind.CpuSingle: return scSingle;
                case TestKind.CpuMulti: return scMulti;
                case TestKind.Memory: return scMem;
                default: return scDisk;
            }
        }

        /// <summary>
        /// Null means the merged set has no result for that test; the default branch covers
        /// storage.
        /// </summary>
        static double? ScoreOf(TestKind k, ResultSet s) {
            switch (k) {
                case TestKind.CpuSingle: return s.Single == null ? null : s.Single.Score;
                case TestKind.CpuMulti: return s.Multi == null ? null : s.Multi.Score;
                case TestKind.Memory: return s.Mem == null ? null : s.Mem.Score;
                default: return s.Disk == null ? null : s.Disk.Score;
            }
        }

        // The verdict for one test, derived from the score itself (a partial run — "Run single-core
        // only" — has no multi-core score, so its card shows a dash with a hint instead). Verdicts are
        // always attached to the headline number, so each card's ring, number and wording line up.
        void FillScore(TestKind k, ResultSet s) {
            ScoreCard card = CardFor(k);
            double? score = ScoreOf(k, s);
            if (score == null) {
                // Uses the same skip rule as FillTests, so the card and the test row agree on
                // whether storage was skipped.
                if (k == TestKind.Storage && s.DiskNote != null && SessionRun != null && SessionRun.DiskNote != null) {
                    card.Set(null, "—", "Skipped", Tone.Warn, "The storage test could not run — see the note above.");
                } else {
                    card.Set(null, "—", "Not tested", Tone.Neutral, "Run this test to see the score.");
                }
                return;
            }

            Tone tone;
            string verdict = Scoring.Verdict(k, score.Value, out tone);

            string detail;
            switch (k) {
                case TestKind.CpuSingle:
                    detail = s.Single.ClockMhz.HasValue ? "1 thread · " + F.Ghz(s.Single.ClockMhz.Value) + " effective" : "1 thread";
                    break;
                case TestKind.CpuMulti:
                    // Uses the same 8% limit as CpuDetail and the sustained-load row in the
                    // details.
                    detail = s.Multi.Threads + " threads · " + (s.Multi.DropPct < 8 ? "steady under load" : "slowed " + Math.Round(s.Multi.DropPct).ToString("0", C) + "% under load");
                    break;
                case TestKind.Memory:
                    detail = F.GBs(s.Mem.ReadGBs) + " read · " + Math.Round(s.Mem.LatencyNs).ToString("0", C) + " ns latency";
                    break;
                default:
                    detail = s.Disk.Drive + " " + (s.Disk.KindText ?? "drive") + " · " + F.N0(s.Disk.SeqReadMBs) + " MB/s read";
                    break;
            }

            // The card's detail holds two lines: the measurement summary, then the comparison text
            // from Scoring.Compare.
            card.Set(Scoring.Ring(score.Value), F.Score(score.Value), verdict, tone,
                detail + "\n" + Scoring.Compare(k, score.Value));
        }

        /// <summary>
        /// Scoring.Overall may give a score from an incomplete set; the verdict then gets " ·
        /// partial" and the note says that not all tests have run.
        /// </summary>
        void FillOverall(ResultSet s) {
            double? score = Scoring.Overall(s);
            if (score == null) {
                overall.Set(null, "—", "Not tested yet", Tone.Neutral,
                    "Run all tests to get the overall score. " + Scoring.ReferenceShort + ".");
                return;
            }
            Tone tone;
            string verdict = Scoring.Verdict(null, score.Value, out tone);
            overall.Set(Scoring.Ring(score.Value), F.Score(score.Value),
                s.HasAll ? verdict : verdict + " · partial", tone,
                (s.HasAll ? "" : "Not all tests have run yet. ") + Scoring.ReferenceShort + ".");
        }

        void FillCpuChart(ResultSet s) {
            // The first category is this PC, followed by the reference classes; NaN is put in
            // place of an unmeasured CPU score, so both series stay the same length as cats.
            List<string> cats = new List<string> { "This PC" };
            List<double> single = new List<double> { s.Single != null ? s.Single.Score : double.NaN };
            List<double> multi = new List<double> { s.Multi != null ? s.Multi.Score : double.NaN };
            foreach (var rc in Scoring.CpuClasses) {
                cats.Add(rc.Short); single.Add(rc.A); multi.Add(rc.B);
            }
            cpuChart.SetData(new[] {
                new ChartSeries("Single-core", Palette.Indigo, single),
                new ChartSeries("Multi-core", Palette.Green, multi)
            }, cats);
        }

        void FillDiskChart(ResultSet s) {
            List<string> cats = new List<string> { "This drive" };
            // Called only when s.Disk is set, so this PC's read and write values always exist
            // here.
            List<double> read = new List<double> { s.Disk.SeqReadMBs };
            List<double> write = new List<double> { s.Disk.SeqWriteMBs };
            foreach (var rc in Scoring.DiskClasses) {
                cats.Add(rc.Short); read.Add(rc.A); write.Add(rc.B);
            }
            diskChart.SetData(new[] {
                new ChartSeries("Sequential read", Palette.Sky, read),
                new ChartSeries("Sequential write", Palette.Amber, write)
            }, cats);
        }

        void FillDetails(ResultSet s, SystemProbe p) {
            details.Clear();
            details.TitleNote = "tested " + F.DateTimeShort(s.Newest);
            MachineInfo m = p != null ? p.Machine : null;
            if (m != null && m.CpuName != null) {
                details.Add("Processor", ShortCpu(m.CpuName) + " · " + m.CpuCores + " cores / " + m.CpuThreads + " threads");
            }
            if (s.Single != null) {
                // The spread is floored at 0.1% here as well, matching the test row.
                details.Add("Single-core", F.Score(s.Single.Score) + " · median of " + s.Single.Runs.Length + " runs, spread " + Math.Max(0.1, s.Single.SpreadPct).ToString("0.0", C) + "%");
                details.Add("Clock (1 thread)", Clock(s.Single));
            }
            if (s.Multi != null) {
                details.Add("Multi-core", F.Score(s.Multi.Score) + " · " + s.Multi.Threads + " threads · median of " + s.Multi.Runs.Length + " runs");
                details.Add("Clock (all threads)", Clock(s.Multi));
                string sustain = F.Change(-s.Multi.DropPct) + " speed from first to last runs";
                if (s.Multi.ClockDropPct.HasValue) { sustain += ", clock " + F.Change(-s.Multi.ClockDropPct.Value); }
                // Tone turns Warn at a drop of 8% or more, the same limit the cards use.
                details.Add("Under sustained load", sustain, s.Multi.DropPct >= 8 ? Tone.Warn : Tone.Good);
            }
            // Takes the single-core background load first, while BuildNotices takes the larger of
            // both CPU tests, so the two numbers can differ.
            CpuResult cpu = s.Single != null ? s.Single : s.Multi;
            if (cpu != null && cpu.BackgroundPct.HasValue) {
                details.Add("Other programs", "about " + Math.Round(cpu.BackgroundPct.Value).ToString("0", C) + "% CPU load before the test", cpu.BackgroundPct.Value >= 12 ? Tone.Warn : Tone.Neutral);
            }
            if (s.Mem != null) {
                details.Add("Memory bandwidth", "read " + F.GBs(s.Mem.ReadGBs) + " · copy " + F.GBs(s.Mem.CopyGBs) + " (" + s.Mem.Threads + " threads)");
                details.Add("Memory latency", F.N1(s.Mem.LatencyNs) + " ns (random reads, 256 MB)");
            }
            if (p != null && p.RamBytes > 0) {
                string ram = Fmt.Memory(p.RamBytes);
                // Example: type "DDR4" running at 3200 adds " DDR4-3200"; a speed of 0 adds the
                // type alone.
                if (p.RamType != null) { ram += " " + p.RamType + (p.RamRunningSpeed > 0 ? "-" + p.RamRunningSpeed : ""); }
                if (p.Ram.Count > 0) {
                    // Slots are shown only when the count is known and at least the number of
                    // modules; for example, 1 module and 2 slots give "1 module in 2 slots".
                    ram += " · " + p.Ram.Count + (p.Ram.Count == 1 ? " module" : " modules")
                         + (p.RamSlots >= p.Ram.Count && p.RamSlots > 0 ? " in " + p.RamSlots + " slots" : "");
                }
                // SingleChannel is three-valued: true warns, false says dual channel, and null
                // adds nothing.
                if (p.SingleChannel == true) { ram += " · single channel"; } else if (p.SingleChannel == false) { ram += " · dual channel"; }
                details.Add("Installed memory", ram, p.SingleChannel == true ? Tone.Warn : Tone.Neutral);
            }
            if (s.Disk != null) {
                DiskResult d = s.Disk;
                string drive = d.Drive + " · " + (d.KindText ?? "drive");
                if (d.Model != null) { drive += " · " + d.Model; }
                if (d.DiskBytes > 0) { drive += " · " + Fmt.Bytes(d.DiskBytes); }
                details.Add("Drive tested", drive);
                details.Add("Sequential read / write", F.N0(d.SeqReadMBs) + " / " + F.N0(d.SeqWriteMBs) + " MB/s (1 MB blocks, 8 in flight)");
                // Converts IOPS to throughput with 4096-byte blocks: 10,000 IOPS × 4096 / 1e6
                // gives 40.96 MB/s.
                details.Add("4K random read", F.Iops(d.RndReadIops) + " · " + F.MBs(d.RndReadIops * 4096.0 / 1e6) + " (one at a time)");
                details.Add("4K random write", F.Iops(d.RndWriteIops) + " · " + F.MBs(d.RndWriteIops * 4096.0 / 1e6) + " (one at a time, write-through)");
            }
            details.Add("Scale", Scoring.ReferenceShort);
        }

        static string Clock(CpuResult r) {
            if (!r.ClockMhz.HasValue) { return "not reported by Windows"; }
            string s = F.Ghz(r.ClockMhz.Value);
            // The share of the base clock is added only when both the percentage and the base
            // clock are known.
            if (r.PerfPct.HasValue && r.BaseMhz.HasValue) { s += " (" + Math.Round(r.PerfPct.Value).ToString("0", C) + "% of the " + F.Ghz(r.BaseMhz.Value) + " base clock)"; }
            return s;
        }

        // ---------------------------------------------------------------------
        // comparison
        // ---------------------------------------------------------------------

        static bool Has(RunRecord r, TestKind k) {
            // True when the run contains a result for that test; runs keep only the tests that
            // were actually run.
            switch (k) {
                case TestKind.CpuSingle: return r.Single != null;
                case TestKind.CpuMulti: return r.Multi != null;
                case TestKind.Memory: return r.Mem != null;
                default: return r.Disk != null;
            }
        }

        static DateTime WhenOf(ResultSet s, TestKind k) {
            // The timestamp of the run that the merged set's result for this test came from.
            switch (k) {
                case TestKind.CpuSingle: return s.SingleWhen;
                case TestKind.CpuMulti: return s.MultiWhen;
                case TestKind.Memory: return s.MemWhen;
                default: return s.DiskWhen;
            }
        }

        /// <summary>The earlier run to compare a test against: the chosen one, else the newest earlier run that has it.</summary>
        RunRecord BaselineFor(ResultSet s, TestKind k) {
            // The chosen run is used only if it has this test and is not the run the current
            // result came from (same When); otherwise that test gets no baseline.
            if (compareWith != null) {
                return (Has(compareWith, k) && compareWith.When != WhenOf(s, k)) ? compareWith : null;
            }
            DateTime cur = WhenOf(s, k);
            // Otherwise the newest run that is strictly older than the current result and contains
            // this test; null when there is none.
            return Runs.Where(delegate (RunRecord r) { return r.When < cur && Has(r, k); })
                       .OrderByDescending(delegate (RunRecord r) { return r.When; }).FirstOrDefault();
        }

        /// <summary>Old run vs current, per test. Only increases and decreases of the same test are shown.</summary>
        bool FillCompare(ResultSet s) {
            // Returns false when no test has a baseline, and Render then leaves the card off the
            // page.
            compare.Clear();

            // Each test takes its own earlier run (runs save whatever tests were run).
            Dictionary<TestKind, RunRecord> bases = new Dictionary<TestKind, RunRecord>();
            foreach (TestKind k in Scoring.All) {
                if (ScoreOf(k, s) != null) {
                    RunRecord b = BaselineFor(s, k);
                    if (b != null) { bases[k] = b; }
                }
            }
            if (bases.Count == 0) { return false; }

            // The title names one date only when every baseline comes from the same run time.
            var dates = bases.Values.Select(delegate (RunRecord r) { return r.When; }).Distinct().ToList();
            compare.TitleNote = dates.Count == 1 ? "vs. " + F.Date(dates[0]) : "vs. earlier results";

            // Same blend as the overall score, but from what each run actually had.
            if (s.HasAll && bases.Count == 4) {
                double? was = Scoring.Overall(bases[TestKind.CpuSingle].Single, bases[TestKind.CpuMulti].Multi, bases[TestKind.Memory].Mem, bases[TestKind.Storage].Disk);
                double? now = Scoring.Overall(s);
                if (was != null && now != null) { AddChange("Overall", was.Value, now.Value, F.Score); }
            }

            RunRecord baseline;
            // A baseline exists only for tests with a current score, so s.Single and the other
            // current results are never null inside these branches.
            if (bases.TryGetValue(TestKind.CpuSingle, out baseline)) { AddChange("CPU single-core", baseline.Single.Score, s.Single.Score, F.Score); }
            if (bases.TryGetValue(TestKind.CpuMulti, out baseline)) { AddChange("CPU multi-core", baseline.Multi.Score, s.Multi.Score, F.Score); }
            if (bases.TryGetValue(TestKind.Memory, out baseline)) { AddChange("Memory", baseline.Mem.Score, s.Mem.Score, F.Score); AddChange("Memory read", baseline.Mem.ReadGBs, s.Mem.ReadGBs, F.GBs); }
            if (bases.TryGetValue(TestKind.Storage, out baseline)) {
                var disk = baseline.Disk;
                // Example: a baseline on C: and a current result on D: give the label "Storage (C:
                // → D:)".
                string label = string.Equals(disk.Drive, s.Disk.Drive, StringComparison.OrdinalIgnoreCase)
                    ? "Storage (" + s.Disk.Drive + ")" : "Storage (" + disk.Drive + " → " + s.Disk.Drive + ")";
                AddChange(label, disk.Score, s.Disk.Score, F.Score);
                AddChange("Sequential read", disk.SeqReadMBs, s.Disk.SeqReadMBs, F.MBs);
                AddChange("4K random read", disk.RndReadIops, s.Disk.RndReadIops, v => F.Kilo(v) + " IOPS");
            }
            return true;
        }

        /// <summary>One "Before / after" row with a percentage, coloured by improvement or decline. Small changes are shown neutral.</summary>
        void AddChange(string label, double before, double after, Func<double, string> fmt) {
            // Example: 1000 then 1080 gives +8%, which is Good; 1000 then 980 gives -2%, which
            // stays Neutral. A baseline of 0 or less counts as 0% change.
            double pct = before > 0 ? (after / before - 1) * 100 : 0;
            Tone tone = pct >= 3 ? Tone.Good : (pct <= -3 ? Tone.Bad : Tone.Neutral);
            compare.Add(label, fmt(before) + "  →  " + fmt(after) + "   (" + F.Change(pct) + ")", tone);
        }

        /// <summary>Run history: the newest 8 runs, a note about older ones and a "Clear history" row.</summary>
        bool FillHistory() {
            // Newest first, so runs[0] is the latest run and gets the "Latest" chip.
            var runs = Runs.OrderByDescending(delegate (RunRecord r) { return r.When; }).ToList();
            if (runs.Count == 0) { return false; }

            List<Item> items = new List<Item>();
            RunRecord latest = runs[0];
            // Only the newest 8 runs get rows; the rest are summed up in one row below.
            foreach (RunRecord r in runs.Take(8)) {
                Item item = new Item(Tone.Info, F.DateTimeShort(r.When), What(r)) { Glyph = "\uE9D2" };
                if (r.Overall != null) { item.Value = F.Score(r.Overall.Value); }
                // The latest run never shows "Compared", even when it is the chosen run, because
                // the first chip check wins.
                if (object.ReferenceEquals(r, latest)) { item.Chip("Latest", Tone.Good); }
                else if (object.ReferenceEquals(r, compareWith)) { item.Chip("Compared", Tone.Info); }
                if (r.Single != null || r.Multi != null) {
                    item.Chip("CPU " + (r.Single != null ? F.Score(r.Single.Score) : "—") + " / " + (r.Multi != null ? F.Score(r.Multi.Score) : "—"), Tone.Neutral);
                }
                if (r.Mem != null) { item.Chip("Memory " + F.Score(r.Mem.Score), Tone.Neutral); }
                if (r.Disk != null) { item.Chip(r.Disk.Drive + " " + F.Score(r.Disk.Score), Tone.Neutral); }
                // The latest row has no action; the chosen baseline offers Reset and every other
                // row offers Compare. Each loop pass has its own r, so each delegate keeps its own
                // row's run.
                if (!object.ReferenceEquals(r, latest)) {
                    if (object.ReferenceEquals(r, compareWith)) {
                        item.WithAction("Reset", "\uE711", delegate () { compareWith = null; Render(false); });
                    } else {
                        item.WithAction("Compare", "\uE9D2", delegate () { compareWith = r; Render(false); });
                    }
                }
                items.Add(item);
            }

            if (runs.Count > 8) {
                items.Add(new Item(Tone.Neutral, "+ " + (runs.Count - 8) + " older runs", "Up to 60 runs are kept on this PC.") { Glyph = "\uE823" });
            }

            Item clear = new Item(Tone.Neutral, "Clear history", "Deletes the saved results on this PC.");
            clear.Glyph = "\uE711";
            items.Add(clear.WithAction("Clear", null, ClearHistory));
            historyCard.SetItems(items);
            return true;
        }

        /// <summary>
        /// Example: a run with single-core and memory gives "Single-core, memory"; a run with only
        /// memory gives "Memory only".
        /// </summary>
        static string What(RunRecord r) {
            List<string> parts = new List<string>();
            if (r.Single != null) { parts.Add("single-core"); }
            if (r.Multi != null) { parts.Add("multi-core"); }
            if (r.Mem != null) { parts.Add("memory"); }
            if (r.Disk != null) { parts.Add("storage"); }
            string text = r.HasAll ? "All tests" : (parts.Count == 1 ? Cap(parts[0]) + " only" : Cap(string.Join(", ", parts.ToArray())));
            if (r.Disk != null) { text += " · " + r.Disk.Drive + " " + (r.Disk.KindText ?? ""); }
            if (r.Stopped) { text += " · stopped early"; }
            return text;
        }

        /// <summary>
        /// Upper-cases only the first character; null and empty strings are returned unchanged.
        /// </summary>
        static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>
        /// Ignored during a run, because the running worker will still add its record to this
        /// history.
        /// </summary>
        void ClearHistory() {
            if (runner != null) { return; }

            // The confirmation dialog is skipped when the program runs in the background or
            // captures screens, so those modes never block on a dialog.
            if (!KitProgram.Background && KitProgram.CaptureDir == null) {
                var r = MessageBox.Show(this, "Delete all " + Runs.Count + " saved results" + (demoView ? " of the demo" : " on this PC") + "? This can't be undone.",
                    AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) { return; }
            }

            // Clears only the list of the current view; the demo history is never saved, while the
            // real one is written to disk below.
            Runs.Clear();
            compareWith = null;
            if (demoView) {
                sessionDemo = null;
            } else {
                sessionReal = null;
                History.Save(realHistory);
            }
            Render(true);
        }

        // ---------------------------------------------------------------------
        // run
        // ---------------------------------------------------------------------

        void StartRun(IList<TestKind> which) {
            // Ignored while a run is active or before loading; F5, the header button and the
            // per-test buttons all go through this check.
            if (runner != null || !loaded) { return; }

            // Removes duplicates and sorts by the enum value, so the run order does not depend on
            // the order the caller passed. kinds[0] is then the first test in that order.
            List<TestKind> kinds = which.Distinct().OrderBy(delegate (TestKind k) { return (int)k; }).ToList();
            if (demoView) {
                // The demo runner freezes at its capture point only in capture mode; -1 lets it
                // run to the end.
                runner = new DemoRunner(kinds, DemoData.Current(), captureRunning ? DemoRunner.MultiFreezePoint : -1);
            } else {
                // A drive is passed only when storage is part of the run, using the selected drive
                // or, if it is gone, the system drive.
                DriveEntry disk = kinds.Contains(TestKind.Storage) ? (realProbe.Find(CurrentDrive) ?? realProbe.SystemDrive) : null;
                runner = new BenchRunner(kinds, realProbe, disk);
            }

            // Resets per-run state so that the chart, the "Right now" card and the capture check
            // start fresh for this runner.
            runTests = kinds;
            runError = null;
            chartVersion = -1;
            nowKey = "";
            runningCaptured = false;
            runStarted = DateTime.UtcNow;

            // FillTests resets all rows first; the loop then marks the tests of this run as
            // waiting and repaints the others from saved results.
            ResultSet s = ResultSet.From(Runs);
            FillTests(s, Probe);
            foreach (TestKind k in Scoring.All) {
                tests.SetState(k, TestState.Pending);
                if (kinds.Contains(k)) {
                    CardFor(k).Set(null, "—", "Waiting", Tone.Neutral, "Starts after the current test.");
                    tests.SetRow(k, "Waiting…");
                } else {
                    FillScore(k, s);
                }
            }

            tests.SetBusy(true);
            runAllBtn.Visible = false;
            stopBtn.Visible = true;
            stopBtn.Enabled = true;
            copyBtn.Enabled = false;
            Header.LayoutButtons();

            // Example: a memory and storage run gives "Running", memory's title and "and more";
            // all four tests give "Running all tests".
            progress.Title = kinds.Count == 4 ? "Running all tests" : "Running " + Scoring.KindTitle(kinds[0]) + (kinds.Count > 1 ? " and more" : "");
            progress.TitleNote = "about " + FormatTime(BenchRunner.PlannedTotal(kinds)) + " in total";
            progress.Set("Getting ready", "Checking what else is using the processor…", 0, Tone.Info);

            live.Title = "Live";
            live.SetData(null, null);
            live.SetLines(null);
            now.Clear();
            now.Add("Test", "Getting ready");
            overall.Set(null, "…", "Testing", Tone.Info, "The overall score appears when the tests finish. " + Scoring.ReferenceShort + ".");

            UpdateSpans();
            // The running layout; cards not in this list stay hidden until Render rebuilds the
            // results page.
            ShowCards(true, progress, live, now, overall, tests, scSingle, scMulti, scMem, scDisk, tools);

            liveTimer.Start();
            // The callbacks get this runner, so they can ignore a finished run whose runner is no
            // longer the current one.
            IBenchRunner r = runner;
            runFinished.Reset();
            // The finally block signals runFinished even when Run throws, so OnFormClosing's wait
            // ends at once instead of timing out.
            RunAsync(delegate {
                try { return r.Run(); }
                finally { runFinished.Set(); }
            }, delegate (RunRecord rec) { OnRunDone(r, rec); }, delegate (Exception ex) { OnRunFailed(r, ex); }, true);
        }

        /// <summary>
        /// Only asks the runner to stop: runner stays set until OnRunDone or OnRunFailed, and
        /// Stopping blocks a second request.
        /// </summary>
        void StopRun() {
            if (runner == null || runner.Stopping) { return; }
            runner.Stop();
            stopBtn.Enabled = false;
            // UpdateRunning stops writing the progress card while the runner is stopping, so this
            // text stays until the run ends.
            progress.Set("Stopping…", "Finishing the current step and deleting the temporary file", runner.Snapshot().Fraction, Tone.Warn);
        }

        void LiveTick() {
            if (runner == null) { return; }

            LiveState s = runner.Snapshot();
            UpdateRunning(s);

            // In capture mode, readiness is signalled once the demo runner has reached its freeze
            // point, so the capture shows a run in progress.
            if (captureRunning && !runningCaptured) {
                DemoRunner demo = runner as DemoRunner;
                if (demo != null && demo.Frozen) {
                    runningCaptured = true;
                    ContentReady();
                }
            }
        }

        /// <summary>
        /// Runs on every timer tick. Each part compares against what it last drew (card Tag,
        /// chartVersion, nowKey) to avoid needless relayouts.
        /// </summary>
        void UpdateRunning(LiveState s) {
            // Progress card
            if (!runner.Stopping) {
                // Example: 60 s planned and 45 s elapsed give "about 15 s left"; from 98% onward
                // the note reads "finishing…".
                double left = Math.Max(0, s.PlannedSec - s.ElapsedSec);
                progress.TitleNote = s.Fraction < 0.98 ? "about " + FormatTime(left) + " left" : "finishing…";
                progress.Set(s.Status, s.Detail, s.Fraction, Tone.Info);
            }

            // Status card statuses
            foreach (TestKind k in runTests) {
                TestState st;
                if (!s.States.TryGetValue(k, out st)) { st = TestState.Pending; }
                // During a run, the tests card shows only Running or Pending; any other state is
                // shown as Pending.
                tests.SetState(k, st == TestState.Running ? TestState.Running : TestState.Pending);
            }

            // Running this visit's results (no history involved)
            ResultSet partial = new ResultSet();
            partial.Single = s.Single;
            partial.Multi = s.Multi;
            partial.Mem = s.Mem;
            partial.Disk = s.Disk;
            DateTime tick = DateTime.Now;
            // Every result gets the same timestamp, because all of them belong to this run; no
            // history is merged in.
            partial.SingleWhen = partial.MultiWhen = partial.MemWhen = partial.DiskWhen = tick;

            foreach (TestKind k in runTests) {
                TestState st;
                s.States.TryGetValue(k, out st);
                ScoreCard card = CardFor(k);

                double? score = ScoreOf(k, partial);
                if (score != null) {
                    // Done: make sure the card is complete (value + verdict + reference line)
                    if (card.Tag as string != "done") {
                        FillScore(k, partial);
                        FillTestRow(k, partial);
                        card.Tag = "done";
                    }
                } else if (st == TestState.Running) {
                    string shown = "…";
                    if (k == TestKind.CpuSingle || k == TestKind.CpuMulti) {
                        // For CPU tests, the newest sample is shown as a live score; other tests
                        // show "…".
                        if (s.Samples.Length > 0) { shown = F.Score(s.Samples[s.Samples.Length - 1]); }
                    }
                    // Only refresh when the text changes; SetRow forces a relayout
                    string key = "run:" + shown;
                    if (card.Tag as string != key) {
                        card.Set(null, shown, "Testing…", Tone.Info, (k == TestKind.CpuSingle || k == TestKind.CpuMulti)
                            ? "Live score — the final score is the median of all runs." : "Measuring now.");
                        // Set the row text only on the first refresh of this test.
                        if (!(card.Tag is string) || !((string)card.Tag).StartsWith("run:", StringComparison.Ordinal)) {
                            tests.SetRow(k, "Running — see the live chart above");
                        }
                        card.Tag = key;
                    }
                } else if (card.Tag != null) {
                    card.Set(null, "—", st == TestState.Pending ? "Waiting" : "Stopped", Tone.Neutral, st == TestState.Pending ? "Starts after the current test." : "");
                    card.Tag = null;
                }
            }

            // Live chart
            if (s.ChartVersion != chartVersion) {
                chartVersion = s.ChartVersion;
                live.Title = string.IsNullOrEmpty(s.ChartTitle) ? "Live" : s.ChartTitle;
                double step = s.SampleSec > 0 ? s.SampleSec : 0.5;
                List<string> cats = new List<string>();
                // Puts a time label about every 5 seconds: with 0.5 s samples, every 10th sample
                // gets a label such as "5 s" or "10 s".
                int every = (int)Math.Round(5 / step);
                for (int i = 0; i < s.Samples.Length; i++) { cats.Add((i + 1) % every == 0 ? Math.Round((i + 1) * step).ToString("0", C) + " s" : ""); }

                // Zoom into where the variation is so the line visibly moves. YMin is kept at or
                // below the smallest sample, so the chart never hides the data.
                if (s.Samples.Length > 0) {
                    double cMax = s.Samples.Max(), cMin = s.Samples.Min();
                    // Example: samples from 80 to 100 give a floor of min(56, 60) = 56. YMin is
                    // then rounded down to a multiple of the grid step, so it stays at or below
                    // the smallest sample.
                    double floor = Math.Max(0, Math.Min(cMin * 0.7, cMax * 0.6));
                    // The 1e-6 minimum keeps the step positive when the samples and the floor
                    // meet, for example when all samples are 0.
                    double gridStep = Ui.NiceStep(Math.Max(1e-6, (cMax - floor)) / 4);
                    live.YMin = Math.Floor(floor / gridStep) * gridStep;
                    live.SetData(new[] { new ChartSeries("Now", Palette.Indigo, s.Samples) }, cats);
                } else { live.SetData(null, null); }
            }

            // "Right now" numbers. Relayout only when the card's height changed.
            string nowLine = string.Join("|", s.Now);
            if (nowLine != nowKey) {
                nowKey = nowLine;
                int beforeH = now.MeasureHeight(now.Width);
                now.Clear();
                // s.Now holds pairs of label and value; a last unpaired entry is ignored.
                for (int i = 0; i + 1 < s.Now.Length; i += 2) { now.Add(s.Now[i], s.Now[i + 1]); }
                if (now.Rows.Count == 0) { now.Add("Test", "Getting ready"); }
                // A relayout happens only when the card's height changes; value-only changes just
                // repaint.
                if (now.MeasureHeight(now.Width) != beforeH) { Relayout(); }
            }
        }

        /// <summary>
        /// Only called once the test has a score, so the Value below is always there.
        /// </summary>
        void FillTestRow(TestKind k, ResultSet s) {
            Tone tone;
            double score = ScoreOf(k, s).Value;
            string verdict = Scoring.Verdict(k, score, out tone);
            string detail;
            switch (k) {
                case TestKind.CpuSingle: detail = CpuDetail(s.Single, false); break;
                case TestKind.CpuMulti: detail = CpuDetail(s.Multi, true); break;
                case TestKind.Memory: detail = "Read " + F.GBs(s.Mem.ReadGBs) + " · copy " + F.GBs(s.Mem.CopyGBs) + " · latency " + F.N1(s.Mem.LatencyNs) + " ns"; break;
                default:
                    var d = s.Disk;
                    detail = d.Drive + " · " + (d.KindText ?? "drive") + " · read " + F.MBs(d.SeqReadMBs) + " · write " + F.MBs(d.SeqWriteMBs) + " · 4K " + F.Kilo(d.RndReadIops) + " / " + F.Kilo(d.RndWriteIops) + " IOPS";
                    break;
            }
            tests.SetRow(k, detail, F.Score(score), verdict, tone, true);
            // SetRow can change the row's height, so the page is laid out again.
            Relayout();
        }

        void OnRunDone(IBenchRunner r, RunRecord rec) {
            // Ignores results from a runner that is no longer current; FinishRun must run before
            // Render, which does nothing while runner is set.
            if (!object.ReferenceEquals(r, runner)) { return; }
            FinishRun();
            lastDuration = DateTime.UtcNow - runStarted;

            // Empty records are not stored, but they still become this visit's result, so
            // BuildNotices can report a run that produced nothing.
            if (!rec.IsEmpty) {
                if (demoView) { demoHistory.Add(rec); }
                else { realHistory.Add(rec); History.Save(realHistory); }
            }
            if (demoView) { sessionDemo = rec; } else { sessionReal = rec; }
            compareWith = null;
            Render(true);
        }

        /// <summary>
        /// A failed run stores nothing; the message shows in the warning card of the next Render.
        /// </summary>
        void OnRunFailed(IBenchRunner r, Exception ex) {
            if (!object.ReferenceEquals(r, runner)) { return; }
            FinishRun();
            KitProgram.LogError(ex);
            runError = ex.Message;
            Render(true);
        }

        void FinishRun() {
            liveTimer.Stop();
            // runner is cleared before Render is called, because Render and the controls all treat
            // a non-null runner as a running test.
            runner = null;
            foreach (CardBase card in new CardBase[] { scSingle, scMulti, scMem, scDisk }) { card.Tag = null; }
            tests.SetBusy(false);
            runAllBtn.Visible = true;
            stopBtn.Visible = false;
            Header.LayoutButtons();
        }

        /// <summary>
        /// Rounds up to whole seconds. For example, 59.2 gives "1 min" and 125 gives "2 min 5 s",
        /// while 123 gives "2 min" because a remainder under 5 s is dropped.
        /// </summary>
        static string FormatTime(double sec) {
            int s = (int)Math.Ceiling(Math.Max(0, sec));
            if (s < 60) { return s + " s"; }
            return (s / 60) + " min" + (s % 60 >= 5 ? " " + (s % 60) + " s" : "");
        }

        // ---------------------------------------------------------------------
        // controls
        // ---------------------------------------------------------------------

        void ShowDriveMenu(Control anchor) {
            if (runner != null) { return; }
            SystemProbe p = Probe;
            if (p == null || p.Drives.Count == 0) { return; }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = T.Body;
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;

            foreach (DriveEntry d in p.Drives) {
                // Drives with less free space than DiskBench.MinFree stay in the list but are
                // disabled and labelled.
                bool enough = d.Free >= DiskBench.MinFree;
                ToolStripMenuItem item = new ToolStripMenuItem(d.MenuText + (enough ? "" : "  (needs 2 GB free)"));
                item.Checked = string.Equals(d.Letter, CurrentDrive, StringComparison.OrdinalIgnoreCase);
                item.Enabled = enough;
                item.Padding = new Padding(0, T.S(3), 0, T.S(3));
                // The letter is copied into a local variable so each click delegate selects its
                // own drive.
                string letter = d.Letter;
                item.Click += delegate { SelectDrive(letter); };
                menu.Items.Add(item);
            }

            // Disposal is queued with BeginInvoke rather than done inside Closed, so the menu is
            // not disposed while its own event is still running.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)delegate { menu.Dispose(); }); };
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        void SelectDrive(string letter) {
            if (runner != null) { return; }
            // Only the real view saves the choice; in the demo the rows are refilled, and
            // CurrentDrive stays "C:".
            if (!demoView) {
                driveLetter = letter;
                settings["drive"] = letter;
                History.SaveSettings(settings);
            }
            FillTests(ResultSet.From(Runs), Probe);
            Relayout();
        }

        /// <summary>
        /// The profile is saved even during a run, but the advice is redrawn only when idle; the
        /// Render after the run uses the new profile.
        /// </summary>
        void SetProfile(string key) {
            profile = key;
            if (!demoView) {
                settings["profile"] = key;
                History.SaveSettings(settings);
            }
            if (runner != null) { return; }
            recs.SetItems(Advice.Build(this, ResultSet.From(Runs), Probe, profile));
            Relayout();
        }

        void CopyResults() {
            ResultSet s = ResultSet.From(Runs);
            if (s.IsEmpty) { return; }
            // ExternalException covers clipboard failures, for example when another program holds
            // the clipboard.
            try {
                Clipboard.SetText(Report.Text(s, Probe, demoView));
                Header.Relabel(copyBtn, "Copied");
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 2000;
                // The one-shot timer stops and disposes itself, and it relabels the button only if
                // the window still exists after the 2 s.
                timer.Tick += delegate { timer.Stop(); timer.Dispose(); if (!IsDisposed) { Header.Relabel(copyBtn, "Copy results"); } };
                timer.Start();
            } catch (ExternalException ex) {
                MessageBox.Show(this, "Could not copy to the clipboard: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Sets the cards' spans for the current width; true when any of them changed.</summary>
        bool UpdateSpans() {
            // The usable width leaves out the page margins and the scroll bar, both scaled for the
            // current DPI.
            int width = ClientSize.Width - T.S(44) - Native.ScrollBarWidth(T.Dpi);
            // Cards sit side by side only once the window is wide enough — on narrower screens they simply stay stacked.
            bool wide = width >= T.S(1000);

            ResultSet results = ResultSet.From(Runs);
            bool bothCharts = results.Disk != null && (results.Single != null || results.Multi != null);
            // Depends on compare's rows from the last FillCompare, which is why Render fills
            // compare before calling this method.
            bool pairHistory = compare.Rows.Count > 0 && Runs != null && Runs.Count > 0;

            // In 12-unit rows, 12 fills the width and 6 is half; narrow windows put the charts,
            // the running cards and compare with history on full rows.
            var map = new Dictionary<CardBase, int> {
                { overall, 3 },
                { tests, wide ? 9 : 6 },
                { cpuChart, wide && bothCharts ? 6 : 12 },
                { diskChart, wide && bothCharts ? 6 : 12 },
                { live, wide ? 8 : 12 },
                { now, wide ? 4 : 12 },
                { compare, wide && pairHistory ? 6 : 12 },
                { historyCard, wide && pairHistory ? 6 : 12 },
                { details, 12 }
            };

            bool changed = false;
            foreach (var pair in map) {
                if (pair.Key.Span != pair.Value) { pair.Key.Span = pair.Value; changed = true; }
            }
            return changed;
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // The page is laid out again only when a span actually changed, so small resizes cost
            // no relayout.
            if (loaded && UpdateSpans()) { Relayout(); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // F5 starts all four tests and Esc stops them; each key is handled only in the
            // matching state, otherwise it falls through to the base class.
            if (keyData == Keys.F5 && runner == null) { StartRun(Scoring.All); return true; }
            if (keyData == Keys.Escape && runner != null) { StopRun(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Asks the runner to stop, then waits up to 5 seconds for the worker's finally block,
            // so its cleanup can finish before the window closes.
            if (runner != null) { runner.Stop(); runFinished.WaitOne(5000); }
            liveTimer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing) {
            // The timer and the wait handle are created by this window, so it disposes them here.
            if (disposing) { liveTimer.Dispose(); runFinished.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
