using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveLin.Controls;

namespace LorveLin
{
   /// <summary>
   /// Contract for one screen window. App casts each of its six window types to this interface, so
   /// every one of them must implement it.
   /// </summary>
   interface AlvebexWindow
   {
      void SetPrimaryScreen();
      void BringToView();
      bool RotationMove();
      
      /// <summary>
      ///    Shows the transition screen with custom optional message.
      /// </summary>
      /// <param name="showWarningMessage">
      ///    True, if Warning message should be shown, else false.
      /// </param>
      /// <param name="warningMessage">
      ///    Warning message.
      /// </param>
      bool ShowTransitionScreen(long imgIdReady, bool showWarningMessage = false, string warningMessage = "");
      /// <summary>
      /// Returns false when there is nothing to show or the image data could not be prepared.
      /// ShowTransitionScreen calls it before drawing and ignores the result.
      /// </summary>
      bool ShowNextImage(long imgIdReady);
      
      /// <summary>
      ///    Sets the image viewer.
      /// </summary>
      void SetViewer( ImageViewer imageViewer );

      void OnKeyPressed( object sender, KeyEventArgs e );
      void OnKeyPressed( object sender, MouseButtonEventArgs e );
      void OnMouseMove( object sender, MouseEventArgs e );

      /// <summary>
      ///    Shows the initial screen with custom optional message.
      /// </summary>
      /// <param name="showWarningMessage">
      ///    True, if Warning message should be shown, else false.
      /// </param>
      /// <param name="warningMessage">
      ///    Warning message.
      /// </param>
      bool ShowInitialScreen(bool showWarningMessage = false, string warningMessage = "");

      bool IsImageShown();

      bool InShowingTransition();
   }
}
