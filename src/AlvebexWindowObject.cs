/*
 * Drives what one display window shows by switching its Content between three views: an initial
 * progress screen, a generated transition canvas, and an image canvas. The image canvas layers the
 * content control, a ticker inside a border and viewbox, a clock and, once SetViewer has run,
 * three sponsor controls. SetViewer must come before ShowNextImage, the transition screen and the
 * input handlers, which all read the viewer's view model. ShowTransitionScreen first prepares the
 * next image through ShowNextImage and then covers the window with the transition canvas;
 * BringToView later swaps the prepared image canvas back in. Any key, mouse button or real mouse
 * move stops the worker threads and shuts the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using LorveLin.Controls;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using MessageBox = System.Windows.Forms.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LorveLin
{
    /// <summary>
    /// Holds the state for one window, and the window index changes behaviour: index 1 alone
    /// fetches the next image, and indices above 1 shift the ticker (see ShowNextImage).
    /// </summary>
    class AlvebexWindowObject : AlvebexWindow
    {
        /// <summary>
        /// Set only by SetViewer; while it is null, ShowNextImage and ShowInitialScreen return
        /// false.
        /// </summary>
        private ImageViewer viewer;
       
        protected internal Window window;
        /// <summary>
        /// One-based window position (Window1 passes 1, Window3 passes 3); ShowNextImage also uses
        /// indexOfWindow - 1 to index viewer.windowsList.
        /// </summary>
        protected internal int indexOfWindow;

      
        /// <summary>
        /// Declared as Object but given a Canvas wherever it is assigned, so each use casts it back
        /// to Canvas.
        /// </summary>
        protected internal Object imageContentObject;
        /// <summary>
        /// Null until ShowTransitionScreen runs with a nonzero id and stores its finished canvas
        /// here.
        /// </summary>
        protected internal Object transitionContentObject;
        protected internal ImageUserControl contentControl;
        internal TickerUserControl tickerControl;
        internal ClockUserControl clockUserControl;
        internal Viewbox tickerViewBox;
        internal Border viewboxBorder;
        internal SponsorsUserControl bottomLeftSponsor;
        internal SponsorsUserControl topRightSponsor;
        internal SponsorsUserControl MainLogo;

        internal InitialScreenControl initialScreen;
        /// <summary>
        /// Volatile, so a read on another thread sees the latest write; BringToView sets imageShown
        /// and clears showingTransition, and ShowTransitionScreen does the reverse.
        /// </summary>
        internal volatile bool imageShown;
        internal volatile bool showingTransition;

        /// <summary>
        /// Filled by ShowNextImage from the view model and read later by ShowTransitionScreen for
        /// the logo, the name text and the status line.
        /// </summary>
        internal byte[] distributorLogo;
        internal String transitionString;
        internal ApplicationSettings settings;

        protected internal Boolean primaryScreen { get; set; }
        /// <summary>
        /// Starts at (0,0), which OnMouseMove treats as meaning no position has been seen yet.
        /// </summary>
        internal Point lastMousePos = new Point(0, 0);
        
        /// <summary>
        /// Builds the image canvas and makes it the window content at once. The border gets its
        /// viewbox before the ticker is built because the ticker constructor receives that border.
        /// </summary>
        public AlvebexWindowObject(Window window, int indexOfWindow)
        {
            this.window = window;
            this.indexOfWindow = indexOfWindow;

            primaryScreen = false;

            imageContentObject = new Canvas();

            contentControl = new ImageUserControl(this.window, indexOfWindow);
            clockUserControl = new ClockUserControl(this.window);
            clockUserControl.HorizontalAlignment = HorizontalAlignment.Left;
            viewboxBorder = new Border();
            tickerViewBox = new Viewbox();
            viewboxBorder.Child = tickerViewBox;
            tickerControl = new TickerUserControl(viewboxBorder, this.window, clockUserControl);
           
            ((Canvas)imageContentObject).Children.Add(contentControl);
            

            tickerViewBox.Child = tickerControl;
            viewboxBorder.VerticalAlignment = VerticalAlignment.Bottom;
            viewboxBorder.HorizontalAlignment = HorizontalAlignment.Right;
          
            ((Canvas)imageContentObject).Children.Add(viewboxBorder);
            ((Canvas)imageContentObject).Children.Add(clockUserControl);
            
            // A bottom offset of 0 pins the ticker strip and the clock to the lower edge. Canvas
            // children added later draw above earlier ones, so both cover the content control.
            Canvas.SetBottom(viewboxBorder, 0);
            Canvas.SetBottom(clockUserControl, 0);
            
            this.window.Content = imageContentObject;
        }

        public void SetPrimaryScreen()
        {
            primaryScreen = true;
        }

        /// <summary>
        /// Returns false and changes nothing if the viewer, its view model, its current element or
        /// any of the four controls is missing. Otherwise it caches the logo, name and settings,
        /// prepares the image, lays out the ticker, clock and sponsors, and returns whether
        /// preparation succeeded.
        /// </summary>
        public bool ShowNextImage(long imgIdReady)
        {
            if (viewer == null || viewer.viewModel == null || contentControl == null || tickerControl == null || clockUserControl == null || tickerViewBox == null || viewer.viewModel.GetElement() == null) return false;
            distributorLogo = viewer.viewModel.GetDistributorLogoForTransition();
            transitionString = viewer.viewModel.GetElement().name;
            settings = viewer.viewModel.GetApplicationSettings();
            bool prepared = false;
            // Makes at most two attempts. On success i is set to 0, which ends the loop. An
            // OutOfMemoryException logs memory use and forces a collection, then the second pass
            // retries. If both attempts throw, prepared stays false, but the layout below still
            // runs.
            for (int i = 2; i > 0; --i)
            {
                try
                {
                    // Only window 1 pulls the next image from the view model; other windows go
                    // straight to preparation.
                    if (indexOfWindow == 1)
                    {
                        contentControl.SetImageData(imgIdReady, viewer.viewModel.GetNextImage());
                    }
                    contentControl.PrepareImageData(viewer.screenCount, indexOfWindow, true);
                    prepared = true;
                    i = 0;
                }
                catch (OutOfMemoryException e)
                {
                    Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null) Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    Trace.TraceInformation(" Memory  {0} \n", GC.GetTotalMemory(false));
                    GC.Collect();
                    Trace.TraceInformation(" Memory after GC {0} \n", GC.GetTotalMemory(true));
                }
            }
            contentControl.SetBackground();
            tickerControl.indexOfWindow = indexOfWindow;
            tickerControl.PrimaryScreen = primaryScreen;
            tickerControl.SetData(viewer.viewModel.GetTickerData(), settings.CameraDurationTime);
            tickerViewBox.Stretch = Stretch.None;
            // The primary screen leaves room for the clock: the viewbox is narrowed by clockWidth
            // and placed at x = clockWidth.
            if (primaryScreen)
            {
                clockUserControl.SetData(viewer.viewModel.GetTickerData());
                tickerViewBox.Width = window.Width - ClockUserControl.clockWidth;
                Canvas.SetLeft(viewboxBorder, ClockUserControl.clockWidth);
            }
            else
            {
                tickerViewBox.Width = window.Width;
                Canvas.SetLeft(viewboxBorder, 0);
                // For indices above 1, the ticker is widened by shift and moved left by the same
                // amount. Example: with parent width 1920 and clockWidth 300, window 2 gets a
                // shift of 1620. Window 3 adds 3 * windowsList[2].Width (1920), giving 7380, so
                // its viewbox is window.Width + 7380 wide and moved left 7380. The (int) casts
                // drop fractions.
                int shift = 0;
                if (indexOfWindow > 1)
                {
                    shift = (int)clockUserControl.parent.Width - ClockUserControl.clockWidth;
                }
                switch (indexOfWindow)
                {
                    case 3:
                    case 4:
                    case 5:
                    {
                        shift += indexOfWindow*(int) viewer.windowsList[indexOfWindow - 1].Width;
                    }
                        break;
                }
                tickerViewBox.Width += shift;
                TranslateTransform transform = new TranslateTransform(-shift, 0);
                tickerViewBox.RenderTransform = transform;
            }

            // Sponsors are placed only on the primary screen, and only after SetViewer has created
            // them. The bottom-left one sits 30 units above the taller of the clock and ticker.
            if (primaryScreen && bottomLeftSponsor != null && topRightSponsor != null && MainLogo != null)
            {
                bottomLeftSponsor.PrepareImage(viewer.viewModel.GetSponsorData(imgIdReady, "BottomLeft"));
                Canvas.SetBottom(bottomLeftSponsor, Math.Max(clockUserControl.Height ,tickerControl.Height) + 30);
                Canvas.SetLeft(bottomLeftSponsor, 30);

                topRightSponsor.PrepareImage(viewer.viewModel.GetSponsorData(imgIdReady, "TopRight"));
                Canvas.SetTop(topRightSponsor, 30);
                Canvas.SetRight(topRightSponsor, 30);

                MainLogo.PrepareImage(viewer.viewModel.GetSponsorData(imgIdReady, "Main"));
                Canvas.SetTop(MainLogo, 30);
                Canvas.SetLeft(MainLogo, 30);
            }
           
           
            // Reached on every call that passes the guard, whether preparation succeeded or not.
            viewer.viewModel.dataItemInitialized = false;
            return prepared;
        }

        /// <summary>
        /// Hides the transition canvas, puts the image canvas back and flips both flags. It depends
        /// on ShowTransitionScreen having already built the transition canvas.
        /// </summary>
        public void BringToView()
        {
            if (imageContentObject != null)
            {
                ((Canvas)transitionContentObject).Visibility = Visibility.Hidden;
                window.Content = imageContentObject;

               

                contentControl.BringIntoView();
                ((Canvas)imageContentObject).Visibility = Visibility.Visible;
                showingTransition = false;
                imageShown = true;


            }
        }

        public bool IsImageShown()
        {
            return imageShown;
        }
        public bool InShowingTransition()
        {
            return showingTransition;
        }

        /// <summary>
        /// Returns false and does nothing; the window classes call RotationMove on the controls
        /// directly instead.
        /// </summary>
        public bool RotationMove()
        {
           
            return false;
        }

        /// <summary>
        /// Builds a fresh initial screen on each call, makes it the window content and shows the
        /// window if it is hidden. Returns false and changes nothing when the viewer or its view
        /// model is missing.
        /// </summary>
        public bool ShowInitialScreen(Boolean showWarningMessage = false, String warningMessage = "")
        {
            if (viewer != null && viewer.viewModel != null)
            {
                  initialScreen = new InitialScreenControl();
                var progressBar = (ProgressBar) initialScreen.FindName("ProgressBarName");
                initialScreen.Width = window.Width;
                initialScreen.Height = window.Height;
                var data = viewer.viewModel.GetApplicationSettings();
                progressBar.Foreground = Brushes.White;
                // The bar is set to indeterminate, yet its value is still animated from 0 to 100
                // over 100 seconds.
                progressBar.IsIndeterminate = true;
                DoubleAnimation animation = new DoubleAnimation(0.0, 100.0, TimeSpan.FromSeconds(100));
                progressBar.Maximum = 100.0;
                progressBar.Minimum = 0.0;
                progressBar.BeginAnimation(RangeBase.ValueProperty, animation);
                initialScreen.Visibility = Visibility.Visible;
                initialScreen.Background = Brushes.Gray;
                initialScreen.HorizontalAlignment = HorizontalAlignment.Center;
                initialScreen.HorizontalContentAlignment = HorizontalAlignment.Center;


                window.Content = initialScreen;
                    if (window.Visibility != Visibility.Visible) window.Show();
                initialScreen.Visibility = Visibility.Visible;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An id of 0 means pause: the clock threads stop, the content and ticker controls are
        /// reset with true, and the window content is left unchanged. Any other id prepares the
        /// next image first, resets with false, and then builds the transition canvas.
        /// </summary>
        public bool ShowTransitionScreen(long imgIdReady, Boolean showWarningMessage = false, String warningMessage = "")
        {
           
            Trace.TraceInformation("ShowTransitionScreen {0}  at {1}", imgIdReady, DateTime.Now.ToLongTimeString());
            if (imgIdReady == 0)
            {
                Trace.TraceInformation("ShowTransitionScreen  Pause at {0}", DateTime.Now.ToLongTimeString());
                if (clockUserControl != null) clockUserControl.StopThreads();
                if (contentControl != null) contentControl.Reset(true);
                if (tickerControl != null) tickerControl.Reset(true);
                return true;
            }
            // Runs before the flags change so that settings, transitionString and distributorLogo
            // are refreshed; its return value is not checked.
            ShowNextImage(imgIdReady);
            Trace.TraceInformation("ShowTransitionScreen  Reset at {0}", DateTime.Now.ToLongTimeString());
            if (clockUserControl != null) clockUserControl.StopThreads();
            if (contentControl != null) contentControl.Reset(false);
            if (tickerControl != null) tickerControl.Reset(false);
            imageShown = false;
            showingTransition = true;
            // settings stays null until some ShowNextImage call passes its guard. In that case
            // false is returned after the flags have already been switched to the transition
            // state.
            if (settings == null || viewer == null || viewer.viewModel == null) return false;
            var text = "Image: ";
            text += " List: ";
            text += settings.ActivationCode + ";";
            text += " Mode: "; 
            // Example: ActivationCode X with CameraMode 1 produces "Image:  List: X; Mode: Best",
            // and any other mode reads Live.
            text += (settings.CameraMode == 1) ? "Best" : "Live";
            // This local shadows the field of the same name and is copied into the field only once
            // the canvas is fully built.
            var transitionContentObject = new Canvas();
            TextBlock nameTB = new TextBlock();
            nameTB.Text = transitionString;
            nameTB.FontFamily = new FontFamily("Gotham");
            nameTB.FontSize = 60;
            nameTB.Foreground = Brushes.White;
            nameTB.TextAlignment = TextAlignment.Center;
            nameTB.TextWrapping = TextWrapping.Wrap;
            nameTB.HorizontalAlignment = HorizontalAlignment.Center;
            nameTB.VerticalAlignment  = VerticalAlignment.Bottom;
            nameTB.Width = window.Width;
            nameTB.Height = window.Height/5.0;
            nameTB.Margin = new Thickness(0.0, 200.0, 0.0, 0.0);
            TextBlock statusTB = new TextBlock() { Text = text, FontFamily = new FontFamily("Gotham"), FontSize = 25, Foreground =  Brushes.Black};
            Canvas.SetBottom(statusTB, 10);
            
            
            Rectangle rectangle = new Rectangle();
            rectangle.Width = window.Width;
            rectangle.Height = window.Height;

            var _imgData = ImageUserControl.imgData;
            // Reads the static image data shared through ImageUserControl and falls back to gray
            // when it or its colour is missing; a colour string that cannot be parsed makes
            // ColorConverter throw.
            if (_imgData != null && _imgData.background_colour != null &&  _imgData.background_colour!=null)
            {
                var backgroundColour = (Color)ColorConverter.ConvertFromString(ControlsHelper.CorrectColorFormat(_imgData.background_colour));
                rectangle.Fill = new SolidColorBrush(backgroundColour);
            }
            else
            {
                rectangle.Fill = Brushes.Gray;
            }
                // The name block is a fifth of the window height and centred vertically: in a
                // 1080-high window it is 216 high with top (1080 - 216) / 2 = 432.
                Canvas.SetTop(nameTB, (window.Height - nameTB.Height) / 2.0);

            Canvas.SetTop(rectangle, 0);
            // Children draw in the order they are added: the rectangle at the back, then the logo,
            // name, status and any warning on top.
            transitionContentObject.Children.Add(rectangle);


            if (distributorLogo != null && distributorLogo.Length > 0)
            {
                var memStream = new MemoryStream(distributorLogo);
                var tImg = new Image();
                var src = new BitmapImage();
                src.BeginInit();
                src.StreamSource = memStream;
                src.EndInit();
                tImg.Source = src;
                // Caps the logo at half the window height or, failing that, at three quarters of
                // its width, keeping the aspect ratio. On 1920 x 1080, an 800 x 700 logo becomes
                // 540 high and about 617 wide. A 1600 x 400 logo passes the height test but is
                // wider than 1440, so it becomes 1440 x 360.
                if (src.PixelHeight > (int) (window.Height*0.5))
                {
                    tImg.Height = (int) (window.Height*0.5);
                    tImg.Width = tImg.Height*((double) (src.PixelWidth)/src.PixelHeight);
                }
                else if (src.PixelWidth > (int) (window.Width*0.75))
                {
                    tImg.Width = (int) (window.Width*0.75);
                    tImg.Height = tImg.Width/((double) (src.PixelWidth)/src.PixelHeight);
                }
                else
                {
                    tImg.Width = src.PixelWidth;
                    tImg.Height = src.PixelHeight;
                }

                // Centres the logo by setting the left and bottom offsets to half the spare width
                // and height.
                Canvas.SetLeft(tImg, (window.Width - tImg.Width)/2.0);
                Canvas.SetBottom(tImg, (window.Height - tImg.Height) / 2.0);

                transitionContentObject.Children.Add(tImg);
            }

            transitionContentObject.Children.Add(nameTB);
            transitionContentObject.Children.Add(statusTB);


            // The warning sits 160 units above the bottom edge, above the status line at 10.
            if (showWarningMessage)
            {
                var messageTB = new TextBlock();
                messageTB.Text = warningMessage;
                messageTB.FontFamily = new FontFamily("Gotham");
                
                messageTB.FontSize = 25;
                messageTB.TextAlignment = TextAlignment.Center;
              
                messageTB.Foreground = Brushes.Black;
                messageTB.Width = window.Width;
 
                Canvas.SetBottom(messageTB, 160);;
                transitionContentObject.Children.Add(messageTB);
            }

            transitionContentObject.Width = window.Width;
            transitionContentObject.Height = window.Height;
            this.transitionContentObject = transitionContentObject;

            // Replaces the image canvas as the window content; BringToView puts it back later.
            window.Content = this.transitionContentObject;
            if (window.Visibility != Visibility.Visible) window.Show();



            ((Canvas)transitionContentObject).Visibility = Visibility.Visible;
            return true;
        }

      

        protected CroppedBitmap PrepareTransitionImageData()
        {
            CroppedBitmap finalImage = null;
            return finalImage;
        }
        #region Alvebex interface

        /// <summary>
        /// Must run before ShowNextImage and the input handlers. Each call creates three new
        /// sponsor controls and adds them after the constructor's children, so they draw above the
        /// content, ticker and clock.
        /// </summary>
        public void SetViewer(ImageViewer imageViewer)
        {
            viewer = imageViewer;
            this.contentControl.SetViewer(imageViewer);

            bottomLeftSponsor = new SponsorsUserControl(this.window, "BottomLeft", viewer.viewModel);
            topRightSponsor = new SponsorsUserControl(this.window, "TopRight", viewer.viewModel) ;
            MainLogo = new SponsorsUserControl(this.window, "Main", viewer.viewModel);

            ((Canvas)imageContentObject).Children.Add(bottomLeftSponsor);
            ((Canvas)imageContentObject).Children.Add(topRightSponsor);
            ((Canvas)imageContentObject).Children.Add(MainLogo);

         

        }

        /// <summary>
        /// Any key exits. doExit is set first, then the sponsor, clock and viewer threads are
        /// stopped, the view model is told, and the application shuts down. SetViewer must have
        /// run, because none of these references is checked for null.
        /// </summary>
        public void OnKeyPressed(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Trace.TraceInformation("OnKeyPressed  {0}", DateTime.Now.ToLongTimeString());
            ImageViewer.doExit = true;
            bottomLeftSponsor.StopThreads();
            topRightSponsor.StopThreads();
            MainLogo.StopThreads();
            clockUserControl.StopThreads();
            viewer.StopThreads();
            viewer.viewModel.OnKeyPressed();
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Mouse-button variant that runs the same exit sequence.
        /// </summary>
        public void OnKeyPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Trace.TraceInformation("OnKeyPressed  (mouse) {0}", DateTime.Now.ToLongTimeString());
            ImageViewer.doExit = true;
            bottomLeftSponsor.StopThreads();
            topRightSponsor.StopThreads();
            MainLogo.StopThreads();
            clockUserControl.StopThreads();
            viewer.StopThreads();
            viewer.viewModel.OnKeyPressed();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The first event only records the position, because lastMousePos still holds (0,0); a
        /// later event at a different position exits like a key press. For events at (500,300),
        /// (500,300) and (501,300), only the third one exits.
        /// </summary>
        public void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (lastMousePos != new Point(0, 0) && e.MouseDevice.GetPosition(window) != lastMousePos)
            {
                Trace.TraceInformation("OnMouseMove {0}", DateTime.Now.ToLongTimeString());
                ImageViewer.doExit = true;
                bottomLeftSponsor.StopThreads();
                topRightSponsor.StopThreads();
                MainLogo.StopThreads();
                clockUserControl.StopThreads();
                viewer.StopThreads();
                viewer.viewModel.OnKeyPressed();
                Application.Current.Shutdown();
            }
            lastMousePos = e.MouseDevice.GetPosition(window);
        }
        #endregion Alvebex interface
    }
}
