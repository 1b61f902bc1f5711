/*
 * Runs a slideshow across several WPF windows using two threads. A background loop waits for the
 * view model's lists, picks an image that is ready and shows a transition screen on every window
 * through the dispatcher. A one-shot timer thread then sleeps in 250 ms steps for the configured
 * time and calls Clock_Changed. Clock_Changed brings the image into view, rotates it, advances the
 * desired id and starts the next timer. The phase value in showingTransition tells the timer
 * thread whether to apply pending list updates or to save the database and prune files. Static
 * volatile flags let the threads share exit and list-update state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveLin.ViewModel;
using LorveLin.Model;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using LorveLin.Web;
using LorveLin.Storing;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;



namespace LorveLin.Controls
{
    public class ImageViewer
    {
        /// <summary>
        /// Only checked for having a handler; WaitingThread.Run calls Clock_Changed directly
        /// whenever the constructor's subscription is present.
        /// </summary>
        public event EventHandler ClockChanged;
        private ImageViewer.MainThread mainThread;
        private Thread mainWorkerThread;
        /// <summary>
        /// Copied from imgIdReadyDesired only once the view model reports the image ready, just
        /// before its transition screen is shown.
        /// </summary>
        protected long imgIdReadyToShow;
        /// <summary>
        /// Advanced by reference through MoveNext; the main loop treats 0 as "nothing chosen yet"
        /// and calls MoveNext itself.
        /// </summary>
        protected long imgIdReadyDesired;
        public double screenScale;
        /// <summary>
        /// Set by ShowInitialScreen; after that the main loop no longer applies a pending list
        /// update on its own unless storage data is still uninitialized.
        /// </summary>
        private bool afterInitialScreen;
        /// <summary>
        /// Ends every loop in both threads and stops the dispatcher polling loops early.
        /// </summary>
        public static volatile bool doExit = false;
        /// <summary>
        /// True while the timer thread runs UpdateLists, which keeps the main loop from starting a
        /// transition during the update.
        /// </summary>
        public static volatile bool updatingList = false;
        /// <summary>
        /// Raised after a list update and consumed during the next transition phase, so the
        /// database save and file cleanup run once per update.
        /// </summary>
        public static volatile bool saveDBRemoveList = false;
        public static volatile bool lastElementShown = true;
        private ImageViewer.WaitingThread waitingThread;
        private Thread workerThread;
        /// <summary>
        /// True only while WaitingThread.DoEvents runs; SetWait ignores requests and the main loop
        /// skips its turn while it is set.
        /// </summary>
        public volatile bool inWaitingState;

        /// <summary>
        /// After UpdateLists returns 1, the timer thread saves this value, clears it, and calls
        /// MoveNext until it matches the saved value again or exit is requested.
        /// </summary>
        public static string lastCameraLink;
        public static string updateCameraLink;


        /// <summary>
        /// Aborts and joins each live thread, then drops both references; afterwards SetWait does
        /// nothing and the show methods skip every window, because they test workerThread for null.
        /// </summary>
        public void StopThreads()
        {
            if (mainWorkerThread != null)
            {
                if (mainWorkerThread.IsAlive)
                {
                    mainWorkerThread.Abort();
                    mainWorkerThread.Join();
                }
            }
            if (workerThread != null)
            {
                if (workerThread.IsAlive)
                {
                    workerThread.Abort();
                    workerThread.Join();
                }
            }
            workerThread = null;
            mainWorkerThread = null;
        }
        #region properties of private fields
        /// <summary>
        /// True lets the main loop show the next transition; a transition with a real image id
        /// clears it so the next timer tick brings that image into view.
        /// </summary>
        public bool transitionScreenNext
        {
            get;
            set;
        }
        /// <summary>
        /// Number of windows addressed; each loop also checks windowsList.Count before indexing.
        /// </summary>
        public int screenCount
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// Taken before viewModel.thisLock both in the main loop and in the save/cleanup step; this
        /// consistent order keeps the two threads from deadlocking on the pair.
        /// </summary>
        public object thisLock = new Object();
        /// <summary>
        /// 1 after a transition screen, 2 after BringToView; the timer thread picks its background
        /// work from this value.
        /// </summary>
        public int showingTransition;
        /// <summary>
        /// After the constructor both factors hold the device-pixel position of the point (96, 96),
        /// not a ratio.
        /// </summary>
        public double scalingScreenFactorX;
        public double scalingScreenFactorY;
        public double virtualDesktopHeight = System.Windows.SystemParameters.VirtualScreenHeight; // in px
        public double virtualDesktopWidth = System.Windows.SystemParameters.VirtualScreenWidth; // in px
        public ViewModel.MainViewModel viewModel;
        internal List<Window> windowsList;
        private Matrix matrix;

        /// <summary>
        /// Nothing is initialized and no thread is created unless both viewModel and windowsList
        /// are non-null.
        /// </summary>
        public ImageViewer(ViewModel.MainViewModel viewModel, List<Window> windowsList, int screenCount)
        {
            transitionScreenNext = true;
            if (viewModel != null && windowsList != null)
            {
                this.viewModel = viewModel;
                this.windowsList = windowsList;
                this.matrix = new Matrix();
                this.screenCount = screenCount;

                // The new Matrix is the identity, so both factors start at 96 before being
                // overwritten below.
                scalingScreenFactorX = 96.0 / matrix.M11;
                scalingScreenFactorY = 96.0 / matrix.M22;
                System.Windows.Media.Matrix m;
                System.Windows.Point p = new System.Windows.Point(96.0, 96.0);
                System.Windows.Point p2;
                // A temporary HwndSource is created only to read the device transform, and the
                // finally block disposes it even if the read throws.
                System.Windows.Interop.HwndSource src = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters());
                try
                {
                    m = src.CompositionTarget.TransformToDevice;
                    p2 = m.Transform(p);
                }
                finally
                {
                    if (src != null)
                    {
                        src.Dispose();
                    }
                }
                // Example: at 150% scaling TransformToDevice maps (96, 96) to (144, 144), so
                // screenScale = 96 / 144 ≈ 0.667 and both factors become 144.
                screenScale = scalingScreenFactorY / p2.Y;
                scalingScreenFactorX = p2.X;
                scalingScreenFactorY = p2.Y;


                // Both threads are background threads, so they do not keep the process alive; only
                // the main loop starts here, and SetWait starts the timer thread later.
                this.mainThread = new MainThread(this);
                mainWorkerThread = new Thread(this.mainThread.Run);
                mainWorkerThread.IsBackground = true;

                this.waitingThread = new ImageViewer.WaitingThread(this);
                workerThread = new Thread(this.waitingThread.Run);
                workerThread.IsBackground = true;


                // Subscribing makes ClockChanged non-null, which is the condition
                // WaitingThread.Run checks before calling Clock_Changed.
                this.ClockChanged += this.Clock_Changed;
                TextWriterTraceListener WriterTrace = new TextWriterTraceListener("C:\\AlveBex\\LorveLinLog.txt");
                System.Diagnostics.Trace.Listeners.Add(WriterTrace);
                // AutoFlush writes each trace line to the log file immediately, so entries survive
                // an abrupt exit.
                System.Diagnostics.Trace.AutoFlush = true;
                System.Diagnostics.Trace.TraceInformation("START {0} - {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
          
                mainWorkerThread.Start();
            }
        }
        ~ImageViewer()
        {
            StopThreads();
        }

        #region public method

        public void ResetImage()
        {
        }

        #endregion

        #region private method
        /// <summary>
        /// Runs on the timer thread when a wait ends. If a real image's transition was showing, it
        /// brings the image into view (starting the camera-duration wait), rotates it and advances
        /// the desired id under the view model's lock. Otherwise it only signals the download
        /// handler's event. In both cases it then lets the main loop run the next transition.
        /// </summary>
        private void Clock_Changed(object sender, EventArgs e)
        {
            if(transitionScreenNext == false) 
                {
                Trace.TraceInformation("Clock_Changed .BringToView \n");
                this.BringToView();
                RotationMove();
                lock (viewModel.thisLock)
                {
                    viewModel.MoveNext(ref this.imgIdReadyDesired);
                }
            }
            else 
            {
                Trace.TraceInformation("Clock_Changed transitionScreenNext\n");
                DownloadHandler.canSaveAutoEvent.Set();    
            }
            transitionScreenNext = true;
        }
        /// <summary>
        /// Does nothing while a wait is running. The first call starts the unstarted thread made in
        /// the constructor; later calls build a fresh WaitingThread and Thread, because a Thread
        /// can be started only once. A failure to start is logged, not rethrown.
        /// </summary>
        private void SetWait(int seconds)
        {
            if (workerThread != null && waitingThread != null)
            {
                if (!inWaitingState)
                {
                    if ((workerThread.ThreadState).ToString().Contains("Unstarted"))
                    {
                        workerThread.Priority = ThreadPriority.Normal;
                        waitingThread.secondsToWait = seconds;
                        workerThread.Start();
                    }
                    else
                    {
                        waitingThread = new WaitingThread(this);
                        waitingThread.secondsToWait = seconds;
                        workerThread = new Thread(this.waitingThread.Run);
                        workerThread.IsBackground = true;
                        try
                        {
                            workerThread.Start();
                        }
                        catch (Exception e) {
                            Trace.TraceError("Exception =  {0}  {1}\n", e.Message,e.StackTrace);
                            if (e.InnerException != null)
                                Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                    }
                }
            }
        }



        private delegate bool IntArgDelegate(long imgIdReady);
        /// <summary>
        /// Sets the wait length on the current timer object and synchronously asks each window to
        /// show its initial screen with an optional message.
        /// </summary>
        public bool ShowInitialScreen()
        {
            waitingThread.secondsToWait = 2;

            object[] parameters = new object[2];

            // The warning flag wins; otherwise lastMessage is shown unless it equals "success"
            // ignoring case. Example: lastMessage "Success" with no warning leaves the flag false
            // and the text null.
            if (DownloadHandler.showWarningMessage == true || DownloadHandler.lastMessage != null)
            {
                parameters[0] = true;
                if (DownloadHandler.showWarningMessage == true)
                {
                    parameters[1] = DownloadHandler.warningMessage;
                }
                else if (DownloadHandler.lastMessage.ToLower() != "success")
                {
                    parameters[1] = DownloadHandler.lastMessage;
                }
                else
                {
                    parameters[0] = false;
                }

            }

            for (int i = 0; i < screenCount && !doExit; i++)
            {
                if (workerThread != null && windowsList != null)
                {
                    if (windowsList.Count > i)
                    {
                        Application.Current.Dispatcher.Invoke(new BoolStringArgDelegate(((AlvebexWindow)windowsList[i]).ShowInitialScreen), DispatcherPriority.Normal, parameters);
                    }
                }
            }

            this.afterInitialScreen = true;

            return true;
        }

        private delegate bool BoolStringArgDelegate(bool showWarningMessage, string warningMessage);
        /// <summary>
        /// Parameters are the image id, the message flag and the message text, chosen with the same
        /// precedence as the initial screen.
        /// </summary>
        public bool ShowTransitionScreen(long imgIdReady)
        {
            object[] parameters = new object[3];
            parameters[0] = imgIdReady;
            if (DownloadHandler.showWarningMessage == true || DownloadHandler.lastMessage != null)
            {
                parameters[1] = true;
                if (DownloadHandler.showWarningMessage == true)
                {
                    parameters[2] = DownloadHandler.warningMessage;
                }
                else if (DownloadHandler.lastMessage.ToLower() != "success")
                {
                    parameters[2] = DownloadHandler.lastMessage;
                }
                else
                {
                    parameters[1] = false;
                }

            }
            DispatcherOperation[] op = new DispatcherOperation[windowsList.Count];
            for (int i = 0; i < screenCount && !doExit; i++)
            {
                if (workerThread != null && windowsList != null)
                {
                    if (windowsList.Count > i)
                    {
                        // All windows are queued at Render priority at once and then awaited, so
                        // the screens change together instead of one after another.
                        op[i] = Application.Current.Dispatcher.BeginInvoke(new IntBoolStringArgDelegate(((AlvebexWindow)windowsList[i]).ShowTransitionScreen), DispatcherPriority.Render, parameters);
                    }
                }
            }
            for (int i = 0; i < screenCount && !doExit; i++)
            {
                // Polls in 25 ms waits so that setting doExit can break out without waiting for
                // the dispatcher.
                while (op[i].Status != DispatcherOperationStatus.Completed && !doExit)
                {
                    op[i].Wait(TimeSpan.FromMilliseconds(25));
                }
            }

            this.showingTransition = 1;
            // Id 0 is a placeholder shown while no image is ready; it leaves transitionScreenNext
            // true, so the next tick does not bring anything into view.
            if (imgIdReady != 0)
            {
                transitionScreenNext = false;
            }

            // Starts the transition-length timer; its end triggers Clock_Changed.
            SetWait(viewModel.GetApplicationSettings().TransitionTime);
            return true;
        }
        /// <summary>
        /// Brings the current image forward on every window, waits for all windows to finish, then
        /// starts the camera-duration timer and switches to phase 2.
        /// </summary>
        public bool BringToView()
        {
            bool returnValue = true;
            DispatcherOperation[] op = new DispatcherOperation[windowsList.Count];
            for (int i = 0; i < screenCount && !doExit; i++)
            {
                if (workerThread != null && windowsList != null)
                {
                    if (windowsList.Count > i)
                    {
                        op[i] = Application.Current.Dispatcher.BeginInvoke(new NoArgVoidDelegate(((AlvebexWindow)windowsList[i]).BringToView), DispatcherPriority.Render, null);
                    }
                }
            }

            for (int i = 0; i < screenCount && !doExit; i++)
            {
                while (op[i].Status != DispatcherOperationStatus.Completed && !doExit)
                {
                    op[i].Wait(TimeSpan.FromMilliseconds(15));
                }
            }

            SetWait(viewModel.GetApplicationSettings().CameraDurationTime);
            this.showingTransition = 2;
            return returnValue;
        }

        /// <summary>
        /// Unlike the show methods this uses a blocking Invoke per window, so rotation is applied
        /// window by window, and it always returns true.
        /// </summary>
        public bool RotationMove()
        {
            for (int i = 0; i < screenCount && !doExit; i++)
            {
                if (workerThread != null && windowsList != null)
                {
                    if (windowsList.Count > i)
                    {
                        Application.Current.Dispatcher.Invoke(new NoArgDelegate(((AlvebexWindow)windowsList[i]).RotationMove), DispatcherPriority.Render, null);
                    }
                }
            }
            return true;
        }

        private delegate void NoArgVoidDelegate();
        private delegate bool IntBoolStringArgDelegate(long imgIdReady, bool showWarningMessage, string warningMessage);
        private delegate bool NoArgDelegate();

 
        /// <summary>
        /// One-shot timer: each instance runs a single wait and a single Clock_Changed call, so
        /// SetWait creates a new one for every later wait.
        /// </summary>
        public class WaitingThread
        {

            /// <summary>
            /// Start of the current wait in DateTime ticks; timeElapsed holds the seconds measured
            /// from it.
            /// </summary>
            private long startTime;
            private float timeElapsed;
            private ImageViewer viewer;
            public float secondsToWait
            {
                get;
                set;
            }
            public WaitingThread(
                    ImageViewer viewer)
            {
                this.viewer = viewer;
            }

            /// <summary>
            /// Clock_Changed is called only after the wait finishes and only while a handler is
            /// attached to ClockChanged.
            /// </summary>
            public void Run()
            {
                this.Wait(secondsToWait);
                if (viewer != null)
                {
                    if (viewer.ClockChanged != null)
                        viewer.Clock_Changed(this, EventArgs.Empty);
                }


            }


            /// <summary>
            /// Flags the viewer as waiting for the whole DoEvents loop, so neither SetWait nor the
            /// main loop starts overlapping work.
            /// </summary>
            public bool Wait(float seconds)
            {

                this.viewer.inWaitingState = true;
                this.DoEvents();
                this.viewer.inWaitingState = false;

                return true;
            }

            /// <summary>
            /// Sleeps in 250 ms steps until the elapsed time exceeds secondsToWait or exit is
            /// requested, doing phase-dependent work between steps. Example: with 5 seconds and no
            /// other work it stops after about 21 steps, once elapsed passes 5.0.
            /// </summary>
            public void DoEvents()
            {
                int ret;
                if (viewer != null && viewer.windowsList != null)
                {
                    startTime = DateTime.Now.Ticks;
                    do
                    {
                        Thread.Sleep(250);

                        // List updates are applied only while an image is in view (phase 2), under
                        // the viewer's lock so the main loop cannot start a transition at the same
                        // time.
                        if (viewer.showingTransition == 2)
                        {
                            lock (viewer.thisLock)
                            {
                                if (MainViewModel.updateListPending)
                                {
                                    ImageViewer.updatingList = true;
                                    Trace.TraceInformation("Before UpdateLists()  {0}\n", DateTime.Now.ToLongTimeString());
                                    ret = viewer.viewModel.UpdateLists();
                                    Trace.TraceInformation("After UpdateLists()  {0}\n", DateTime.Now.ToLongTimeString());
                                    // A result of -1 skips repositioning and leaves
                                    // lastElementShown unchanged; 1 also re-seeks to the camera
                                    // link that was current before the update.
                                    if (ret != -1)
                                    {
                                        if (ret == 1)
                                        {
                                            updateCameraLink = lastCameraLink;
                                            lastCameraLink = "";
                                            while (!doExit && updateCameraLink != lastCameraLink)
                                            {
                                                viewer.viewModel.MoveNext(ref viewer.imgIdReadyDesired);
                                            }
                                            Trace.TraceInformation("After Move Next in Match  {0}\n", viewer.imgIdReadyDesired);
                                        }

                                        lastElementShown = false;
                                    }
                                    // The pending flag is cleared whatever UpdateLists returned,
                                    // so a failed update is not retried until something sets the
                                    // flag again.
                                    MainViewModel.updateListPending = false;
                                    updatingList = false;
                                    saveDBRemoveList = true;
                                }
                            }
                        }
                        else if (viewer.showingTransition == 1 && saveDBRemoveList && viewer.viewModel.currentSSVRQueue.Count > 0)
                        {
                            lock (viewer.thisLock)
                            {
                                lock (viewer.viewModel.thisLock)
                                {
                                    Trace.TraceInformation("Before viewer.viewModel.GetDB().SaveDBCurrentState()  {0}\n", DateTime.Now.ToLongTimeString());
                                    viewer.viewModel.GetDB().SaveDBCurrentState();
                                    Trace.TraceInformation("After viewer.viewModel.GetDB().SaveDBCurrentState()  {0}\n", DateTime.Now.ToLongTimeString());
                                    Trace.TraceInformation("Before RemoveFilesNotInList  {0}\n", DateTime.Now.ToLongTimeString());
                                    StorageLimit.RemoveFilesNotInList(viewer, viewer.viewModel);
                                    Trace.TraceInformation("After RemoveFilesNotInList  {0}\n", DateTime.Now.ToLongTimeString());
                                    saveDBRemoveList = false;
                                }
                            }
                        }
                        // Converts ticks to seconds; there are 10,000,000 ticks per second, so
                        // 25,000,000 ticks give 2.5.
                        timeElapsed = (DateTime.Now.Ticks - startTime) / (float)TimeSpan.TicksPerSecond;
                    } while (timeElapsed <= secondsToWait && !doExit);
                }
            }
        }

        /// <summary>
        /// Endless loop that chooses the next ready image and shows its transition whenever no
        /// wait, list update or brought-in image is pending.
        /// </summary>
        public class MainThread
        {
            ImageViewer viewer;
            public MainThread(ImageViewer viewer)
            {
                this.viewer = viewer;
            }
            public void Run()
            {
                while (!doExit)
                {
                    // Waits until the viewer and its view model exist.
                    while (!doExit && (viewer == null || viewer.viewModel == null))
                    {
                        Thread.Sleep(250);
                    }
                    Trace.TraceInformation("ImageViewer:Run: secondsToWait =  {0} ", viewer.waitingThread.secondsToWait);
                    if (!updatingList && !viewer.inWaitingState && viewer.transitionScreenNext)
                    {
                        Trace.TraceInformation("ImageViewer.currentSSVRList == null  {0} ", viewer.viewModel.currentSSVRList == null);
                        Trace.TraceInformation("ImageViewer.storageSSVRList == null  {0} ", viewer.viewModel.storageSSVRList == null);
                        // Keeps sleeping only while all four conditions hold; any list existing or
                        // either initialization flag being set ends the wait.
                        while (!doExit && !viewer.viewModel.dataItemInitialized && !viewer.viewModel.allStorageDataInitialized
                                   && viewer.viewModel.currentSSVRList == null && viewer.viewModel.storageSSVRList == null)
                        {
                            Thread.Sleep(250);
                            Trace.TraceInformation("ImageViewer.InWhile Sleep 250");
                        }
                        Trace.TraceInformation("viewer.transitionScreenNext =  {0} ", viewer.transitionScreenNext);
                        // With no image chosen yet, a pending list update is applied before the
                        // initial screen or while storage data is incomplete, the download handler
                        // is signalled, and the first image is selected.
                        if (viewer.imgIdReadyDesired == 0)
                        {
                            if (MainViewModel.updateListPending)
                            {
                                if (!viewer.afterInitialScreen || !viewer.viewModel.allStorageDataInitialized)
                                {
                                    viewer.viewModel.UpdateLists();
                                    lastElementShown = false;
                                }
                            }
                            DownloadHandler.canSaveAutoEvent.Set();
                            viewer.viewModel.MoveNext(ref viewer.imgIdReadyDesired);
                        }



                        lock (viewer.thisLock)
                        {
                            lock (viewer.viewModel.thisLock)
                            {

                                // If the chosen image is ready, its transition is shown at once
                                // while both locks are held.
                                if (viewer.viewModel.ImageReady())
                                {
                                    viewer.imgIdReadyToShow = viewer.imgIdReadyDesired;
                                    viewer.ShowTransitionScreen(viewer.imgIdReadyToShow);
                                }
                                else
                                {
                                    int loop = 0;
                                    // Shows the placeholder transition first, then advances
                                    // through up to max_list_size images with 50 ms pauses looking
                                    // for a ready one.
                                    viewer.ShowTransitionScreen(0);
                                    while (!doExit && !viewer.viewModel.ImageReady() && loop < viewer.viewModel.max_list_size)
                                    {
                                        viewer.viewModel.MoveNext(ref viewer.imgIdReadyDesired);
                                        Trace.TraceInformation("ImageViewer.InWhile Sleep 50");
                                        Thread.Sleep(50);
                                        loop++;
                                    }
                                    // Example: with max_list_size 10 and no image ready after 10
                                    // moves, nothing more is shown this round and the loop tries
                                    // again after its sleeps.
                                    if (loop < viewer.viewModel.max_list_size)
                                    {
                                        viewer.imgIdReadyToShow = viewer.imgIdReadyDesired;
                                        viewer.ShowTransitionScreen(viewer.imgIdReadyToShow);
                                    }
                                }
                            }
                        }
                        // The 250 ms sleeps pace the loop, so it checks its conditions about four
                        // times a second.
                        Thread.Sleep(250);
                    }
                    Thread.Sleep(250);
                }
            }
        }
        #endregion


    }
}
