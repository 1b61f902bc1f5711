/*
 * Hosts display window 3 and forwards the interface calls to an AlvebexWindowObject created with
 * index 3. In ShowNextImage, that index skips fetching the next image and shifts the ticker by the
 * parent-width term plus three times the width of viewer.windowsList[2]. The hosting object's
 * constructor replaces this window's Content with its image canvas.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using LorveLin.Controls;

namespace LorveLin
{
    /// <summary>
    /// Interaction logic for window3.xaml
    /// </summary>
    public partial class Window3 : Window, AlvebexWindow
    {

        internal AlvebexWindowObject alvebexWindowObject;


        public Window3()
        {
            InitializeComponent();
            alvebexWindowObject = new AlvebexWindowObject(this, 3);
          
        }
        public void SetImageData(ImageData imgData)
        {

        }
        public bool ShowTransitionScreen(long imgIdReady, Boolean showWarningMessage = false, String warningMessage = "")
        {
            return alvebexWindowObject.ShowTransitionScreen(imgIdReady, showWarningMessage, warningMessage);
        }

        public void BringToView()
        {
            alvebexWindowObject.BringToView();
        }

        public bool ShowNextImage(long imgIdReady)
        {
            return alvebexWindowObject.ShowNextImage(imgIdReady);
        }



        public void Top_Left_Image_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Top_Right_Image_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Left_Bottom_Image_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void SetViewer(ImageViewer imageViewer)
        {
            alvebexWindowObject.SetViewer(imageViewer);
        }

        public void SetPrimaryScreen()
        {
            alvebexWindowObject.SetPrimaryScreen();
        }


        /// <summary>
        /// Both input handlers end the application through the hosting object's exit sequence.
        /// </summary>
        public void OnKeyPressed(object sender, System.Windows.Input.KeyEventArgs e)
        {
            alvebexWindowObject.OnKeyPressed(sender, e);
        }
        public void OnKeyPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            alvebexWindowObject.OnKeyPressed(sender, e);
        }


        public void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            alvebexWindowObject.OnMouseMove(sender, e);
        }


        /// <summary>
        /// Advances the content and ticker controls directly, skipping whichever is null, and
        /// returns true in every case.
        /// </summary>
        public bool RotationMove()
        {
            if (alvebexWindowObject.contentControl != null)
            {
                alvebexWindowObject.contentControl.RotationMove();
            }
            if (alvebexWindowObject.tickerControl != null)
            {
                alvebexWindowObject.tickerControl.RotationMove();
            }

            return true;
        }

        /// <summary>
        /// Prepares the content control's image for the given screen count and window index with
        /// the third argument fixed to true, as ShowNextImage does; unlike the other members, it
        /// does not check the content control for null.
        /// </summary>
        public CroppedBitmap PrepareImageData(int screenCount, int windowIndex)
        {
            return alvebexWindowObject.contentControl.PrepareImageData(screenCount, windowIndex, true);
        }


        public bool ShowInitialScreen(Boolean showWarningMessage = false, String warningMessage = "")
        {
            return alvebexWindowObject.ShowInitialScreen(showWarningMessage, warningMessage);
        }

        public bool IsImageShown()
        {
            return alvebexWindowObject.IsImageShown();
        }
        public bool InShowingTransition()
        {
            return alvebexWindowObject.InShowingTransition();
        }

    }


}
