/*
 * Shows a live clock as one line of text drawn directly in OnRender, sized and coloured from a
 * Ticker settings object. SetData stops any earlier worker and resets the control to hidden, with
 * zero height and width. When the ticker has its clock enabled, SetData then derives the height,
 * font size, background and text brush, measures the text once to fix the width, and starts a
 * background thread. That thread raises Changed every 250 ms. The handler subscribed by the window
 * constructor posts InvalidateVisual to the application dispatcher, and each resulting OnRender
 * formats the current time afresh.
 */
namespace LorveLin.Controls
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for ClockUserControl.xaml
    /// </summary>
    public partial class ClockUserControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Point size for the clock text, set by SetData from live_ticker_height (for example
        /// "64px" gives 36) and used both for measuring and in OnRender.
        /// </summary>
        protected int fontSize;
        /// <summary>
        /// Static, so it is shared by every instance rather than kept per control. It starts at
        /// 550; SetData sets it to 0 and then, when the clock is shown, to the measured width
        /// truncated to an int.
        /// </summary>
        public static int clockWidth = 550;

        /// <summary>
        /// Window passed to the second constructor; the parameterless constructor leaves it null.
        /// </summary>
        protected internal Window parent;
        protected internal Ticker tickerData;

        /// <summary>
        /// Text brush chosen in SetData: white unless text_colour or InstanceTextColor gives a
        /// colour.
        /// </summary>
        protected internal Brush brush;
        /// <summary>
        /// SetData clears this after measuring, and OnRender rebuilds it on every pass instead of
        /// reusing it.
        /// </summary>
        protected internal FormattedText formattedClockText;

        protected internal string dateTimeText = "";
        
        /// <summary>
        /// Backing delegate for Changed, kept as a field so the worker loop can read and invoke it
        /// directly; its handlers therefore run on the worker thread, not the UI thread.
        /// </summary>
        private EventHandler _Changed;

        public event EventHandler Changed
        {
            add { _Changed += value; }
            remove { _Changed -= value; }
        }

        public ClockUserControl()
        {
            InitializeComponent();
        }

        private WaitingThread waitingThread;
        private Thread workerThread;

        /// <summary>
        /// Body of the worker thread: while wait is true it sleeps 250 ms and then raises the
        /// control's Changed with this object as sender, so the clock ticks about four times a
        /// second.
        /// </summary>
        public class WaitingThread
        {
            private  ClockUserControl clockCtrl;
            public WaitingThread(ClockUserControl clockCtrl)
            {
                this.clockCtrl = clockCtrl;
                wait = false;
            }

            /// <summary>
            /// Must be true before Run starts, because Run tests it first and returns at once when
            /// it is false; clearing it ends the loop after the current sleep.
            /// </summary>
            public bool wait { get; set; }

            public void Run()
            {               
                while(wait) 
                {
                    Thread.Sleep(250);
                    if(clockCtrl != null && clockCtrl._Changed != null)
                        clockCtrl._Changed(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Runs on the finalizer thread and stops the worker the same way an explicit StopThreads
        /// call does.
        /// </summary>
        ~ClockUserControl()
        {
            StopThreads();
        }

        /// <summary>
        /// Clears wait so the loop would end on its own, then aborts and joins a worker that is
        /// still alive, so the call returns only after that thread has ended. Dropping the thread
        /// reference afterwards also stops ClockUserControl_Changed from posting redraws.
        /// </summary>
        public void StopThreads()
        {
            if (waitingThread != null)
            {
                waitingThread.wait = false;
            }

            if (workerThread != null && workerThread.IsAlive)
            {
                workerThread.Abort();
                workerThread.Join();
            }
            workerThread = null;
        }
        
        /// <summary>
        /// Within this file only this constructor subscribes the redraw handler, so ticks from a
        /// control built with the parameterless constructor cause no repaint unless another handler
        /// is added.
        /// </summary>
        public ClockUserControl(Window parent)
        {
            InitializeComponent();
            this.parent = parent;

            Changed += ClockUserControl_Changed;
        }

        /// <summary>
        /// Called on the worker thread. It queues InvalidateVisual on the application dispatcher
        /// without waiting for it; nothing is queued once workerThread is null or
        /// ImageViewer.doExit is set.
        /// </summary>
        void ClockUserControl_Changed(object sender, EventArgs e)
        {
            if (workerThread != null && !ImageViewer.doExit)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new NoArgVoidDelegate(this.InvalidateVisual), null);
            }
        }

        /// <summary>
        /// Draws nothing when no ticker is set or its clock is off. Otherwise it draws the current
        /// long time and short date at x 0, with the top offset looked up from the control height
        /// as text; for example, a Height of 64 gives "64" and a top of 14.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (tickerData == null)
                return;
            if (tickerData.live_ticker_clock)
            {
                dateTimeText = string.Format("{0} {1} ", DateTime.Now.ToLongTimeString(), DateTime.Now.ToShortDateString());

                formattedClockText = new FormattedText(dateTimeText, CultureInfo.CurrentCulture,
                                                           System.Windows.FlowDirection.LeftToRight, new Typeface("Gotham"), fontSize, brush);
                if (formattedClockText != null)
                    drawingContext.DrawText(formattedClockText, new Point(0, ControlsHelper.GetTopPos(this.Height.ToString())));
            }
        }

        public void SetData(Ticker data)
        {
            StopThreads();
            tickerData = data;
            formattedClockText = null;

            // Resetting first means that a null ticker, or one with the clock off, leaves the
            // control hidden, zero high, and with clockWidth at 0.
            this.Background = null;
            this.Visibility = Visibility.Hidden;
            this.Height = 0;
            clockWidth = 0;
            if (data != null)
            {
                if (data.live_ticker_clock)
                {
                    tickerData = data;
                    // Colours may arrive without a leading '#'; normalising them lets
                    // ColorConverter parse them below.
                    tickerData.overlay_colour = ControlsHelper.CorrectColorFormat(tickerData.overlay_colour);
                    tickerData.text_colour = ControlsHelper.CorrectColorFormat(tickerData.text_colour);
                    tickerData.background_colour = ControlsHelper.CorrectColorFormat(tickerData.background_colour);
                    tickerData.InstanceTextColor = ControlsHelper.CorrectColorFormat(tickerData.InstanceTextColor);
                    

                    this.Height = ControlsHelper.GetHeightValue(tickerData.live_ticker_height);
                    fontSize = ControlsHelper.GetFontSize(tickerData.live_ticker_height);

                    if (tickerData.banner_background)
                    {
                        Color bg_banner_color = (Color)ColorConverter.ConvertFromString(tickerData.background_colour);
                        this.Background = new SolidColorBrush(bg_banner_color);
                    }

                    // The overlay replaces any banner background set just above. Transparency is
                    // taken as a percentage: 50 gives 255 * 50 / 100 = 127 in integer arithmetic.
                    if (!String.IsNullOrEmpty(tickerData.overlay_colour))
                    {
                        Color overlayColor = (Color)ColorConverter.ConvertFromString(tickerData.overlay_colour);
                        if (tickerData.overlay_transparency != null)
                        {
                            overlayColor.A = (byte)(255 * Convert.ToByte(tickerData.overlay_transparency) / 100);
                        }
                        // Both gradient stops share one colour, so the brush fills the area
                        // evenly.
                        LinearGradientBrush overlayBrush = new LinearGradientBrush();
                        overlayBrush.StartPoint = new Point(0, 0);
                        overlayBrush.EndPoint = new Point(1, 1);
                        overlayBrush.GradientStops.Add(new GradientStop(overlayColor, 0D));
                        overlayBrush.GradientStops.Add(new GradientStop(overlayColor, 1D));
                        this.Background = overlayBrush;
                    }

                    this.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;


                    brush = Brushes.White;

                    // text_colour takes precedence over InstanceTextColor; with neither set, the
                    // text stays white.
                    if (!String.IsNullOrEmpty(tickerData.text_colour))
                    {
                        Color brushColor = (Color)ColorConverter.ConvertFromString(tickerData.text_colour);
                        brush = new SolidColorBrush(brushColor);
                    }
                    else if(!String.IsNullOrEmpty(tickerData.InstanceTextColor))
                    {
                        Color textColor = (Color)ColorConverter.ConvertFromString(tickerData.InstanceTextColor);
                        brush = new SolidColorBrush(textColor);
                    }

                    // The width is measured once from the current time, and later renders do not
                    // resize the control. Half the font size is added as a margin, so 36 points
                    // adds 18 pixels.
                    dateTimeText = string.Format("{0} {1} ", DateTime.Now.ToLongTimeString(), DateTime.Now.ToShortDateString());

                    formattedClockText = new FormattedText(dateTimeText, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Gotham"), fontSize, brush);

                    int averageCharWidth = (int)(fontSize * 0.5f);

                    this.Width = formattedClockText.Width + averageCharWidth;

                    formattedClockText = null;

                    clockWidth = (int)this.Width;

                    this.Visibility = Visibility.Visible;

                    // wait is set before Start so that Run enters its loop; IsBackground keeps
                    // this thread from holding the process open.
                    waitingThread = new WaitingThread(this);
                    waitingThread.wait = true;
                    workerThread = new Thread(waitingThread.Run);
                    workerThread.IsBackground = true;
                    workerThread.Start(); 
                }
            }
        }

        /// <summary>
        /// Delegate type used to hand InvalidateVisual to Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void NoArgVoidDelegate();
    }
}
