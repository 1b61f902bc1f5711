/*
 * Hosts display window 1 and forwards the interface calls to an AlvebexWindowObject created with
 * index 1, the only index for which ShowNextImage fetches the next image from the view model. That
 * object is built right after InitializeComponent, and its constructor sets this window's Content
 * to its image canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using LorveLin.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Window = System.Windows.Window;


namespace LorveLin
{
    /// <summary>
    /// Interaction logic for window1.xaml
    /// </summary>
    public partial class Window1 : Window, AlvebexWindow
    {
       
        internal AlvebexWindowObject alvebexWindowObject;

        public Window1()
        {
            InitializeComponent();
            alvebexWindowObject = new AlvebexWindowObject(this, 1);
           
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
        /// Forwards only when the content control exists; otherwise the data is dropped without
        /// notice.
        /// </summary>
        public void SetImageData(int imgReadyIndex, ImageData imgData)
        {
            if (alvebexWindowObject.contentControl != null)
            {
                alvebexWindowObject.contentControl.SetImageData(imgReadyIndex, imgData);
            }
        }

        public bool ShowTransitionScreen(long imgIdReady, Boolean showWarningMessage = false, String warningMessage = "")
        {
            return alvebexWindowObject.ShowTransitionScreen(imgIdReady,showWarningMessage, warningMessage);

        }

        public void BringToView()
        {
            alvebexWindowObject.BringToView();
        }

        public bool ShowNextImage(long imgIdReady)
        {
            return alvebexWindowObject.ShowNextImage(imgIdReady);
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
      


        /// <summary>
        /// Advances the content and ticker controls directly instead of through the hosting
        /// object's RotationMove, and returns true even when neither control exists.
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

        public bool ShowInitialScreen(Boolean showWarningMessage = false, String warningMessage = "")
        {
            return alvebexWindowObject.ShowInitialScreen(showWarningMessage, warningMessage);
          
        }

        public void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            alvebexWindowObject.OnMouseMove(sender, e);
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
