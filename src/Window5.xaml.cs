using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LorveLin.Controls;
using LorveLin;

namespace LorveLin
{
   /// <summary>
   /// Interaction logic for Window5.xaml
   /// </summary>
   public partial class Window5 : Window, AlvebexWindow
   {
      internal GalrelorWindowObject galrelorWindowObject;

      public Window5()
      {
         InitializeComponent();
         galrelorWindowObject = new GalrelorWindowObject( this, 5 );
      }
      public void SetImageData( ImageData imgData )
      {

      }

      public bool ShowTransitionScreen( long imgIdReady, bool showWarningMessage = false, string warningMessage = "")
      {
         return galrelorWindowObject.ShowTransitionScreen( imgIdReady, showWarningMessage, warningMessage );
      }

      public void BringToView()
      {
         galrelorWindowObject.BringToView();
      }

      public bool ShowNextImage( long imgIdReady )
      {
         return galrelorWindowObject.ShowNextImage( imgIdReady );
      }

      public void SetViewer( ImageViewer imageViewer )
      {
         galrelorWindowObject.SetViewer( imageViewer );
      }

      public void SetPrimaryScreen()
      {
         galrelorWindowObject.SetPrimaryScreen();
      }

      public void OnKeyPressed( object sender, KeyEventArgs e )
      {
         galrelorWindowObject.OnKeyPressed( sender, e );
      }

      public void OnKeyPressed( object sender, MouseButtonEventArgs e )
      {
         galrelorWindowObject.OnKeyPressed( sender, e ); 
      }

      public void OnMouseMove( object sender, MouseEventArgs e )
      {
         galrelorWindowObject.OnMouseMove( sender, e ); 
      }

      public bool RotatationMove()
      {
         if ( galrelorWindowObject.contentControl != null )
         {
            galrelorWindowObject.contentControl.RotatationMove();
         }
         if ( galrelorWindowObject.tickerControl != null )
         {
            galrelorWindowObject.tickerControl.RotatationMove();
         }
         return true;
      }

      public CroppedBitmap PrepareImagaData( int screenCount, int windowIndex )
      {
          return galrelorWindowObject.contentControl.PrepareImagaData( screenCount, windowIndex, true );
      }

      public bool ShowInitialScreen( bool showWarningMessage = false, string warningMessage = "")
      {
         return galrelorWindowObject.ShowInitialScreen( showWarningMessage, warningMessage );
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
