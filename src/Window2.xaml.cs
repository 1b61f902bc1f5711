using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using LorveLin.Controls;

namespace LorveLin
{
    /// <summary>
    /// Interaction logic for window2.xaml
    /// </summary>
    public partial class Window2 : Window, AlvebexWindow
    {
        
        /// <summary>
        /// Every public method below forwards to this shared object, so behaviour changes belong
        /// there.
        /// </summary>
        internal AlvebexWindowObject alvebexWindowObject;

        public Window2()
        {
            InitializeComponent();
            // Built after InitializeComponent so the loaded XAML is in place before the shared
            // object receives this window. The 2 differs from the 1 passed by Window1.
            alvebexWindowObject = new AlvebexWindowObject(this, 2);

        }

        public void SetViewer(ImageViewer imageViewer)
        {
            alvebexWindowObject.SetViewer(imageViewer);

        }

        public void SetPrimaryScreen()
        {
            alvebexWindowObject.SetPrimaryScreen();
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



        public void OnKeyPressed(object sender, System.Windows.Input.KeyEventArgs e)
        {
            alvebexWindowObject.OnKeyPressed(sender, e);
        }
        /// <summary>
        /// This mouse button overload shares its name with the key handler, so both inputs reach
        /// the shared object.
        /// </summary>
        public void OnKeyPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            alvebexWindowObject.OnKeyPressed(sender, e); 
        }


        public void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            alvebexWindowObject.OnMouseMove(sender, e);
        }



        public bool RotationMove()
        {
            // The ticker still rotates when contentControl is null, because each control is tested
            // separately.
            if (alvebexWindowObject.contentControl != null)
            {
                alvebexWindowObject.contentControl.RotationMove();
            }
            if (alvebexWindowObject.tickerControl != null)
            {
                alvebexWindowObject.tickerControl.RotationMove();
            }

            // Always true, so callers cannot tell which controls actually moved.
            return true;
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
