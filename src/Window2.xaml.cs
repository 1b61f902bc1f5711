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
        
        internal GalrelorWindowObject galrelorWindowObject;

        public Window2()
        {
            InitializeComponent();
            galrelorWindowObject = new GalrelorWindowObject(this, 2);

        }

        public void SetViewer(ImageViewer imageViewer)
        {
            galrelorWindowObject.SetViewer(imageViewer);

        }

        public void SetPrimaryScreen()
        {
            galrelorWindowObject.SetPrimaryScreen();
        }
        public void SetImageData(ImageData imgData)
        {
        }

        public bool ShowTransitionScreen(long imgIdReady, Boolean showWarningMessage = false, String warningMessage = "")
        { 
            return galrelorWindowObject.ShowTransitionScreen(imgIdReady, showWarningMessage, warningMessage);
        }


        public void BringToView()
        {
            galrelorWindowObject.BringToView();
        }

        public bool ShowNextImage(long imgIdReady)
        {
            return galrelorWindowObject.ShowNextImage(imgIdReady);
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
            galrelorWindowObject.OnKeyPressed(sender, e);
        }
        public void OnKeyPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            galrelorWindowObject.OnKeyPressed(sender, e); 
        }


        public void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            galrelorWindowObject.OnMouseMove(sender, e);
        }



        public bool RotatationMove()
        {
            if (galrelorWindowObject.contentControl != null)
            {
                galrelorWindowObject.contentControl.RotatationMove();
            }
            if (galrelorWindowObject.tickerControl != null)
            {
                galrelorWindowObject.tickerControl.RotatationMove();
            }

            return true;
        }

       
        public bool ShowInitialScreen(Boolean showWarningMessage = false, String warningMessage = "")
        {
            return galrelorWindowObject.ShowInitialScreen(showWarningMessage, warningMessage);
        }

        public bool IsImageShown()
        {
            return galrelorWindowObject.IsImageShown();
        }
        public bool InShowingTransition()
        {
            return galrelorWindowObject.InShowingTransition();
        }
    }
}
