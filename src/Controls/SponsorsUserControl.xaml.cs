/*
 * Shows sponsor or distributor logos one after another in a single image control, fading each new
 * logo in over the previous one. PrepareImage decodes image bytes into BitmapImage objects and
 * shows the first one through NextImage. With two or more images it starts a background thread
 * running WaitingThread.Run. That thread waits on the static autoEvent, lets the current duration
 * pass, then raises Changed, and the handler posts NextImage to the UI dispatcher. NextImage
 * resets autoEvent while it changes the display and sets it afterwards, so timing for a logo
 * starts only once that logo is shown.
 */
using LorveLin.ViewModel;
using LorveLin.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace LorveLin.Controls {
    /// <summary>
    /// Logika interakcji dla klasy SponsorsUserControl.xaml
    /// </summary>
    public partial class SponsorsUserControl : UserControl {

        /// <summary>
        /// Raised on the worker thread when a logo's time is up, with the WaitingThread as sender.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Timer state for the worker thread: the control writes wait and duration, and Run reads
        /// them; duration is in whole seconds.
        /// </summary>
        public class WaitingThread{
            private SponsorsUserControl parentCtrl;
            public int duration;

            public bool wait{get;set;}

            public WaitingThread(SponsorsUserControl parentCtrl, int duration)
            {
                this.parentCtrl = parentCtrl;
                this.duration = duration;
                this.wait = false;
            }

            /// <summary>
            /// Until wait is cleared, waits up to 350 ms at a time for autoEvent. Once it is
            /// signaled, restarts the clock, sleeps in 250 ms steps until duration whole seconds
            /// have passed or wait is cleared, and raises Changed either way. Elapsed seconds use
            /// integer division, so with duration 2 the wait ends at the first check at or after 2
            /// s, about 2 to 2.25 s in all.
            /// </summary>
            public void Run()
            {
                long start_ticks, elapsed = 0;
                start_ticks = DateTime.Now.Ticks;

                while (wait)
                {
                    if (autoEvent.WaitOne(350))
                    {
                        start_ticks = DateTime.Now.Ticks;
                        while (elapsed < duration && wait)
                        {
                            elapsed = (DateTime.Now.Ticks - start_ticks) / TimeSpan.TicksPerSecond;
                            Thread.Sleep(250);
                        }
                        elapsed = 0;
                        if (parentCtrl != null && parentCtrl.Changed != null)
                        {
                            parentCtrl.Changed(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static, so one event is shared by every instance; as a ManualResetEvent it stays
        /// signaled after Set until NextImage calls Reset.
        /// </summary>
        public static ManualResetEvent autoEvent = new ManualResetEvent(false);

        protected internal System.Windows.Window parentWindow;
        protected internal Image imageCtrl, backgroundImageCtrl;
        /// <summary>
        /// Logo metadata kept index-aligned with imagesList by the list overload of PrepareImage;
        /// the byte-array overload sets it to null, so NextImage then sizes from pixels only.
        /// </summary>
        protected internal List<Sponsor_logo> imageDataList;

        protected internal Distributor_Logo distrImgData;
        protected internal List<BitmapImage> imagesList;
        public MainViewModel viewModel;

        /// <summary>
        /// BottomLeft, TopRight, Main and Distributor pick the corner both images align to; the
        /// value is also passed to GetImageBlobFromFile.
        /// </summary>
        protected internal String Type="";

        /// <summary>
        /// Largest size the control takes from a bitmap or from metadata; larger values leave the
        /// current Width or Height as it was.
        /// </summary>
        private const int MaxLogoWidth = 250;
        private const int MaxLogoHeight = 250;

        private delegate void NoArgVoidDelegate();
        WaitingThread waitingThread;
        Thread workerThread;

        /// <summary>
        /// Index of the next logo NextImage will show, not the one on screen.
        /// </summary>
        int imageIndex;

        public SponsorsUserControl(Window parent, String Type, MainViewModel viewModel)
        {
            InitializeComponent();
            waitingThread = new WaitingThread(this, 2);
            parentWindow = parent;

            imageCtrl = (Image)this.FindName("SponsorImage");
            backgroundImageCtrl = (Image)this.FindName("SponsorImageBackround");
            this.Type = Type;

            imagesList = new List<BitmapImage>();

            this.viewModel = viewModel;
            this.Changed += SponsorsUserControl_Changed;
            // Other Type values keep the alignment set in XAML.
            if (!string.IsNullOrEmpty(Type) && imageCtrl != null && backgroundImageCtrl != null) {
               if (Type == "BottomLeft")
                {
                    imageCtrl.VerticalAlignment = VerticalAlignment.Bottom;
                    imageCtrl.HorizontalAlignment = HorizontalAlignment.Left;
                    backgroundImageCtrl.VerticalAlignment = VerticalAlignment.Bottom;
                    backgroundImageCtrl.HorizontalAlignment = HorizontalAlignment.Left;
                } else if (Type == "TopRight")
                {
                    imageCtrl.VerticalAlignment = VerticalAlignment.Top;
                    imageCtrl.HorizontalAlignment = HorizontalAlignment.Right;
                    backgroundImageCtrl.VerticalAlignment = VerticalAlignment.Top;
                    backgroundImageCtrl.HorizontalAlignment = HorizontalAlignment.Right;
                } else if (Type == "Main")
                {
                    imageCtrl.VerticalAlignment = VerticalAlignment.Top;
                    imageCtrl.HorizontalAlignment = HorizontalAlignment.Left;
                    backgroundImageCtrl.VerticalAlignment = VerticalAlignment.Top;
                    backgroundImageCtrl.HorizontalAlignment = HorizontalAlignment.Left;
                }
                else if (Type == "Distributor")
                {
                    imageCtrl.VerticalAlignment = VerticalAlignment.Bottom;
                    imageCtrl.HorizontalAlignment = HorizontalAlignment.Right;
                    backgroundImageCtrl.VerticalAlignment = VerticalAlignment.Bottom;
                    backgroundImageCtrl.HorizontalAlignment = HorizontalAlignment.Right;
                }
            }
        }

        ~SponsorsUserControl()
        {
            StopThreads();
        }

        /// <summary>
        /// Called on the worker thread, so NextImage is queued on the application dispatcher; once
        /// StopThreads has nulled workerThread, events are ignored.
        /// </summary>
        void SponsorsUserControl_Changed(object sender, EventArgs e)
        {
            if (workerThread != null){
                Application.Current.Dispatcher.BeginInvoke(new NoArgVoidDelegate(NextImage));
            }
        }


        /// <summary>
        /// Shows imagesList[imageIndex] and advances the index. Once the index is past the end, it
        /// resets to 0 and clears wait, ending the worker's loop with the last logo still on
        /// screen. Pixel size is applied first and positive metadata sizes override it, each only
        /// up to 250: a 300 x 120 bitmap without metadata size keeps the current Width and gets
        /// Height 120.
        /// </summary>
        protected void NextImage()
        {

            if (imagesList != null && imageIndex < imagesList.Count && waitingThread != null && viewModel != null)
            {
                SponsorsUserControl.autoEvent.Reset();
                if (imagesList != null && imagesList.Count > imageIndex )
                {
                    if (imagesList[imageIndex].PixelWidth <= MaxLogoWidth){
                        Width = imagesList[imageIndex].PixelWidth;
                    }
                    if (imagesList[imageIndex].PixelHeight <= MaxLogoHeight){
                        Height = imagesList[imageIndex].PixelHeight;
                    }
                }
                if (imageDataList != null && imageDataList.Count > imageIndex){
                    // Falls back to the CameraDurationTime setting; a logo's own duration replaces
                    // it only when positive.
                    waitingThread.duration = viewModel.GetApplicationSettings().CameraDurationTime;
                    if (imageDataList[imageIndex].duration != null){
                        if (imageDataList[imageIndex].duration > 0){
                            waitingThread.duration = (int)imageDataList[imageIndex].duration;
                        }
                    }
                    if (imageDataList[imageIndex].width != null){
                        if (imageDataList[imageIndex].width > 0 && imageDataList[imageIndex].width <= MaxLogoWidth){
                            Width = (int)imageDataList[imageIndex].width;
                        }
                    }
                    if (imageDataList[imageIndex].height != null){
                        if (imageDataList[imageIndex].height > 0 && imageDataList[imageIndex].height <= MaxLogoHeight){
                            Height = (int)imageDataList[imageIndex].height;
                        }
                    }
                }

                imageCtrl.Source = imagesList[imageIndex];
                // The new logo fades in over one second while the previous logo, moved to the
                // background image, fades out over the same second; the first logo has nothing
                // behind it.
                DoubleAnimation opacityImageAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
                opacityImageAnimation.Completed += opacityImageAnimation_Completed;
                imageCtrl.BeginAnimation(UserControl.OpacityProperty, opacityImageAnimation);

                if (imageIndex > 0){
                    DoubleAnimation opacityBackgroundImageAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1));
                    backgroundImageCtrl.Source = imagesList[imageIndex-1];
                    backgroundImageCtrl.BeginAnimation(UserControl.OpacityProperty, opacityBackgroundImageAnimation);
                }
                Visibility = System.Windows.Visibility.Visible;

                SponsorsUserControl.autoEvent.Set();
                imageIndex++;
            }
            else 
            {
                imageIndex = 0;
                waitingThread.wait = false;
            }
        }

        void opacityImageAnimation_Completed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stops any running slideshow, clears the old images and decodes each logo it can load,
        /// then shows the first. Logos whose web_path gives no file name, or whose bytes are not
        /// found, are left out of both lists, keeping them the same length. Returns false only if
        /// imagesList or waitingThread is null; a null or empty list leaves the control collapsed.
        /// </summary>
        public bool PrepareImage(List<Sponsor_logo> imageDataList)
        {
            StopThreads();

            if (imagesList == null || waitingThread == null)
            {
                return false;
            }
            this.Background = null;
            imageCtrl.Source = null;
            imageIndex = 0;
            imagesList.Clear();

            this.imageDataList = new List<Sponsor_logo>();

            Width = 250;
            Height = 250;        
            Visibility = System.Windows.Visibility.Collapsed;
            if (viewModel != null && imageDataList != null && imageDataList.Count > 0)
            {
                foreach (Sponsor_logo sponsorlogoData in imageDataList)
                {
                    if (ImageViewer.doExit == true) { break; } //User is closing the application
                    string fileName = "";
                    if (!string.IsNullOrEmpty(sponsorlogoData.web_path))
                    {
                        if (DownloadHandler.GetFileNameFromWebName(sponsorlogoData.web_path) != null)
                        {
                            fileName = DownloadHandler.GetFileNameFromWebName(sponsorlogoData.web_path);
                        }
                        else
                        {
                            continue;
                        }
                    }


                    byte[] imgData = viewModel.GetImageBlobFromFile(fileName, Type);

                    if (imgData != null)
                    {
                        MemoryStream ms = new MemoryStream(imgData);
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        imagesList.Add(bitmap);
                        this.imageDataList.Add(sponsorlogoData);
                    }
                }
                NextImage();
                // One logo needs no timer, so the worker runs only for two or more images.
                if (imagesList.Count > 1)
                {
                    waitingThread.wait = true;
                    // Replaces the duration NextImage just set with the first logo's value
                    // whenever it is present, without the positive-value check.
                    if (this.imageDataList[0].duration != null)
                    {
                        waitingThread.duration = (int)this.imageDataList[0].duration;
                    }
                    workerThread = new Thread(new ThreadStart(waitingThread.Run));
                    workerThread.IsBackground = true;
                    workerThread.Start();
                }
            }
            return true;
        }

        /// <summary>
        /// Shows one image from raw bytes with no metadata and no timer; with imageDataList null,
        /// NextImage sizes from pixels only. A null array leaves the control collapsed and empty.
        /// </summary>
        public bool PrepareImage(byte[] imgData)
        {
            StopThreads();

            if (imagesList == null)
            {
                return false;
            }
            this.Background = null;
            imageCtrl.Source = null;
            imageIndex = 0;
            imagesList.Clear();
            imageDataList = null;

            Width = 250;
            Height = 250;
            Visibility = System.Windows.Visibility.Collapsed;

            if (imgData != null){
                byte[] data = imgData;
                if (data != null){
                    MemoryStream ms = new MemoryStream(data);
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    imagesList.Add(bitmap);
                }
                NextImage();
            }
            return true;
        }

        /// <summary>
        /// Clears wait so Run's loops end, then aborts and joins a live worker so it raises no
        /// further Changed; nulling workerThread makes the Changed handler ignore events.
        /// </summary>
        public void StopThreads()
        {
            if (waitingThread != null)
            {
                waitingThread.wait = false;
            }
            if (workerThread != null){
                if (workerThread.IsAlive){
                    workerThread.Abort();
                    workerThread.Join();
                }
            }
            workerThread = null;
        }
    }
}
