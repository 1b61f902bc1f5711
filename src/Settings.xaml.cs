/*
 * A settings window that edits one ApplicationSettings object and saves it through AlvebexModel
 * under the version constant. Loaded handlers copy the stored values into the controls, and change
 * handlers copy them back. Typing a new activation code sets a shared ManualResetEvent. A
 * background WaitingThread then asks the view model's download handler to check the code, and on
 * success it clears the database and deletes its file and the images folder. The reply is posted
 * back to the UI thread into the status label. Changing the camera mode does the same wipe on the
 * UI thread, and closing the window stops the worker before it saves and disposes the model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LorveLin.Model;
using LorveLin.ViewModel;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace LorveLin
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>

    public partial class Settings : Window
    {
        // Version
        public const int version = 1;
        public static string default_culture = "en";

        // Alvebex

        public const string ImageFolder = "\\Images\\";
        /// <summary>
        /// Each sponsor type name has a matching folder constant below with the same text.
        /// </summary>
        public const string BottomLeftSponsorType = "BottomLeft";
        public const string TopRightSponsorType = "TopRight";
        public const string MainSponsorType = "Main";
        public const string DistributorType = "Distributor";
        public const string HotSpotType = "Hotspot";
        public const string LeftSponsorsFolder = "BottomLeft";
        public const string MainSponsorsFolder = "Main";
        public const string TopSponsorsFolder = "TopRight";
        public const string DistributorFolder = "Distributor";
        public const string HotSpotFolder = "Hotspot";


        public static string ssvrListUrl = "http://backend.example/ssvr/list";
        
        /// <summary>
        /// Shared with WaitingThread, and both sides take db_model.thisLock before clearing the
        /// database.
        /// </summary>
        internal AlvebexModel db_model;

        /// <summary>
        /// Live is 0 and BestShot is 1. The text handler compares CameraMode, which stores the mode
        /// combo index, with (int)Mode.BestShot, so index 1 means BestShot.
        /// </summary>
        public enum Mode { Live, BestShot }

        /// <summary>
        /// Starts as defaults in the constructor and is replaced in Window_Loaded by the stored
        /// settings. Every change handler edits this one object, and it is what gets saved.
        /// </summary>
        ApplicationSettings appSettings;

        // Custom Class WaitingThread
        public class WaitingThread
        {
            /// <summary>
            /// The loop condition of Run. StopThreads clears it, and the loop then exits after its
            /// current pass.
            /// </summary>
            public bool wait;
            private Settings parentCtrl;
            private MainViewModel viewModel;
            /// <summary>
            /// activationCode and bestShot are written on the UI thread just before manualEvent is
            /// set, and the worker reads them when it next wakes.
            /// </summary>
            public string activationCode;
            public bool bestShot;
            public WaitingThread(Settings parentCtrl, bool wait, MainViewModel viewModel)
            {
                this.wait = wait;
                this.parentCtrl = parentCtrl;
                this.viewModel = viewModel;
            }
            delegate void StringVoidDelegate(string text);
            /// <summary>
            /// Runs on the worker thread and returns the reply text from the code check, whatever
            /// that text says.
            /// </summary>
            private string TextBoxChanged()
            {
                // The event is reset first, so a code typed while this check runs sets it again
                // and leads to one more check with the newer code.
                manualEvent.Reset();
                ApplicationSettings appSettings = new ApplicationSettings();

                string resp = this.viewModel.downloadHandler.CheckCameraImageListResponseStatus(activationCode, bestShot);
                
                // The compare ignores case, so "Success" and "SUCCESS" both count.
                if (resp.ToLower() == "success")
                {
                    //NEW CAMERA: Reset database
                    lock (this.parentCtrl.db_model.thisLock)
                    {
                        // The database is cleared and committed under the lock before its file is
                        // deleted below.
                        this.parentCtrl.db_model.db.Clear();
                        this.parentCtrl.db_model.Commit();
                    }
                    //NEW CAMERA: Delete images
                    var ImagePath = AlvebexModel.GetImagesPath();
                    try
                    {
                        // If deleting the file or the recursive folder delete throws, the error is
                        // logged and a message box opens from this worker thread, and the reply is
                        // still returned.
                        if (File.Exists(this.parentCtrl.db_model.dbPath)) { File.Delete(this.parentCtrl.db_model.dbPath); }
                        if (Directory.Exists(ImagePath)) { Directory.Delete(ImagePath, true); }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                        if (e.InnerException != null)
                        {
                            System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                        MessageBox.Show("Unable to clean up data folder");
                    }
                    
                }

                return resp;
            }

            /// <summary>
            /// The worker loop waits up to 600 ms for a signal and runs a check if signalled, then
            /// always sleeps another 600 ms. Each pass therefore takes between 0.6 and 1.2 s, plus
            /// the time of any check.
            /// </summary>
            public void Run()
            {
                while (this.wait)
                {
                    if (manualEvent.WaitOne(600))
                    {
                        string check_result = this.TextBoxChanged();
                        // StopThreads sets workerThread to null, so a check that ends after the
                        // worker was stopped does not post its result.
                        if (this.parentCtrl != null && this.parentCtrl.workerThread != null)
                        {
                            // BeginInvoke queues the label update on the UI thread and does not
                            // block the worker.
                            Application.Current.Dispatcher.BeginInvoke(new StringVoidDelegate(parentCtrl.TextBoxChanged), new object[] { check_result });
                        }
                    }
                    //Slow down our check
                    Thread.Sleep(600);
                }
            }
        }

        WaitingThread waitingThread;
        Thread workerThread;

        /// <summary>
        /// Ends the worker. Clearing wait lets the loop exit, and if the thread is still alive,
        /// Abort forces it to stop and Join waits until it has ended before workerThread is
        /// cleared.
        /// </summary>
        public void StopThreads()
        {
                if (this.waitingThread != null)
                {
                    this.waitingThread.wait = false;
                }
                if (this.workerThread != null)
                {
                    if (this.workerThread.IsAlive)
                    {
                        this.workerThread.Abort();
                        this.workerThread.Join();
                    }
                }  
            this.workerThread = null;
        }

        /// <summary>
        /// Static, so one event is shared by every Settings instance. It stays set until
        /// TextBoxChanged resets it, so WaitOne keeps returning true until then.
        /// </summary>
        internal static ManualResetEvent manualEvent = new ManualResetEvent(false);

        // Constructor
        public Settings(AlvebexModel db_model, MainViewModel viewModel)
        {
                InitializeComponent();
                // Takes 30 units off the height set by the markup.
                this.Height -= 30;

                //initial settings to dialog.
                appSettings = new ApplicationSettings();

                this.db_model = db_model;

                // The worker starts here, before Window_Loaded runs, and idles until the first
                // code change sets manualEvent.
                waitingThread = new WaitingThread(this, true, viewModel);
                workerThread = new Thread(waitingThread.Run);
                // A background thread does not keep the process alive when the application ends.
                workerThread.IsBackground = true;
                workerThread.Start();
        }

        /// <summary>
        /// Stops the worker first, so it cannot clear the database while the settings are stored or
        /// after the model is disposed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            StopThreads();

            lock (db_model.thisLock)
            {
                db_model.StoreAppSettings(version, appSettings);
                db_model.Commit();
            }

            this.db_model.Dispose();
            
        }

        /// <summary>
        /// Stores and commits without taking thisLock, disposes the model and then shuts the
        /// application down.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            db_model.StoreAppSettings(version, appSettings);
            db_model.Commit();
            this.db_model.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Copies the nullable checked state into Duration.
        /// </summary>
        private void Durations_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (appSettings != null)
            {
                appSettings.Duration = ((CheckBox)sender).IsChecked;
            }
        }

        /// <summary>
        /// Stores the selected index as the mode. If it differs from the old mode, it clears the
        /// database and deletes its file and the images folder, the same wipe that a successful
        /// code check does.
        /// </summary>
        private void Mode_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (appSettings != null)
            {
                int OldCameraMode = appSettings.CameraMode;
                appSettings.CameraMode = (short)((ComboBox)sender).SelectedIndex;
                //If user toggel mode, clean up data base and files.
                if (OldCameraMode != appSettings.CameraMode)
                {
                    //NEW CAMERA: Reset database
                    lock (this.db_model.thisLock)
                    {
                        this.db_model.db.Clear();
                        this.db_model.Commit();
                    }
                    //NEW CAMERA: Delete images
                    var ImagePath = AlvebexModel.GetImagesPath();
                    try
                    {
                        if (File.Exists(this.db_model.dbPath)) { File.Delete(this.db_model.dbPath); }
                        if (Directory.Exists(ImagePath)) { Directory.Delete(ImagePath, true); }
                    }
                    catch (Exception exception)
                    {
                        System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", exception.Message, exception.StackTrace);
                        if (exception.InnerException != null)
                        {
                            System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", exception.InnerException.Message, exception.InnerException.StackTrace);
                        }
                        MessageBox.Show("Unable to clean up data folder");
                    }
                }
            }
        }

        /// <summary>
        /// Stores the typed code. Only when it differs from the stored one does it pass the code
        /// and the current mode to the worker and set manualEvent; for example, mode index 1 gives
        /// bestShot true.
        /// </summary>
        private void ActivationCode_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (appSettings != null)
            {
                bool CodeIsChanged = false;
                if (appSettings.ActivationCode != ((TextBox)sender).Text)
                {
                    CodeIsChanged = true;
                }
                appSettings.ActivationCode = ((TextBox)sender).Text;

                if (CodeIsChanged && this.waitingThread != null)
                {
                    this.waitingThread.bestShot = appSettings.CameraMode == (int)Settings.Mode.BestShot;
                    this.waitingThread.activationCode = ((TextBox)sender).Text;
                    manualEvent.Set();
                }
            }
        }

        //Updates Thread - execute when text changes in Camera code textbox   
        internal void TextBoxChanged(string text)
        {
            // Runs on the UI thread, queued by the worker, and finds the label by its name in the
            // markup.
            Label statusLabel = (Label)this.FindName("StatusLabel");

            statusLabel.Content = text;
        }
       
        /// <summary>
        /// Replaces the constructor defaults with the settings stored for this version, which the
        /// control Loaded handlers then read.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.appSettings = db_model.LoadAppSettings(version);
        }

        /// <summary>
        /// The stored Duration may be null, which leaves the check box in its undetermined state.
        /// </summary>
        private void Duration_CheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((CheckBox)sender).IsChecked = appSettings.Duration;
        }
    
        /// <summary>
        /// Setting the index raises Mode_ComboBox_SelectionChanged with the value already held in
        /// CameraMode, so old and new match and no wipe happens.
        /// </summary>
        private void Mode_ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((ComboBox)sender).SelectedIndex = appSettings.CameraMode;
        }

        /// <summary>
        /// Setting Text raises the text handler. When the stored code is not null, the text then
        /// equals it, so no check is signalled.
        /// </summary>
        private void ActivationCode_TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).Text = appSettings.ActivationCode;
        }

        /// <summary>
        /// Reads the selected item's Content as an integer, so an item must be selected and hold
        /// numeric text; for example, an item "15" stores 15.
        /// </summary>
        private void Duration_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (appSettings != null)
            {
                int SelectedIndex = ((ComboBox)sender).SelectedIndex;
                ComboBoxItem Item = (ComboBoxItem)((ComboBox)sender).Items.GetItemAt(SelectedIndex);
                appSettings.CameraDurationTime = Convert.ToInt32(Item.Content);
            }
            
        }

        /// <summary>
        /// Shows the stored number as text, for example 20 as "20".
        /// </summary>
        private void Duration_ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((ComboBox)sender).Text = appSettings.CameraDurationTime.ToString();
        }

        /// <summary>
        /// Parses the selected item's content the same way as the duration combo, but stores it in
        /// TransitionTime.
        /// </summary>
        private void Transition_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (appSettings != null)
            {
                int SelectedIndex = ((ComboBox)sender).SelectedIndex;
                ComboBoxItem Item = (ComboBoxItem)((ComboBox)sender).Items.GetItemAt(SelectedIndex);
                appSettings.TransitionTime = Convert.ToInt32(Item.Content);
            }
        }

        private void Transition_ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((ComboBox)sender).Text = appSettings.TransitionTime.ToString();
        }

        /// <summary>
        /// Stores the selected index itself, not the item's content as the duration and transition
        /// combos do, so -1 is stored when nothing is selected.
        /// </summary>
        private void Storage_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (appSettings != null)
            {
                appSettings.StorageLimit = ((ComboBox)sender).SelectedIndex;
            }
        }

        /// <summary>
        /// Restores the selection by index, the same way the handler above stores it.
        /// </summary>
        private void Storage_ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((ComboBox)sender).SelectedIndex = appSettings.StorageLimit;
        }

        
    }
}
