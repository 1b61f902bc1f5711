/*
 * Connects the fifth full-screen window to the multi-monitor display by handing each AlvebexWindow
 * call to a helper object built with this window and the number 5. App and ImageViewer reach the
 * window only through these members. Showing screens, key and mouse handling, and state queries
 * all happen inside AlvebexWindowObject. This class itself only guards RotationMove against absent
 * controls and calls the content control for cropping.
 */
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
      /// <summary>
      /// Built after InitializeComponent, so the XAML content is loaded before the helper receives
      /// this window.
      /// </summary>
      internal AlvebexWindowObject alvebexWindowObject;

      public Window5()
      {
         InitializeComponent();
         alvebexWindowObject = new AlvebexWindowObject( this, 5 );
      }
      public void SetImageData( ImageData imgData )
      {

      }

      public bool ShowTransitionScreen( long imgIdReady, bool showWarningMessage = false, string warningMessage = "")
      {
         return alvebexWindowObject.ShowTransitionScreen( imgIdReady, showWarningMessage, warningMessage );
      }

      public void BringToView()
      {
         alvebexWindowObject.BringToView();
      }

      public bool ShowNextImage( long imgIdReady )
      {
         return alvebexWindowObject.ShowNextImage( imgIdReady );
      }

      public void SetViewer( ImageViewer imageViewer )
      {
         alvebexWindowObject.SetViewer( imageViewer );
      }

      public void SetPrimaryScreen()
      {
         alvebexWindowObject.SetPrimaryScreen();
      }

      public void OnKeyPressed( object sender, KeyEventArgs e )
      {
         alvebexWindowObject.OnKeyPressed( sender, e );
      }

      public void OnKeyPressed( object sender, MouseButtonEventArgs e )
      {
         alvebexWindowObject.OnKeyPressed( sender, e ); 
      }

      public void OnMouseMove( object sender, MouseEventArgs e )
      {
         alvebexWindowObject.OnMouseMove( sender, e ); 
      }

      /// <summary>
      /// Calls RotationMove on the content and ticker controls only when each is non-null, then
      /// returns true regardless.
      /// </summary>
      public bool RotationMove()
      {
         if ( alvebexWindowObject.contentControl != null )
         {
            alvebexWindowObject.contentControl.RotationMove();
         }
         if ( alvebexWindowObject.tickerControl != null )
         {
            alvebexWindowObject.tickerControl.RotationMove();
         }
         return true;
      }

      public CroppedBitmap PrepareImageData( int screenCount, int windowIndex )
      {
          // Cropping is done by the content control from the monitor count and window index, with
          // the third argument fixed to true.
          return alvebexWindowObject.contentControl.PrepareImageData( screenCount, windowIndex, true );
      }

      public bool ShowInitialScreen( bool showWarningMessage = false, string warningMessage = "")
      {
         return alvebexWindowObject.ShowInitialScreen( showWarningMessage, warningMessage );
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
