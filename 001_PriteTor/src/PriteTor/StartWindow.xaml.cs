/*
 * Drives a splash window that runs the update in the background and shows its progress. The view
 * model starts two UI timers: one cycles the trailing dots and one moves the progress bar toward
 * the end of the current stage. It also launches the update work, which advances the stage. When
 * the work finishes, the window is hidden, the updated program runs until it exits, and then the
 * window is closed through the callback the window supplies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using SoftwareUpdaterLib;
using VrdWpfControlsLibrary;

namespace PriteTor
{
    public partial class StartWindow : Window
    {
        public StartWindow()
        {
            InitializeComponent();
            var mainVM = new MainVM();
            // The view model closes the window through this delegate once the launched program has
            // exited.
            mainVM.CloseWindow = Close;
            DataContext = mainVM;
        }
    }

    class MainVM : INPC
    {
        /// <summary>
        /// Each stage owns a band of the progress bar: Checking 0 to 33, Downloading 33 to 66,
        /// Updating 66 to 100.
        /// </summary>
        enum Stage
        {
            Checking,
            Downloading,
            Updating,
            Done
        }

        bool windowVisibility;
        string statusStr;
        string dots;
        int progress;

        DispatcherTimer dotsTimer;
        DispatcherTimer stageTimer;

        Dictionary<Stage, String> StagesDescription = new Dictionary<Stage, string>()
        {
            { Stage.Checking, "Checking installed files" },
            { Stage.Downloading, "Checking for updates" },
            { Stage.Updating, "Updating files" },
            { Stage.Done  , "Ready"}
        };
        /// <summary>
        /// Written by doWork and read by the stage timer. Both run on the UI thread, because
        /// doWork's awaits resume on the dispatcher context.
        /// </summary>
        Stage stage;
        public Action CloseWindow { get; set; }

        public MainVM()
        {

            WindowVisibility = true;
            StatusStr = StagesDescription[Stage.Checking];
            Dots = ".";
            dotsTimer = new DispatcherTimer();
            dotsTimer.Interval = TimeSpan.FromMilliseconds(500);
            dotsTimer.Tick += DotsTimer_Tick;
            dotsTimer.Start();
            stageTimer = new DispatcherTimer();
            // At 60 ms per tick, a 33-step band takes about 2 s, so the bar only suggests progress
            // and is not tied to bytes transferred.
            stageTimer.Interval = TimeSpan.FromMilliseconds(60);
            stageTimer.Tick += StageTimer_Tick;
            stageTimer.Start();
            // This call is not awaited. The constructor returns at doWork's first await, so the
            // window can appear while the work continues.
            doWork();
        }
        public bool WindowVisibility
        {
            get { return windowVisibility; }
            set { windowVisibility = value; OnPropertyChanged("WindowVisibility"); }
        }
        public string StatusStr
        {
            get { return statusStr; }
            set { statusStr = value; OnPropertyChanged("StatusStr"); }
        }
        public string Dots
        {
            get { return dots; }
            set { dots = value; OnPropertyChanged("Dots"); }
        }
        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged("Progress"); }
        }
        /// <summary>
        /// Every 500 ms the dots advance from "." to ".." to "..." and then start over. Any other
        /// value, including the empty string set at the end, resets to ".".
        /// </summary>
        private void DotsTimer_Tick(object sender, EventArgs e)
        {
            if (dots == ".")
            {
                Dots = "..";
            }
            else
            if (dots == "..")
            {
                Dots = "...";
            }
            else
            {
                Dots = ".";
            }
        }
        /// <summary>
        /// A value below the current stage's band start jumps straight to it, so a quick stage
        /// change does not leave the bar behind. After that, the bar moves up one step per tick
        /// until the end of the band.
        /// </summary>
        private void StageTimer_Tick(object sender, EventArgs e)
        {
            switch (stage)
            {
                case Stage.Checking:
                    if (progress < 33)
                    {
                        Progress++;
                    }
                    break;
                case Stage.Downloading:
                    if (progress < 33)
                    {
                        Progress = 33;
                    }
                    else
                        if (progress < 66)
                    {
                        Progress++;
                    }
                    break;
                case Stage.Updating:
                    if (progress < 66)
                    {
                        Progress = 66;
                    }
                    else
                        if (progress < 100)
                        Progress++;
                    else stageTimer.Stop();
                    break;
                case Stage.Done:
                    Progress = 100;
                    stageTimer.Stop();
                    break;
            }
        }
        async Task doWork()
        {
            bool result = false;
            Model model = null;
            try
            {
                model = new Model();
                // Model work runs on the thread pool through Task.Run, so the UI thread keeps
                // servicing the timers.
                await Task.Run(() => model.CheckFiles());
                stage = Stage.Downloading;
                StatusStr = StagesDescription[stage];
                result = await Task.Run(() => model.CheckForUpdates());
                // Finding no differences, or failing the check, both count as success here, so the
                // program is still launched with the installed files.
                if (!result)
                {
                    result = true;
                }
                else
                {
                    stage = Stage.Updating;
                    StatusStr = StagesDescription[stage];
                    result = await Task.Run(() => model.UpdateFiles());
                }
            } catch { result = false; }

            // The timers are stopped whatever the outcome.
            dotsTimer.Stop();
            stageTimer.Stop();

            Dots = "";

            if (result)
            {
                Progress = 100;   
                StatusStr = StagesDescription[Stage.Done];
                
            }
            else
            {
                // On failure, the current stage's text gets a suffix, for example "Updating files
                // error", so the status shows where the work stopped.
                StatusStr += " error";              
            }
            model.StopServer();
            // Task.Run unwraps the returned delay task, so this waits about one second while the
            // final status is shown.
            await Task.Run(() => Task.Delay(1000));
            WindowVisibility = false;
            // The launched program must exit before the window closes, so this process stays alive
            // while it runs.
            await Task.Run(() => model.StartProcess());
            CloseWindow();
        }
    }
}
