/*
 * Starts the program in one of three modes chosen from the command-line arguments. A first
 * argument of "/p" shuts down at once. A single "/s" argument runs the full-screen display. Any
 * other case opens the Settings window: another single argument, no arguments, or several
 * arguments whose first is not "/p". In display mode the data is loaded first, then the windows
 * are placed across monitors and given the shared ImageViewer, and only then is the initial screen
 * shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using LorveLin.Controls;
using LorveLin.Model;
using LorveLin.ViewModel;
using System.Collections.Generic;
using System.Diagnostics;

namespace LorveLin
{
   /// <summary>
   /// Interaction logic for App.xaml
   /// </summary>
   public partial class App : System.Windows.Application
   {
      /// <summary>
      /// Created only in "/s" mode by InitializeScreens; stays null in every other mode.
      /// </summary>
      private ImageViewer imgViewer = null;
      private MainViewModel viewModel = null;
      private AlvebexModel dbModel = null;

      /// <summary>
      /// Monitor count read at startup and passed to ImageViewer; it can be larger than the six
      /// windows created.
      /// </summary>
      private int screenCount;
    
    
      private void Application_Startup(object sender, StartupEventArgs e)
      {
         // Model and view model are built before the arguments are checked, so the Settings window
         // and the display mode get the same instances.
         dbModel = new AlvebexModel(true);
         viewModel = new MainViewModel(dbModel);

         bool showSettingsUI = false;
         if ((e.Args.Length >= 1) && (e.Args[0].ToLower() == "/p"))
         {
            // Preview mode
            Current.Shutdown();
            return;
         }
         // showSettingsUI is always false here, so this branch runs only for exactly one argument
         // other than "/s"; zero arguments, or two or more, fall through to the final else.
         if (showSettingsUI || ((e.Args.Length == 1) && (e.Args[0].ToLower() != "/s")))
         {
            // Show SettingsForm if showSettingsUI is true, or if argument isn't /s.
            Settings window = new Settings(dbModel, viewModel);
            window.Show();
         }

         else if ((e.Args.Length == 1) && (e.Args[0].ToLower() == "/s"))
         {
            try
            {
               dbModel.removedStorageListInfo = false;

               // Data is initialized before the viewer and windows are created, and the windows
               // get the viewer before ShowInitialScreen is called on it.
               Init();
               InitializeScreens();

               System.Windows.Forms.Cursor.Hide();
               imgViewer.ShowInitialScreen();

            }
            catch (Exception exc)
            {
               // Any failure during display start-up is traced with its stack, plus the inner
               // exception when present, and the application then shuts down.
               Trace.TraceError("Exception =  {0}  {1}\n", exc.Message, exc.StackTrace);
               if (exc.InnerException != null)
               {
                  Trace.TraceError("Inner Exception =  {0} {1}\n", exc.InnerException.Message, exc.InnerException.StackTrace);
               }
               Current.Shutdown();
            }
         }
         else
         {
            Settings window = new Settings(dbModel, viewModel);
            window.Show();
         }
      }

      private void Init()
      {
         InitializeData();
      }

      private void InitializeScreens()
      {
         // All six windows are always created; only the first min(monitors, 6) are positioned and
         // given the viewer.
         List<Window> windowList = new List<Window>();
         Window window = new Window1();
         windowList.Add(window);

         window = new Window2();
         windowList.Add(window);

         window = new Window3();
         windowList.Add(window);

         window = new Window4();
         windowList.Add(window);

         window = new Window5();
         windowList.Add(window);

         window = new Window6();
         windowList.Add(window);

         screenCount = Screen.AllScreens.Count();

         imgViewer = new ImageViewer(viewModel, windowList, screenCount);

         // Windows are laid left to right from the virtual desktop's left edge, each shifted by
         // the working-area widths before it; widths 1920 and 1280 with VirtualScreenLeft 0 give
         // lefts 0 and 1920.
         double left = SystemParameters.VirtualScreenLeft;

         int screenIndex = 0;
         for ( ; (screenIndex < Screen.AllScreens.Count()) && (screenIndex < 6); screenIndex++)
         {
            windowList[screenIndex].Top = Screen.AllScreens[screenIndex].WorkingArea.Top;
            windowList[screenIndex].Left = left;
            windowList[screenIndex].Width = Screen.AllScreens[screenIndex].WorkingArea.Width;
            // Height spans the whole virtual desktop rather than this monitor's working area.
            windowList[screenIndex].Height = SystemParameters.VirtualScreenHeight;
            

            windowList[screenIndex].Owner = MainWindow.Owner;

            left += Screen.AllScreens[screenIndex].WorkingArea.Width;

            ((AlvebexWindow)windowList[screenIndex]).SetViewer(imgViewer);
            // The cast above needs each window class to implement AlvebexWindow; SetPrimaryScreen
            // is called only on the window placed on the primary monitor.
            if (Screen.AllScreens[screenIndex].Primary)
            {
               ((AlvebexWindow)windowList[screenIndex]).SetPrimaryScreen();
            }
         }
      }

      private void InitializeData()
      {
         viewModel.InitializeData();
      }

   }
}
