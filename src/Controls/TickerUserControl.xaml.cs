/*
 * Draws ticker text as one wide line of formatted text and scrolls it sideways with a repeating
 * storyboard. SetData styles the host border and this control from the Ticker colours and sizes,
 * strips paragraph tags and repeats the text until it roughly fills the control's width. It then
 * hands the text to HtmlStyleParser and asks for a redraw. OnRender draws formattedText at an x
 * offset that depends on the direction. RotationMove animates a TranslateTransform along a line
 * one window width long, and Reset pauses or tears down that animation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorveLin.Controls {
    /// <summary>
    /// Logika interakcji dla klasy TickerUserControl.xaml
    /// </summary>
    public partial class TickerUserControl : UserControl {

        protected internal Window parent;
        protected internal ClockUserControl clockUserControl;
        protected internal Ticker tickerData;
        protected internal FormattedText formattedText;
        internal Storyboard pathAnimationStoryboard;
        internal Brush brush;
        private Border tickerViewBox;
        internal int startPos;
        internal int fontSize;
        internal bool PrimaryScreen { get; set; }
        /// <summary>
        /// Factor applied to the window width plus the scroll allowance when SetData sizes the
        /// control.
        /// </summary>
        internal const int widthMultiplier = 6;

        internal int indexOfWindow = 0;

        /// <summary>
        /// Estimated pixel width of one character, used only to decide how often SetData repeats
        /// the text.
        /// </summary>
        internal int approximateCharWidth = 10;

        public TickerUserControl(Border tickerViewBox, Window parent, ClockUserControl clockUserControl)
        {
            InitializeComponent();
            this.tickerViewBox = tickerViewBox;
            this.clockUserControl = clockUserControl;
            this.parent = parent;
            pathAnimationStoryboard = null;
        }

        /// <summary>
        /// Resets the ticker control by pausing/stopping the animationstoryboard
        /// </summary>
        /// <param name="pause_only">If true, the animationstoryboard will only be paused.</param>
        /// <returns></returns>
        public bool Reset(bool pause_only = false)
        {
            // Only a storyboard with animated properties is paused or stopped; a full reset also
            // removes the registered transform name and drops the storyboard so RotationMove
            // builds a new one.
            if (pathAnimationStoryboard != null){
                if (pathAnimationStoryboard.HasAnimatedProperties){
                    if (pause_only){
                        pathAnimationStoryboard.Pause();
                    }
                    else{
                        pathAnimationStoryboard.Stop();
                    }
                }
                if (!pause_only){
                    this.UnregisterName("AnimatedTickerTranslateTransform");
                    this.RenderTransform = null;
                    pathAnimationStoryboard = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the ticker animation and starts it in this usercontrol
        /// </summary>
        /// <returns></returns>
        public bool RotationMove()
        {
            // Pauses rather than tears down any running animation; a fresh NameScope is installed
            // below, so registering the same transform name again does not clash with the earlier
            // registration.
            Reset(pause_only:true);

            if (tickerData == null) { return false; }
            // A zero speed would divide by zero when the duration is computed below.
            if (tickerData.live_ticker_speed == 0) { return false; }
            int duration = 10;

            if (tickerData.live_ticker != null)
            {
                //INITALISE TRANSFORM ANIMATION
                NameScope.SetNameScope(this, new NameScope());
                TranslateTransform transform = new TranslateTransform();
                this.RegisterName("AnimatedTickerTranslateTransform", transform);
                this.RenderTransform = transform;

                DoubleAnimationUsingPath translateXAnimation = new DoubleAnimationUsingPath();
              
                //SET ROTATION/RIGHT TO LEFT 
                //Direction could be left(ltr) or right(rtl)
                PathGeometry translatePath = new PathGeometry();
                // ltr moves the text right by one window width; any other value, including none,
                // moves it left.
                if (!string.IsNullOrEmpty(tickerData.live_ticker_direction) && tickerData.live_ticker_direction == "ltr")
                {
                    translatePath.AddGeometry(new LineGeometry(new Point(0, 0), new Point(parent.Width, 0)));
                }
                else
                {
                    translatePath.AddGeometry(new LineGeometry(new Point(0, 0), new Point(-parent.Width, 0)));
                }
                translateXAnimation.PathGeometry = translatePath;


                //Set Duration of animation = window width / speed from DB API
                duration = (int)parent.Width / tickerData.live_ticker_speed;
                // Whole seconds: a 1920-wide window at speed 60 gives 1920 / 60 = 32 s per pass,
                // and the integer division drops fractions, so 1000 at speed 300 gives 3 s.
                translateXAnimation.Duration = TimeSpan.FromSeconds(duration);
                // Source X feeds only the x coordinate along the path into TranslateTransform.X.
                translateXAnimation.Source = PathAnimationSource.X;
                
                if (pathAnimationStoryboard == null)
                {
                    pathAnimationStoryboard = new Storyboard();
                }

                Storyboard.SetTargetName(translateXAnimation, "AnimatedTickerTranslateTransform");
                Storyboard.SetTargetProperty(translateXAnimation, new PropertyPath(TranslateTransform.XProperty));

                translateXAnimation.Freeze();
                pathAnimationStoryboard.Children.Clear();
                pathAnimationStoryboard.Children.Add(translateXAnimation);
                pathAnimationStoryboard.BeginTime = TimeSpan.FromSeconds(0);
                pathAnimationStoryboard.AutoReverse = false;
                // Repeats without auto-reverse, so after each pass the text jumps back to where it
                // started.
                pathAnimationStoryboard.RepeatBehavior = RepeatBehavior.Forever;

                // Begun as controllable so that Reset can later Pause or Stop it.
                pathAnimationStoryboard.Begin(this, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prepares the draw context to be rendered on the canvas control
        /// </summary>
        /// <param name="drawingContext">The context to be drawn.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {

            // For ltr the text is shifted left so that its right edge lines up with the window's
            // right edge: text 5000 wide in a 1920 window gives startPos -(5000 - 1920) = -3080.
            // Otherwise drawing starts at 0, and the vertical position comes from ControlsHelper
            // using the control's Height.
            if (formattedText != null)
            {
                startPos = 0;
                if (!string.IsNullOrEmpty(tickerData.live_ticker_direction) && tickerData.live_ticker_direction == "ltr")
                {
                    startPos = -((int)formattedText.Width - (int)parent.Width);
                }
                drawingContext.DrawText(formattedText, new Point(startPos, ControlsHelper.GetTopPos(this.Height.ToString())));
            }
        }

        public void SetData(Ticker data, int duration)
        {
            // Clears the old text and hides the ticker first, so a null or empty Ticker leaves it
            // hidden with zero height.
            formattedText = null;
            tickerData = data;
            this.Background = null;
            this.Height = 0;
            tickerViewBox.Visibility = Visibility.Collapsed;
            if (data != null && !String.IsNullOrEmpty(data.live_ticker))
            {
                approximateCharWidth = 10;
                // Colour strings are normalised in place on the passed Ticker, and live_ticker is
                // rewritten further down, so the caller's object changes.
                tickerData.overlay_colour = ControlsHelper.CorrectColorFormat(tickerData.overlay_colour);
                tickerData.text_colour = ControlsHelper.CorrectColorFormat(tickerData.text_colour);
                tickerData.background_colour = ControlsHelper.CorrectColorFormat(tickerData.background_colour);
                tickerData.InstanceTextColor = ControlsHelper.CorrectColorFormat(tickerData.InstanceTextColor);

                Height = ControlsHelper.GetHeightValue(tickerData.live_ticker_height);
                tickerViewBox.Height = Height;


                if (tickerData.banner_background)
                {
                    var backgroundColor = (Color)ColorConverter.ConvertFromString(tickerData.background_colour);
                    this.Background =  new System.Windows.Media.SolidColorBrush(backgroundColor);
                }
                if (!String.IsNullOrEmpty(tickerData.overlay_colour))
                {
                    var overlayColor = (Color)ColorConverter.ConvertFromString(tickerData.overlay_colour);
                    if (!String.IsNullOrEmpty(tickerData.overlay_transparency))
                    {
                        // Transparency is a percentage string turned into alpha: "40" gives 255 *
                        // 40 / 100 = 102 in integer arithmetic; Convert.ToByte throws on anything
                        // that is not a number from 0 to 255.
                        overlayColor.A = (byte)(255 * Convert.ToByte(tickerData.overlay_transparency) / 100);
                    }

                    // Both stops use the same colour, so the gradient paints one uniform overlay.
                    LinearGradientBrush overlayGradient = new LinearGradientBrush();
                    overlayGradient.StartPoint = new Point(0, 0);
                    overlayGradient.EndPoint = new Point(1, 1);
                    overlayGradient.GradientStops.Add(new GradientStop(overlayColor, 0.0));
                    overlayGradient.GradientStops.Add(new GradientStop(overlayColor, 1.0));

                    tickerViewBox.Background = overlayGradient;
                }
                // Text colour falls back from text_colour to InstanceTextColor and then to
                // WhiteSmoke.
                brush = Brushes.WhiteSmoke;

                if (!String.IsNullOrEmpty(tickerData.text_colour))
                {
                    var textColor = (Color)ColorConverter.ConvertFromString(tickerData.text_colour);
                    brush = new SolidColorBrush(textColor);
                } 
                else if (!string.IsNullOrEmpty(tickerData.InstanceTextColor))
                {
                    var textColor = (Color)ColorConverter.ConvertFromString(tickerData.InstanceTextColor);
                    brush = new SolidColorBrush(textColor);
                }

                // The control is anchored at the left for ltr, otherwise at the right.
                if (!string.IsNullOrEmpty(tickerData.live_ticker_direction) && tickerData.live_ticker_direction == "ltr"){
                    this.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                } else {
                    this.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                }

                // Width covers the window plus the distance scrolled over duration, times six: a
                // 1920 window, duration 10 and speed 50 give 6 * (1920 + 500) = 14520. If the
                // window width is NaN, the control keeps its previous Width.
                int speed = duration * Math.Abs(data.live_ticker_speed);
                if (!Double.IsNaN(parent.Width))
                {
                    Width = widthMultiplier * (parent.Width + speed);
                }


                String text = "", tokenizedText = "";
                if (!string.IsNullOrEmpty(tickerData.live_ticker))
                {
                    fontSize = ControlsHelper.GetFontSize(tickerData.live_ticker_height);

                    // One fifth of the font size: font size 50 gives 10 per character.
                    approximateCharWidth = (int)(fontSize * 0.2);
                    tokenizedText = tickerData.live_ticker;
                    // Plain paragraph tags are removed everywhere; opening tags with a class or
                    // style attribute are removed below, each from its start through the next '>'.
                    tokenizedText = tokenizedText.Replace("<p>", "");
                    tokenizedText = tokenizedText.Replace("</p>", "");
                    String tagtext= "";
                    int tagStartPos = tokenizedText.IndexOf("<p class");
                    while (tagStartPos != -1)
                    {
                        int tagEndPos = tokenizedText.IndexOf(">", tagStartPos + 1);
                        if (tagEndPos == -1)
                        {
                            break;
                        }
                        tagtext = tokenizedText.Substring(tagStartPos, tagEndPos - tagStartPos + 1);
                        // Replace removes every copy of that exact tag, and the search restarts at
                        // the same position because the text after it has shifted; a tag without
                        // '>' ends the loop.
                        tokenizedText = tokenizedText.Replace(tagtext, "");
                        tagStartPos = tokenizedText.IndexOf("<p class", tagStartPos);
                    }
                    tagStartPos = tokenizedText.IndexOf("<p style");
                    while (tagStartPos != -1)
                    {
                        int tagEndPos = tokenizedText.IndexOf(">", tagStartPos + 1);
                        if (tagEndPos == -1)
                        {
                            break;
                        }
                        tagtext = tokenizedText.Substring(tagStartPos, tagEndPos - tagStartPos + 1);
                        tokenizedText = tokenizedText.Replace(tagtext, "");
                        tagStartPos = tokenizedText.IndexOf("<p style", tagStartPos);
                    }

                    // Doubles the text, joined by a space, until its estimated width reaches
                    // Width, for at most Width / window width + 1 passes or until the application
                    // exits. Example: 100 characters at 10 each against 14520 grow to 201, 403,
                    // 807 and 1615 characters, then stop because 16150 is not below 14520.
                    int numOfLoops = (int)(Width / parent.Width) + 1, counter;
                    for (counter = 1; counter <= numOfLoops && ImageViewer.doExit == false; counter++)
                    {
                        if (tokenizedText.Length * approximateCharWidth < Width)
                        {
                            tokenizedText = tokenizedText + " " + tokenizedText;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // Pads both ends with non-breaking spaces and stores the result back on tickerData
                // before entities are parsed.
                tickerData.live_ticker = "<p>&nbsp;" + tokenizedText + "&nbsp;</p>";
                String styledText = HtmlStyleParser.ParseEntities(tickerData.live_ticker);

                if (!String.IsNullOrEmpty(tickerData.live_ticker))
                {
                    text = styledText;
                }
                else
                {
                    text = "Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text Empty Text";
                }
                // The parser is given this control, and its parsed font size replaces the one
                // taken from the ticker height.
                HtmlStyleParser htmlParser = new HtmlStyleParser(this);
                htmlParser.Parse(text);
                fontSize = htmlParser.fontSize;
                if (tickerViewBox != null)
                {
                    tickerViewBox.Visibility = Visibility.Visible;
                }
                // Forces OnRender to run with the new text.
                this.InvalidateVisual();
            }
        }
    }
}
