/*
 * Shows one horizontal slice of a shared panoramic image in a window and pans it. SetImageData
 * loads the image bytes from the viewer's view model and rescales them to the virtual screen
 * height. AddHotSpots then draws the initial hotspot icons and titles into the pixels, and the
 * result is stored in static fields shared by every instance, so a load made through one window
 * feeds all of them. PrepareImageData crops or offsets that image for the window's index; for
 * "360" or missing angles it hands off to PrepareSecondImageData, which tiles copies into a wider
 * strip. RotationMove animates the X translation with a storyboard, and Reset pauses or tears it
 * down; SetViewer must run first, since loading and animating return early without a viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Drawing.Imaging;

namespace LorveLin.Controls
{
    public partial class ImageUserControl : UserControl
    {
        /// <summary>
        /// The scaled image with hotspots drawn in, built by SetImageData; it is static, so every
        /// instance reads the same one, and its StreamSource stays open because
        /// PrepareSecondImageData decodes it again.
        /// </summary>
        protected internal static BitmapImage bmpImage = null;
        protected internal Image imageCtrl;
        /// <summary>
        /// Left edge, in image pixels, of the slice cropped for the window most recently prepared;
        /// PrepareImageData resets it to 0 for window 1 and recomputes it for each window.
        /// </summary>
        protected internal static int currentXPos = 0;
        /// <summary>
        /// Metadata of the current image (pan speed, pan delay, view direction, background colour);
        /// SetImageData sets it to null when the bytes cannot be fetched or decoded, and the other
        /// methods then do nothing.
        /// </summary>
        internal static ImageData imgData;
        /// <summary>
        /// Position record from the view model; its angle string picks the layout: "360" uses the
        /// tiled strip, any other non-empty value pans back and forth.
        /// </summary>
        protected internal static Position imgPosition = null;
        /// <summary>
        /// Cleared by PrepareImageData and SetBackground when the image is no wider than the
        /// virtual screen or the pan speed is zero, and set again by SetImageData; while false,
        /// RotationMove returns without animating.
        /// </summary>
        private static bool animate = true;
        /// <summary>
        /// Source of the view model; stays null until SetViewer runs.
        /// </summary>
        private ImageViewer viewer;
        /// <summary>
        /// Storyboard started by RotationMove, kept so Reset can pause, stop or drop it.
        /// </summary>
        protected internal Storyboard pathAnimationStoryboard;
        protected internal int indexOfWindow;
        /// <summary>
        /// Host window; its Width and Height size the slices, strips and offsets below.
        /// </summary>
        protected internal Window parent;

        /// <summary>
        /// Hotspot records and their decoded icons for the current image, rebuilt by AddHotSpots on
        /// every load.
        /// </summary>
        private List<Hotspots> hotSpotsList;
        private List<BitmapImage> bmpHotSpots;

        public ImageUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML is loaded before FindName looks up
        /// MainImage. Left alignment makes the image's translate offsets count from the control's
        /// left edge.
        /// </summary>
        public ImageUserControl(Window parent, int indexOfwindow) : this()
        {
            this.parent = parent;
            this.indexOfWindow = indexOfwindow;
            (FindName("MainImage") as Image).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            imageCtrl = (FindName("MainImage") as Image);
        }

        /// <summary>
        /// With pause_only, a running storyboard is only paused and stays registered. Otherwise it
        /// is stopped, its target name is unregistered, the control's transform is cleared and the
        /// storyboard is dropped. Returns true on every path.
        /// </summary>
        public bool Reset(bool pause_only = false)
        {
            if (pathAnimationStoryboard != null)
            {
                if (pathAnimationStoryboard.HasAnimatedProperties)
                {
                    if(pause_only)
                        pathAnimationStoryboard.Pause();
                    else
                        pathAnimationStoryboard.Stop();
                }

                if (!pause_only)
                {
                    // Removes the target name that RotationMove registered for the storyboard.
                    this.UnregisterName("AnimatedTranslateTransform");
                    this.RenderTransform = null;
                    pathAnimationStoryboard = null;
                }
               
            }
            return true;
        }

        public bool RotationMove()
        {
            
            // Pauses any earlier pan before checking inputs, so even a failed or skipped call
            // leaves the old animation halted.
            Reset(true);

            if (imgData == null || viewer == null || viewer.viewModel == null || bmpImage == null)
            {
                return false;
            }

            // Reports success while the image stays still, for images that SetBackground or
            // PrepareImageData marked as not worth panning.
            if (!animate)
            {
                return true;
            }

            int duration = viewer.viewModel.GetApplicationSettings().CameraDurationTime;
            int calcDurationTime = 0;
            
            // Initial_auto_pan acts as pixels per second: its absolute value divides the travel
            // distance to give the duration in seconds, and its sign picks the direction. A zero
            // speed skips the whole block.
            if (imageCtrl != null && imageCtrl.Source != null && imgData.Initial_auto_pan != 0)
            {
                // A fresh name scope on each call lets RegisterName succeed even though
                // Reset(true) left the previous name registered; Begin later resolves the target
                // name through this scope.
                NameScope.SetNameScope(this, new NameScope());
                System.Windows.Media.TranslateTransform transform = new System.Windows.Media.TranslateTransform();

                this.RegisterName("AnimatedTranslateTransform", transform);

                this.RenderTransform = transform;

                // Width of whatever imageCtrl currently shows, which PrepareImageData may have set
                // to a crop or to the tiled strip, not necessarily bmpImage.
                int width = (imageCtrl.Source as System.Windows.Media.Imaging.BitmapSource).PixelWidth;
                DoubleAnimationUsingPath animation = new DoubleAnimationUsingPath();

                PathGeometry gm = new PathGeometry();

                // Fallback duration, kept when no path is added below; integer division, e.g. a
                // 1920-wide window and a pan of -40 give 48 seconds.
                calcDurationTime = (int) parent.Width / (Math.Abs(imgData.Initial_auto_pan));

                // In the "360" case the pan travels the full pixel width of the displayed source;
                // e.g. an 11520-wide strip at pan 40 takes 288 seconds, moving X from 0 to -11520.
                if (imgPosition != null && !string.IsNullOrEmpty(imgPosition.angle) && imgPosition.angle == "360")
                {
                    calcDurationTime = width / (Math.Abs(imgData.Initial_auto_pan));

                    // A negative pan moves the content right (positive X), a positive one moves it
                    // left.
                    if (imgData.Initial_auto_pan < 0)
                    {
                        gm.AddGeometry(new LineGeometry(
                        new System.Windows.Point(0.0f,0.0f), new System.Windows.Point(width,0.0f)));
                        Trace.TraceInformation("RotationMove  width {0}  \n", width);
                    }
                    else if (imgData.Initial_auto_pan > 0)
                    {
                        gm.AddGeometry(new LineGeometry(
                        new System.Windows.Point(0.0f,0.0f),new System.Windows.Point(-width,0.0f)));
                        Trace.TraceInformation("RotationMove  width {0}  \n", -width);
                    }
                }
                else
                {
                    // The image's overflow beyond the virtual screen is split evenly across
                    // screens, the same distance PrepareImageData uses as xOffset. E.g. a
                    // 5760-wide image, a 3840-wide desktop and 2 screens give 960 px, taking 24 s
                    // at pan 40. With no overflow the path stays empty.
                    int widthToMove = (bmpImage.PixelWidth - (int)(SystemParameters.VirtualScreenWidth)) / viewer.screenCount;
                    if (widthToMove > 0)
                    {
                        calcDurationTime = widthToMove / (Math.Abs(imgData.Initial_auto_pan));

                        if (imgData.Initial_auto_pan < 0)
                        {
                            gm.AddGeometry(new LineGeometry(
                            new System.Windows.Point(0.0f,0.0f), new System.Windows.Point(widthToMove,0.0f)));
                            Trace.TraceInformation("RotationMove  widthToMove {0}  \n", widthToMove);
                        }
                        else if (imgData.Initial_auto_pan > 0)
                        {
                            gm.AddGeometry(new LineGeometry(
                            new System.Windows.Point(0.0f,0.0f),new System.Windows.Point(-widthToMove,0.0f)));
                            Trace.TraceInformation("RotationMove  widthToMove {0}  \n", -widthToMove);
                        }
                    }
                }

                // Only the X coordinate of the path drives TranslateTransform.X; the path is
                // frozen before the animation is.
                animation.PathGeometry = gm;
                gm.Freeze();
                animation.Duration = TimeSpan.FromSeconds(calcDurationTime);
                animation.Source = PathAnimationSource.X;
                
                // A storyboard frozen by an earlier call cannot take new children, so a new one is
                // made; Reset(false) leaves the field null.
                if (pathAnimationStoryboard == null || pathAnimationStoryboard.IsFrozen)
                {
                    pathAnimationStoryboard = new Storyboard();
                }
                
                Storyboard.SetTargetName(animation, "AnimatedTranslateTransform");
                Storyboard.SetTargetProperty(animation, new PropertyPath(System.Windows.Media.TranslateTransform.XProperty));

                animation.Freeze();

                // Angles other than "360" swing back and forth forever; the "360" case, and a
                // missing position or angle, runs once.
                if (imgPosition != null && !string.IsNullOrEmpty(imgPosition.angle) && imgPosition.angle != "360")
                {
                    pathAnimationStoryboard.AutoReverse = true;
                    pathAnimationStoryboard.RepeatBehavior = RepeatBehavior.Forever;
                }

                pathAnimationStoryboard.Children.Add(animation);

                // Panning starts only after Auto_pan_delay seconds.
                pathAnimationStoryboard.BeginTime = TimeSpan.FromSeconds(imgData.Auto_pan_delay);

                pathAnimationStoryboard.Freeze();

                // Passing true makes the storyboard controllable, which the Pause and Stop calls
                // in Reset need in order to act on this run.
                pathAnimationStoryboard.Begin(this, true);

                // Resets DownloadHandler.canSaveAutoEvent only after panning has actually been
                // started.
                LorveLin.Web.DownloadHandler.canSaveAutoEvent.Reset();
                
            }

            return true;
        }

        /// <summary>
        /// Fetches the bytes for imgData.WebImageID, decodes them once to read their size, and
        /// redraws them at virtual screen height with the same aspect ratio. AddHotSpots draws the
        /// hotspots for imgIdReady onto the result, which is stored frozen in bmpImage. A failed
        /// fetch or decode leaves imgData null; a drawing failure leaves bmpImage null. Only
        /// ArgumentException is caught, and other exceptions propagate.
        /// </summary>
        public void SetImageData (long imgIdReady, ImageData p_imgData)
        {
            Reset(true);

            if (p_imgData == null || viewer == null || viewer.viewModel == null)
            {
                return;
            }

            // Re-enables panning for the new image; PrepareImageData or SetBackground may turn it
            // off again.
            animate = true;

            imgData = p_imgData;

            imgPosition = viewer.viewModel.GetImagePosition(imgData.WebImageID);
            // Cleared before loading, so a failed load cannot leave the previous image paired with
            // the new metadata.
            bmpImage = null;

            byte[] img = viewer.viewModel.GetImageBlob
                (imgData.WebImageID, "", viewer.viewModel.GetElement());
            
            if (img == null)
            {
                imgData = null;
                return;
            }

            BitmapImage bitmapImage = null;

            MemoryStream stream = null;
            try
            {
                // This WPF decode only supplies the pixel size; the decoded bitmap is dropped once
                // that size is read.
                stream = new MemoryStream(img);
                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
            }
            catch (ArgumentException ex)
            {
                // Decode failures are logged along with memory use before and after a forced
                // collection; the checks that follow decide whether to continue.
                Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);

                if (ex.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                Trace.TraceInformation(" Memory  {0} \n"
                    , GC.GetTotalMemory(false));
                GC.Collect();
                Trace.TraceInformation(" Memory after GC {0} \n"
                    , GC.GetTotalMemory(true));
            }

            int PixelWidth = 0;
            int PixelHeight = 1;

            if (bitmapImage == null || stream == null)
            {
                imgData = null;
                return;
            }
            PixelWidth = bitmapImage.PixelWidth;
            PixelHeight = bitmapImage.PixelHeight;
            bitmapImage = null;

            // Aspect ratio of the source; e.g. a 4000x1000 image on a 1080-high desktop becomes
            // 4320x1080.
            double k = (double)PixelWidth / PixelHeight;

            // The desktop height is truncated to whole pixels before scaling.
            double newBmpHeight = (int)SystemParameters.VirtualScreenHeight;

            double newBmpWidth = newBmpHeight * k;


            System.Drawing.Image bmp = null;
            try
            {
                 // Decoded a second time, from the same stream, as a System.Drawing image so GDI+
                 // can draw it.
                 bmp = System.Drawing.Image.FromStream(stream);
            }
            catch (ArgumentException ex)
            {
                Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);

                if (ex.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                Trace.TraceInformation(" Memory  {0} \n"
                    , GC.GetTotalMemory(false));
                GC.Collect();
                Trace.TraceInformation(" Memory after GC {0} \n"
                    , GC.GetTotalMemory(true));
            }

            if (bmp == null)
            {
                imgData = null;
                return;
            }

            try
            {
                System.Drawing.Graphics g = null;
                Trace.TraceInformation("newBmpWidth, newBmpHeight =  {0}  {1}\n", newBmpWidth, newBmpHeight);
                // The target bitmap's size is truncated to whole pixels.
                System.Drawing.Bitmap newBmp = new System.Drawing.Bitmap((int)newBmpWidth, (int)newBmpHeight);
                
                if (newBmp != null)
                {
                    g = System.Drawing.Graphics.FromImage(newBmp);
                    if (g != null)
                    {
                        g.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, (int)newBmpWidth, (int)newBmpHeight));

                        // The scale factors are source size over new size (4000/4320, about 0.93,
                        // in the example); AddHotSpots divides hotspot coordinates by them.
                        // Hotspots are drawn before saving, so they become part of the pixels.
                        AddHotSpots(imgIdReady, g, PixelWidth / newBmpWidth, PixelHeight / newBmpHeight);

                        // This stream is not disposed: it becomes bmpImage.StreamSource, which
                        // PrepareSecondImageData decodes again later.
                        MemoryStream ms = new MemoryStream();
                        newBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

                        g.Dispose();
                        newBmp.Dispose();
                        bmp.Dispose();

                        bmpImage = new BitmapImage();
                        bmpImage.BeginInit();

                        bmpImage.StreamSource = ms;

                        bmpImage.EndInit();
                        // Freezing makes the shared image unchangeable and usable from any thread.
                        bmpImage.Freeze();
                    }
                }
            }
            catch (ArgumentException ex)
            {
                Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);
               
                if (ex.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                Trace.TraceInformation(" Memory  {0} \n"
                    , GC.GetTotalMemory(false));
                GC.Collect();
                Trace.TraceInformation(" Memory after GC {0} \n"
                    , GC.GetTotalMemory(true));
            }
        }

        /// <summary>
        /// Must be called before SetImageData, RotationMove, AddHotSpots or PrepareSecondImageData;
        /// these return early while no viewer is set.
        /// </summary>
        public void SetViewer(ImageViewer imageViewer)
        {
            this.viewer = imageViewer;
        }

        /// <summary>
        /// Lays out the current image for window windowIndex (1-based) of screenCount windows,
        /// either by cropping and offsetting bmpImage or by delegating to PrepareSecondImageData.
        /// Returns null on every path; the result is applied to imageCtrl.Source and the transforms
        /// instead.
        /// </summary>
        public CroppedBitmap PrepareImageData(int screenCount, int windowIndex, bool mainScreen = true)
        {
            if (bmpImage != null && imgData != null)
            {
                // The same panning rule as SetBackground: an image that fits the desktop, or has
                // no pan speed, stays still.
                if (bmpImage.PixelWidth <= SystemParameters.VirtualScreenWidth || imgData.Initial_auto_pan == 0)
                {
                    animate = false;
                }

                double k = SystemParameters.VirtualScreenHeight / SystemParameters.VirtualScreenWidth;
                int calcHeight = (int)(bmpImage.PixelHeight / k);
                int skippedPixels = ImageUserControl.currentXPos;
                int xOffset = 0;
                int xPosition = ImageUserControl.currentXPos;

                // Window 1 starts a new layout pass, so the shared crop offset is reset to 0 for
                // it.
                if (imgPosition != null && windowIndex == 1)
                {
                    System.Windows.Media.TranslateTransform transform = new System.Windows.Media.TranslateTransform(0f, 0f);
                    this.RenderTransform = transform;

                    ImageUserControl.currentXPos = 0;

                    int? initial_view_direction = null;
                    int? angle = null;
                    try
                    {
                        initial_view_direction = Convert.ToInt32(imgData.Initial_view_direction);
                        angle = Convert.ToInt32(imgPosition.angle);
                    }
                    catch(Exception ex)
                    {
                        Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);

                        if (ex.InnerException != null)
                        {
                            Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                        }
                    }

                    if ((angle != null) && (initial_view_direction != null))
                    {
                        if (angle != null && angle != 0)
                        {
                            if (initial_view_direction <= angle)
                                xPosition = (int)((double)calcHeight / (double)angle) * (int)initial_view_direction;
                        }
                    }

                    if (!animate && ImageUserControl.currentXPos > 0)
                    {
                        double reqWidth = xPosition + SystemParameters.VirtualScreenWidth;

                        double avgImageWidth = bmpImage.PixelWidth;

                        skippedPixels = currentXPos;
                    }
                    ImageUserControl.currentXPos = 0;
                }

                // One zeroed transform instance is given to both the control and the image,
                // clearing the offsets left by any earlier layout.
                System.Windows.Media.TranslateTransform identityTransform = new System.Windows.Media.TranslateTransform(0f, 0f);
                this.RenderTransform = identityTransform;
                this.imageCtrl.RenderTransform = identityTransform;

                // The control is sized to the full image; the window clips whatever falls outside
                // it.
                Height = bmpImage.PixelHeight;
                Width = bmpImage.PixelWidth;

                // A still image that fits the desktop is centred across the whole virtual screen,
                // and each window shows the part that falls on it.
                if (!animate && bmpImage.PixelWidth <= SystemParameters.VirtualScreenWidth)
                {
                    Trace.TraceInformation
                        ("PrepareImageData::!animate  bmpImage.PixelWidth {0}  System.Windows.SystemParameters.VirtualScreenWidth {1}\n", bmpImage.PixelWidth, SystemParameters.VirtualScreenWidth);

                    // Centring margin; e.g. a 3840-wide desktop and a 3000-wide image give 420.
                    int xMove = ((int)SystemParameters.VirtualScreenWidth - bmpImage.PixelWidth) / 2;
                    
                    Trace.TraceInformation("PrepareImageData  xMove {0}  {1} \n", xMove, imgData.WebImageID);
                    
                    // Window n's crop starts at (n-1)*(window width - xMove). With 1920-wide
                    // windows, window 1 starts at 0 and shows pixels 0-1500 at screen x 420-1920;
                    // window 2 starts at 1500 and continues at its own left edge.
                    ImageUserControl.currentXPos = (int)((windowIndex - 1) * (this.parent.Width - xMove));
                    Int32Rect cropRect = new Int32Rect();
                    cropRect.X = ImageUserControl.currentXPos;
                    cropRect.Y = 0;
                    cropRect.Width = bmpImage.PixelWidth - ImageUserControl.currentXPos;
                    cropRect.Height = bmpImage.PixelHeight;
                    

                    Width = bmpImage.PixelWidth;

                    this.UpdateLayout();

                    imageCtrl.Source = null;

                    // A window whose start lies beyond the image's right edge gets no source,
                    // since a crop needs a positive width.
                    if (cropRect.Width > 0)
                    {
                        imageCtrl.Source = new CroppedBitmap(bmpImage, cropRect);
                    }

                    // Only window 1 is shifted; the other windows show their crops from their left
                    // edges.
                    if (windowIndex == 1)
                    {
                        // An image narrower than one window on several screens is shifted so it
                        // straddles the border between windows. E.g. a 1000-wide image and
                        // 1920-wide windows give X 1420, putting pixels 0-500 in window 1, while
                        // window 2's crop starts at 500.
                        if (bmpImage.PixelWidth < (int)(this.parent.Width))
                        {
                            if (screenCount > 1)
                            {
                                TranslateTransform translateTransform = new TranslateTransform((this.parent.Width - (bmpImage.PixelWidth)/2),
                                                                                0f);

                                    this.imageCtrl.RenderTransform = translateTransform;

                                Trace.TraceInformation("PrepareImageData 1:  tr.x {0}  xMove {1}  \n", translateTransform.X, xMove);
                            }
                            else
                            {
                                TranslateTransform translateTransform = new TranslateTransform(xMove, 0f);

                                this.imageCtrl.RenderTransform = translateTransform;
                                Trace.TraceInformation("PrepareImageData 2:  tr.x {0}  xMove {1}  \n", translateTransform.X, xMove);
                            }

                        }
                        else
                        {
                            // Both remaining cases shift window 1 by the same centring margin
                            // xMove.
                            if (screenCount == 1 || bmpImage.PixelWidth - xMove < this.parent.Width)
                            {
                                TranslateTransform translateTransform = new TranslateTransform(xMove, 0f);
                                this.imageCtrl.RenderTransform = translateTransform;

                                Trace.TraceInformation("PrepareImageData 3:  tr.x {0}  xMove {1}  \n", translateTransform.X, xMove);
                            }
                            else if (bmpImage.PixelWidth > (int)this.parent.Width && screenCount > 1)
                            {
                                TranslateTransform translateTransform = new TranslateTransform(xMove, 0f);
                                this.imageCtrl.RenderTransform = translateTransform;

                                Trace.TraceInformation("PrepareImageData 4:  tr.x {0}  xMove {1}  \n", translateTransform.X, xMove);
                            }
                        }
                    }
                }
                else
                {
                    // Back-and-forth panning for angles other than "360"; a missing position or
                    // angle goes to the tiled strip instead.
                    if (imgPosition != null && !string.IsNullOrEmpty(imgPosition.angle) && imgPosition.angle != "360")
                    {
                        xPosition = 0;

                        if (xPosition + SystemParameters.VirtualScreenWidth < bmpImage.PixelWidth)
                        {
                            // The overflow is split per screen, matching the distance RotationMove
                            // travels; e.g. a 5760 image, a 3840 desktop and 2 screens give 960.
                            xOffset = (bmpImage.PixelWidth - (int)SystemParameters.VirtualScreenWidth) / screenCount;
                        }

                        // Each window crops from its own multiple of the window width: with
                        // 1920-wide windows, window 2 starts at 1920.
                        ImageUserControl.currentXPos = (int)((windowIndex - 1) * (this.parent.Width));

                        Int32Rect cropRect = new Int32Rect();
                        cropRect.X = ImageUserControl.currentXPos;
                        cropRect.Y = 0;
                        cropRect.Width = bmpImage.PixelWidth - ImageUserControl.currentXPos;
                        cropRect.Height = bmpImage.PixelHeight;

                        Width = bmpImage.PixelWidth;

                        this.UpdateLayout();

                        if (cropRect.Width > 0)
                        {
                            imageCtrl.Source = new CroppedBitmap(bmpImage, cropRect);
                            // The whole control is shifted left by xOffset; when RotationMove
                            // animates, it replaces this RenderTransform with its own transform.
                            TranslateTransform tr = new TranslateTransform(-xOffset, 0f);
                            this.RenderTransform = tr;
                        }
                        else
                        {
                            imageCtrl.Source = null;
                        }

                    }
                    else
                    {
                        // The "360" case, or no usable position, uses a strip of repeated copies.
                        PrepareSecondImageData(screenCount, windowIndex);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a horizontal strip of repeated copies of bmpImage at window height and positions
        /// it for this window, for the looping pan. Returns null on every path.
        /// </summary>
        public CroppedBitmap PrepareSecondImageData(int screenCount, int windowIndex)
        {
            if (bmpImage != null && imgData != null && viewer != null && viewer.viewModel != null)
            {
                int durationTime = viewer.viewModel.GetApplicationSettings().CameraDurationTime;
                // Distance in pixels the pan covers in CameraDurationTime seconds at
                // Initial_auto_pan pixels per second.
                int calcDurationTime = durationTime * Math.Abs(imgData.Initial_auto_pan);

                int screensInImage = 1;
              
                // Copies needed: 1 plus the number of per-screen image widths that fit into the
                // window width plus the travel. E.g. 60 s at pan 40 gives 2400; with a 1920 window
                // and a 5760 image over 2 screens (2880 each), 4320/2880 truncates to 1, giving 2.
                screensInImage += (int)((this.parent.Width + calcDurationTime) / (bmpImage.PixelWidth / screenCount));
                
                // A window's Height is NaN when it was never set, and then no strip height can be
                // taken from it.
                if (bmpImage.StreamSource == null || double.IsNaN(parent.Height))
                {
                    return null;
                }

                // The strip is screensInImage image widths wide and window-high, so each copy is
                // stretched vertically to the window's height.
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(bmpImage.PixelWidth * screensInImage, (int)parent.Height);

                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
                MemoryStream ms = new MemoryStream();

                int positionX = 0;
                // Copies are drawn left to right, each decoded again from the stored BMP stream;
                // setting ImageViewer.doExit stops the loop and leaves the rest of the strip
                // undrawn.
                for (int imagIter = 0; imagIter <= screensInImage && !ImageViewer.doExit; imagIter++)
                {
                    using (System.Drawing.Image frame = System.Drawing.Image.FromStream(bmpImage.StreamSource))
                    {
                        g.DrawImage(frame,
                            new System.Drawing.Rectangle(positionX, 0, bmpImage.PixelWidth, (int)parent.Height )) ;
                    }
                    positionX += bmpImage.PixelWidth;
                }
                // The strip goes through a BMP stream into a frozen WPF image, because a
                // System.Drawing bitmap cannot be a WPF image source directly.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                g.Dispose();
                bitmap.Dispose();

                BitmapImage bm = new BitmapImage();
                bm.BeginInit();
                bm.StreamSource = ms;
                bm.EndInit();
                bm.Freeze();

                imageCtrl.Source = bm;
                Width = bm.PixelWidth;

                // A negative pan scrolls right, so the windows show the strip's right end. For an
                // 11520 strip, 2 screens and 1920-wide windows: window 1 at -7680 shows pixels
                // 7680-9600, and window 2 at -9600 shows 9600-11520.
                if (imgData.Initial_auto_pan < 0)
                {
                    int pos = (int)((screenCount - windowIndex + 1) * this.parent.Width);
                    TranslateTransform tr = new TranslateTransform(-bm.PixelWidth + pos, 0f);
                            Trace.TraceInformation("PrepareSecondImageData tr1 x  {0} pos {1} \n", tr.X, pos);
                    imageCtrl.RenderTransform = tr;
                }
                else if (imgData.Initial_auto_pan >= 0)
                {
                    int pos = (int)((windowIndex-1) * this.parent.Width);
                    TranslateTransform tr = new TranslateTransform(-pos, 0f);
                            Trace.TraceInformation("PrepareSecondImageData tr1 x  {0} pos {1} \n", tr.X, -pos);

                    imageCtrl.RenderTransform = tr;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies the same panning rule as PrepareImageData, and paints imgData.background_colour
        /// on both this control and its window. An unparseable colour string makes
        /// ConvertFromString throw, and nothing catches it here.
        /// </summary>
        internal void SetBackground()
        {
            if (bmpImage != null && imgData != null)
            {
                if (bmpImage.PixelWidth <= SystemParameters.VirtualScreenWidth || imgData.Initial_auto_pan == 0)
                {
                    animate = false;
                }

                if (imgData.background_colour != null)
                {
                    Color col = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ControlsHelper.CorrectColorFormat(imgData.background_colour));
                    this.Background = new SolidColorBrush(col);
                    parent.Background = new SolidColorBrush(col);
                }
            }
        }

        // Returns the supplied image recoloured with the given colour, keeping its alpha channel.
        private BitmapImage SetAlpha(BitmapImage bmp, string colorString)
        {
            Color color;

            // A null image or an empty colour string returns null; AddHotSpots then falls back to
            // the icon as it is.
            if (!String.IsNullOrEmpty(colorString) && bmp != null )
            {
                color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ControlsHelper.CorrectColorFormat(colorString));
            }
            else
            {
                return null;
            }
           
            int pixelHeight = bmp.PixelHeight;
            int pixelWidth = bmp.PixelWidth;

            // Calculate stride, and allocate enough pixels
            // for the ARGB array we use for the alpha channe.
            int stride = (PixelFormats.Bgra32.BitsPerPixel + 7) / 8 * bmp.PixelWidth;
            // BGRA32 uses 4 bytes per pixel, so a 64-pixel-wide icon has a 256-byte stride.
            byte[] pixels = new byte[bmp.PixelHeight * stride];

            // Fill in the pixels array       
            new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, stride, 0);

            int bytesPerPixel = (PixelFormats.Bgra32.BitsPerPixel + 7) / 8;

            // Each pixel's B, G and R bytes take the colour, and the fourth statement copies the
            // alpha byte onto itself while advancing i, so transparency is kept: a pixel with
            // alpha 128 becomes the colour at alpha 128. If ImageViewer.doExit is set, the loops
            // stop early and a partly recoloured image is returned.
            for (int u = 0; u < bmp.PixelHeight && !ImageViewer.doExit; u++)
            {
                for (int i = 0; i < bmp.PixelWidth * bytesPerPixel && !ImageViewer.doExit; )
                {
                    pixels[i++ + u * stride] = color.B;
                    pixels[i++ + u * stride] = color.G;
                    pixels[i++ + u * stride] = color.R;
                    pixels[i + u * stride] = pixels[i++ + u * stride];
                }
            }

            stride = (PixelFormats.Bgra32.BitsPerPixel + 7) / 8 * bmp.PixelWidth;
            var ms = new MemoryStream(pixels);

            // Create a Bitmapsource
            BitmapSource skin = BitmapSource.Create(
                    pixelWidth,
                    pixelHeight,
                    bmp.DpiX,
                    bmp.DpiY,
                    PixelFormats.Bgra32,
                    null,
                    pixels,
                    stride);

            // Encode the pixels as PNG and return them as a new image.
            var encoder = new PngBitmapEncoder();
            var encodedStream = new MemoryStream();
            BitmapImage newImage = new BitmapImage();
            encoder.Frames.Add(BitmapFrame.Create(skin));
            encoder.Save(encodedStream);
            newImage.BeginInit();
            // PNG keeps the alpha channel; the new memory stream stays open as StreamSource
            // because AddHotSpots decodes it again with System.Drawing.
            newImage.StreamSource = new MemoryStream(encodedStream.ToArray());
            newImage.EndInit();
            encodedStream.Close();
            return newImage;
        }

        /// <summary>
        /// Draws each hotspot flagged initial_hotspots for imgIdReady onto g, which targets the
        /// scaled image. XScale and YScale are source-to-target size ratios. Decoded icons are kept
        /// in bmpHotSpots, and the loop stops when ImageViewer.doExit is set.
        /// </summary>
        internal void AddHotSpots(long imgIdReady, System.Drawing.Graphics g, double XScale, double YScale)
        {
            // Cleared first, so an early return leaves none of the previous image's hotspots
            // behind.
            hotSpotsList = null;

            bmpHotSpots = null;

            if (viewer == null || viewer.viewModel == null)
            {
                return;
            }

            hotSpotsList = viewer.viewModel.GetHotSpotsData(imgIdReady);

            if (hotSpotsList != null && hotSpotsList.Count > 0)
            {
                bmpHotSpots = new List<BitmapImage>();

                foreach (Hotspots elem in hotSpotsList)
                {
                    if (ImageViewer.doExit)
                    {
                        break;
                    }
                    if (elem.initial_hotspots)
                    {
                        string iconFileName = "";

                        if (elem.icon != null)
                        {
                            string filename = LorveLin.Web.DownloadHandler.GetFileNameFromWebName(elem.icon);

                            // A hotspot whose icon name cannot be mapped to a file name is
                            // skipped.
                            if (filename == null)
                            {
                                continue;
                            }
                            iconFileName = filename;
                        }
                        byte[] img = viewer.viewModel.GetHotSpotImageBlobFromFile(iconFileName);

                        // Hotspots whose icon bytes cannot be read are skipped.
                        if (img != null)
                        {
                            MemoryStream stream = new MemoryStream(img);

                            var iconImage = new BitmapImage();
                            iconImage.BeginInit();
                            iconImage.StreamSource = stream;
                            iconImage.EndInit();
                            bmpHotSpots.Add(iconImage);

                            // Maps source-image pixels onto the scaled bitmap; e.g. left 2000 with
                            // XScale 0.926 becomes 2160.
                            int left = (int)(elem.left / XScale);
                            int top = (int)(elem.top / YScale);
                            int width = iconImage.PixelWidth;
                            int height = iconImage.PixelHeight;

                            // Centres the icon on the point unless that would push it past the
                            // left or top edge: a 64-wide icon at left 20 stays at 20, while at
                            // left 100 it moves to 68.
                            if (left > width / 2)
                            {
                                left -= width / 2;
                            }
                            if (top > height / 2)
                            {
                                top -= height / 2;
                            }

                            System.Drawing.Image img_copy = null;

                            // The icon is recoloured with icons_colour only when
                            // HotSpotImageFileExists reports false for its file name; otherwise it
                            // is drawn unchanged, at its native pixel size.
                            if (!viewer.viewModel.HotSpotImageFileExists(iconFileName))
                            {
                                img_copy = System.Drawing.Image.FromStream((SetAlpha(iconImage, elem.icons_colour) ?? iconImage).StreamSource);
                            }
                            else
                            {
                                img_copy = System.Drawing.Image.FromStream(iconImage.StreamSource);
                            }

                            // DRAW HOTSPOT IN DOWNLOADED IMAGE
                            g.DrawImage(img_copy,
                                new System.Drawing.Rectangle(left, top, width, height));
                            img_copy.Dispose();

                            // The title colour is text_colour first, then InstanceTextColor; if
                            // both are empty it keeps the default System.Drawing.Color value.
                            System.Drawing.Color title_col = new System.Drawing.Color();
                            System.Drawing.ColorConverter cc = new System.Drawing.ColorConverter();

                            if (!String.IsNullOrEmpty(elem.text_colour))
                            {
                               title_col = (System.Drawing.Color)cc.ConvertFromString(ControlsHelper.CorrectColorFormat(elem.text_colour));

                            }
                            else if (!String.IsNullOrEmpty(elem.InstanceTextColor))
                            {
                                title_col = (System.Drawing.Color)cc.ConvertFromString(ControlsHelper.CorrectColorFormat(elem.InstanceTextColor));
                            }

                            // A hotspot's BackgroundTexColor overrides the image's background
                            // colour for its title box.
                            string bgcol = imgData.background_colour;
                            if (!String.IsNullOrEmpty(elem.BackgroundTexColor))
                            {
                                bgcol = elem.BackgroundTexColor;
                            }

                            // Titles are drawn only when title_visible is "always", in any letter
                            // case. title_position is compared case-sensitively; any other value
                            // leaves r empty at the origin, so the text lands in the image's
                            // top-left corner with no backing box.
                            if (!String.IsNullOrEmpty(elem.title_visible) && elem.title_visible.ToLower() == "always")
                            {
                                if (!String.IsNullOrEmpty(elem.direction) && elem.direction.ToLower() == "vertical")
                                {
                                    System.Drawing.StringFormat verticalFormat = new System.Drawing.StringFormat();
                                    verticalFormat.FormatFlags = System.Drawing.StringFormatFlags.DirectionVertical;
                                    // The final true marks the font as a vertical GDI font, to go
                                    // with DirectionVertical.
                                    var font = new System.Drawing.Font("Gotham", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0, true);
                                    // Measured without the vertical format, so in the box below
                                    // sz.Width becomes the height and sz.Height the width.
                                    System.Drawing.SizeF sz = g.MeasureString(elem.title, font);
                                    System.Drawing.Rectangle r = new System.Drawing.Rectangle();

                                    System.Drawing.Color c = (System.Drawing.Color)cc.ConvertFromString(ControlsHelper.CorrectColorFormat(bgcol));

                                    // Alpha 63 of 255 makes the backing box about 25% opaque.
                                    System.Drawing.Color realcol = System.Drawing.Color.FromArgb(63, c);

                                    if (!String.IsNullOrEmpty(elem.title_position))
                                    {
                                        if (elem.title_position == "top")
                                        {
                                            r.X = left;
                                            // Above the icon: the box ends 5 pixels over the
                                            // icon's top edge.
                                            r.Y = top - (int)(sz.Width + 5f);
                                            r.Width = (int)sz.Height;
                                            r.Height = (int)sz.Width;
                                        }
                                        else if (elem.title_position == "bottom")
                                        {
                                            r.X = left;
                                            r.Y = top + height + 5;
                                            r.Width = (int)sz.Height;
                                            r.Height = (int)sz.Width;
                                        }
                                        else if (elem.title_position == "left")
                                        {
                                            // Left and right boxes are centred vertically on the
                                            // icon; a title 100 pixels long beside a 64-high icon
                                            // starts 18 pixels above the icon's top.
                                            r.X = left - (int)sz.Height - 5;
                                            r.Y = top - (int)(sz.Width / 2.0f - (float)(height / 2));
                                            r.Width = (int)sz.Height;
                                            r.Height = (int)sz.Width;
                                        }
                                        else if (elem.title_position == "right")
                                        {
                                            r.X = left + width + 5;
                                            r.Y = top - (int)(sz.Width / 2.0f - (float)(height / 2));
                                            r.Width = (int)sz.Height;
                                            r.Height = (int)sz.Width;
                                        }
                                    }

                                    using (var backBrush = new System.Drawing.SolidBrush(realcol)) g.FillRectangle(backBrush, r);

                                    using (var titleBrush = new System.Drawing.SolidBrush(title_col)) g.DrawString(elem.title, font, titleBrush, new System.Drawing.PointF(r.X, r.Y), verticalFormat);
                                    font.Dispose();
                                    verticalFormat.Dispose();

                                }
                                else
                                {
                                    System.Drawing.Rectangle r = new System.Drawing.Rectangle();
                                    System.Drawing.Color c = (System.Drawing.Color)cc.ConvertFromString(ControlsHelper.CorrectColorFormat(bgcol));

                                    System.Drawing.Color realcol = System.Drawing.Color.FromArgb(63, c);

                                    var font = new System.Drawing.Font("Gotham", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0, false);
                                    System.Drawing.SizeF sz = g.MeasureString(elem.title, font);
                                    if (!String.IsNullOrEmpty(elem.title_position))
                                    {
                                        if (elem.title_position == "top")
                                        {
                                            // Top and bottom titles are centred horizontally on
                                            // the icon; a 120-wide title over a 64-wide icon
                                            // starts 28 pixels left of it.
                                            r.X = left - (int)(sz.Width / 2.0f - (float)(width / 2));
                                            r.Y = top - (int)(sz.Height + 5.0f);
                                            r.Width = (int)sz.Width;
                                            r.Height = (int)sz.Height;
                                        }
                                        else if (elem.title_position == "bottom")
                                        {
                                            r.X = left - (int)(sz.Width / 2.0f - (float)(width / 2));
                                            r.Y = top + height + 5;
                                            r.Width = (int)sz.Width;
                                            r.Height = (int)sz.Height;
                                        }
                                        else if (elem.title_position == "left")
                                        {
                                            // Left and right titles sit 5 pixels beside the icon,
                                            // aligned with its top edge.
                                            r.X = left - (int)(sz.Width + 5.0f);
                                            r.Y = top;
                                            r.Width = (int)sz.Width;
                                            r.Height = (int)sz.Height;
                                        }
                                        else if (elem.title_position == "right")
                                        {
                                            r.X = left + (width + 5);
                                            r.Y = top;
                                            r.Width = (int)sz.Width;
                                            r.Height = (int)sz.Height;
                                        }
                                    }

                                    using (var backBrush = new System.Drawing.SolidBrush(realcol)) g.FillRectangle(backBrush, r);
                                    using (var titleBrush = new System.Drawing.SolidBrush(title_col)) g.DrawString(elem.title, font, titleBrush, new System.Drawing.PointF(r.X, r.Y));
                                    font.Dispose();
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
