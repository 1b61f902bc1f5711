/*
 * Turns a small HTML-like fragment into the styled FormattedText that a TickerUserControl draws.
 * Parse loads the fragment as XML and walks the children of its root twice. The first pass
 * concatenates their text into textOut and builds the FormattedText from it; the second walks the
 * children again with a running character offset and applies bold, italic, colour, size and
 * decoration to ranges of that text. ParseSpanNode handles inline style attributes, and when no
 * usable text results, a repeated "Invalid data! " message is drawn instead. ParseEntities is a
 * separate static helper that flattens line breaks and decodes character entities.
 */
namespace LorveLin.Controls
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml;

    class HtmlStyleParser
    {
        /// <summary>
        /// Base size of the ticker text, set at the start of Parse. ParseSpanNode caps span sizes
        /// at this value, so before Parse runs it is 0 and any positive size is capped to 0.
        /// </summary>
        public int fontSize;
        /// <summary>
        /// Owner of the text being styled. Parse reads its tickerData, brush, Height, Width and
        /// parent window, and writes its formattedText and approximateCharWidth.
        /// </summary>
        protected internal TickerUserControl parentControl;
        /// <summary>
        /// Plain text gathered in the first pass; in the second pass its length bounds every styled
        /// range.
        /// </summary>
        private string textOut = "";
        
        public HtmlStyleParser(TickerUserControl parent)
        {
            parentControl = parent;
        }

        /// <summary>
        /// Strips &lt;br&gt; tags, carriage returns, line feeds and tabs, then copies the text
        /// while replacing each run from '&amp;' to the next ';' with its WebUtility.HtmlDecode
        /// result. "&amp;amp;" is copied unchanged, so that ampersand stays escaped. For example,
        /// "a&amp;copy;b &amp;amp; c" becomes "a©b &amp;amp; c". Null or empty input is returned as
        /// given.
        /// </summary>
        internal static string ParseEntities(string htmlText)
        {
            string sb = "";

            if (string.IsNullOrEmpty(htmlText))
                return htmlText;
            htmlText = htmlText.Replace("<br />", "");
            htmlText = htmlText.Replace("<br>", "");
            htmlText = htmlText.Replace("\r", "");
            htmlText = htmlText.Replace("\n", "");
            htmlText = htmlText.Replace("\t", "");
            int index1 = 0, index2 = 0;
            // Each round copies the plain text from start up to the next '&', then the decoded
            // entity, and moves past the ';'. An '&' with no later ';' copies the rest and stops.
            // When no '&' remains, the rest is copied and index1 becomes -1, ending the loop; if
            // ImageViewer.doExit is set, the partial result is returned.
            while ((index1 != -1) && (index1 < htmlText.Length) && !ImageViewer.doExit)
            {
                // calculate where to start replacing the value
                int start = index1;
                // find the next entity
                index1 = htmlText.IndexOf("&", index1);

                if (index1 != -1)
                {
                    index2 = htmlText.IndexOf(";", index1);
                    if (index2 != -1)
                    {
                        // The run goes from '&' to ';' inclusive, so anything between them, spaces
                        // included, is handed to HtmlDecode as one unit.
                        string text = htmlText.Substring(index1, index2 - index1 + 1);
                        string decodedHtmlText = text;
                        if (text != "&amp;")
                            decodedHtmlText = WebUtility.HtmlDecode(text);

                        sb += htmlText.Substring(start, index1 - start);
                        sb += decodedHtmlText;
                        index1 = index2 + 1;
                    }
                    else
                    {
                        sb += htmlText.Substring(start);
                        break;
                    }
                }
                else
                    sb += htmlText.Substring(start);
            }

            return sb;
        }

        /// <summary>
        /// Applies the styles found in the node's first attribute, and only when that attribute is
        /// named style. They go to the range of textOut that starts at textCounter and is as long
        /// as the node's inner text; textCounter is only read here, and Parse advances it after the
        /// node. Each range is clamped to the end of textOut: with textOut 20 long, textCounter 15
        /// and inner text 10, count becomes 5, and when textCounter is already past the end, count
        /// becomes 0.
        /// </summary>
        public void ParseSpanNode(XmlNode nodes, ref int textCounter)
        {
            if (nodes == null)
                return;

            if (nodes.Attributes[0].Name == "style")
            {
                // The colour value is taken from 7 characters after "color", which skips "color: "
                // with a single space, up to the next ';'; "color: #FF0000;" yields "#FF0000". A
                // value ColorConverter cannot parse throws before the local try and ends the
                // current pass in Parse.
                if (nodes.Attributes[0].Value.IndexOf("color") != -1)
                {
                    int colorPosIndex = nodes.Attributes[0].Value.IndexOf("color");
                    int colorEndPosIndex = nodes.Attributes[0].Value.IndexOf(";", colorPosIndex);
                    if (colorEndPosIndex != -1)
                    {
                        string foreColor = nodes.Attributes[0].Value.Substring(colorPosIndex + 7, colorEndPosIndex - (colorPosIndex + 7));
                        Color color = (Color)ColorConverter.ConvertFromString(foreColor);
                        Brush brush = new SolidColorBrush(color);

                        int count = nodes.InnerText.Length;
                        if(textCounter + count > textOut.Length)
                        {
                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetForegroundBrush count {0} textOut.Length {1}\n", count, textOut.Length);
                            if (textOut.Length >= textCounter)
                            {
                                count = textOut.Length - textCounter;
                            }
                            else
                                count = 0;

                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetForegroundBrush count {0} nodes.InnerText.Length {1}\n", count, nodes.InnerText.Length);
                        }
                        // Failures from FormattedText are logged and swallowed, so the remaining
                        // styles of this span still apply.
                        try
                        {
                            parentControl.formattedText.SetForegroundBrush(brush, textCounter, count);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Exception =  {0}  {1} textCounter = {2}, textOut= {3}  nodes.InnerText.Length = {4} count = {5}\n", ex.Message, ex.StackTrace, textCounter, textOut, nodes.InnerText.Length, count);
                            if (ex.InnerException != null)
                            {
                                Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                            }
                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetForegroundBrush textCounter {0} count {1} InnerText.Length {2} \n", count, textCounter, nodes.InnerText.Length);
                        }
                    }
                }
                // The size is read from 11 characters after "font-size", skipping "font-size: ",
                // up to "pt;", so "font-size: 14pt;" yields 14, and a size with no "pt;" after it
                // is ignored. A size above fontSize is reduced to it, so with a base of 36, 48pt
                // is drawn at 36.
                if (nodes.Attributes[0].Value.IndexOf("font-size") != -1)
                {
                    int fontSizePosIndex = nodes.Attributes[0].Value.IndexOf("font-size");
                    int fontSizeEndPosIndex = nodes.Attributes[0].Value.IndexOf("pt;", fontSizePosIndex);

                    if (fontSizeEndPosIndex != -1)
                    {
                        string sizeStr = nodes.Attributes[0].Value.Substring(11 + fontSizePosIndex, fontSizeEndPosIndex - (11 + fontSizePosIndex));
                        // A non-numeric size throws here, outside the try below, so the exception
                        // reaches Parse's handler.
                        if (Convert.ToInt32(sizeStr) > fontSize)
                        {
                            sizeStr = fontSize.ToString();
                        }
                        int count = nodes.InnerText.Length;
                        if (textCounter + count > textOut.Length)
                        {
                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetFontSize count {0} textOut.Length {1}\n", count, textOut.Length);
                            if (textOut.Length >= textCounter)
                            {
                                count = textOut.Length - textCounter;
                            }
                            else
                                count = 0;

                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetFontSize count {0} nodes.InnerText.Length {1}\n", count, nodes.InnerText.Length);
                        }
                        try
                        {
                            parentControl.formattedText.SetFontSize(Convert.ToDouble(sizeStr), textCounter, count);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Exception =  {0}  {1} textCounter = {2}, textOut= {3}  nodes.InnerText.Length = {4} count = {5}\n", ex.Message, ex.StackTrace, textCounter, textOut, nodes.InnerText.Length, count);
                            if (ex.InnerException != null)
                            {
                                Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                            }
                            Trace.TraceInformation("HtmlParser::ParseSpanNode::SetFontSize textCounter {0} count {1} InnerText.Length {2} \n", count, textCounter, nodes.InnerText.Length);
                        }
                    }
                }

                // The decoration keywords are matched together with their trailing ';', so a final
                // declaration written without one is not applied. Underline, line-through and
                // overline each cause a separate call over the same range.
                if (nodes.Attributes[0].Value.IndexOf("text-decoration") != -1)
                {
                    int count = nodes.InnerText.Length;
                    if (textCounter + count > textOut.Length)
                    {
                        Trace.TraceInformation("HtmlParser::ParseSpanNode::text-decoration count {0} textOut.Length {1}\n", count, textOut.Length);
                        if (textOut.Length >= textCounter)
                        {
                            count = textOut.Length - textCounter;
                        }
                        else
                            count = 0;

                        Trace.TraceInformation("HtmlParser::ParseSpanNode::text-decoration count {0} nodes.InnerText.Length {1}\n", count, nodes.InnerText.Length);
                    }
                    try
                    {
                        if (nodes.Attributes[0].Value.IndexOf("underline;") != -1)
                        {
                            parentControl.formattedText.SetTextDecorations(System.Windows.TextDecorations.Underline, textCounter, count);
                        }
                        if (nodes.Attributes[0].Value.IndexOf("line-through;") != -1)
                        {
                            parentControl.formattedText.SetTextDecorations(System.Windows.TextDecorations.Strikethrough, textCounter, count);
                        }
                        if (nodes.Attributes[0].Value.IndexOf("overline;") != -1)
                        {
                            parentControl.formattedText.SetTextDecorations(System.Windows.TextDecorations.OverLine, textCounter, count);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Exception =  {0}  {1} textCounter = {2}, textOut= {3}  nodes.InnerText.Length = {4} count = {5}\n", ex.Message, ex.StackTrace, textCounter, textOut, nodes.InnerText.Length, count);
                        if (ex.InnerException != null)
                        {
                            Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                        }
                        Trace.TraceInformation("HtmlParser::ParseSpanNode::text-decoration textCounter {0} count {1} InnerText.Length {2} \n", count, textCounter, nodes.InnerText.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the input string itself, or "" when the second pass finds no FormattedText; the
        /// result of parsing is left in parentControl.formattedText. Null or empty input, or a
        /// missing parent control, returns at once without touching formattedText.
        /// </summary>
        public string Parse(string htmlText)
        {
            if (string.IsNullOrEmpty(htmlText) || parentControl == null)
                return htmlText;
            string text = htmlText;
            textOut = "";
            bool invalid = false;
            XmlDocument doc = new XmlDocument();
            // Clearing the resolver means external references in the markup are not resolved while
            // loading.
            doc.XmlResolver = null;
            try
            {
                // Markup that is not well-formed XML, such as plain text without a root element,
                // is only logged here. The document then has no root and textOut stays empty, so
                // the invalid-data message below takes over when the input is longer than one
                // character and the control has a set Width.
                doc.LoadXml(text);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception =  {0}  {1}\n {2}", ex.Message, ex.StackTrace, htmlText);
                if (ex.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                }
            }
            // Both values are set before the passes, because ParseSpanNode caps sizes with the
            // first and the fallback below measures with the second; a 36-point font gives an
            // estimate of 18 pixels per character.
            fontSize = ControlsHelper.GetFontSize(parentControl.tickerData.live_ticker_height);
            parentControl.approximateCharWidth = (int)(fontSize * 0.5f);
            
            int textCounter = 0;
            
            bool first = true;
            
            // Two passes over the same child list: the first only gathers text and builds the
            // FormattedText, and the second only styles ranges of it. For "<div>Hello
            // <b>world</b></div>", the first pass yields "Hello world"; the second skips 6
            // characters for the text node, makes characters 6 to 10 bold and ends with
            // textCounter at 11.
            int repeat = 2;
            first = true;
            while (repeat > 0 && !ImageViewer.doExit)
            {
                try
                {
                    if (doc.DocumentElement != null)
                    {
                        foreach (XmlNode nodes in doc.DocumentElement)
                        {
                            if (ImageViewer.doExit)
                                break;
                            // On the second pass, a missing FormattedText, as after an exception
                            // in the first pass, ends parsing with an empty result.
                            if (!first && parentControl.formattedText == null)
                            {
                                return "";
                            }
                            // invalid starts true for each node; cases that leave it true keep the
                            // node's text out of textOut and out of textCounter.
                            invalid = true;
                            switch (nodes.Name)
                            {
                                // Span styles apply only on the second pass and only when the span
                                // has attributes; its text is counted either way.
                                case "span":
                                    if (!first && nodes.Attributes != null && nodes.Attributes.Count > 0)
                                    {
                                        ParseSpanNode(nodes, ref textCounter);
                                    }
                                    invalid = false;
                                    break;
                                // Bold covers the element's whole inner text, clamped to textOut
                                // like the span ranges.
                                case "strong":
                                case "b":
                                    if (!first)
                                    {
                                        int count = nodes.InnerText.Length;
                                        if (textCounter + count > textOut.Length)
                                        {
                                            Trace.TraceInformation("HtmlParser::SetFontWeight count {0} Length {1}\n", count, textOut.Length);
                                            if (textOut.Length >= textCounter)
                                            {
                                                count = textOut.Length - textCounter;
                                            }
                                            else
                                                count = 0;

                                            Trace.TraceInformation("HtmlParser::SetFontWeight count {0} Length {1}\n", count, textOut.Length);
                                        }
                                        parentControl.formattedText.SetFontWeight(FontWeights.Bold, textCounter, count);
                                    }
                                    invalid = false;
                                    break;
                                case "em":
                                case "i":
                                    if (!first)
                                    {
                                        int count = nodes.InnerText.Length;
                                        if (textCounter + count > textOut.Length)
                                        {
                                            Trace.TraceInformation("HtmlParser::SetFontStyle count {0} Length {1}\n", count, textOut.Length);
                                            if (textOut.Length >= textCounter)
                                            {
                                                count = textOut.Length - textCounter;
                                            }
                                            else
                                                count = 0;
                                            Trace.TraceInformation("HtmlParser::SetFontStyle count {0} Length {1}\n", count, textOut.Length);
                                        }
                                        parentControl.formattedText.SetFontStyle(FontStyles.Italic, textCounter, count);
                                    }
                                    invalid = false;
                                    break;
                                // Only a first attribute named color is used; other font
                                // attributes are ignored, although the text still counts.
                                case "font":
                                    if (!first && nodes.Attributes != null && nodes.Attributes.Count > 0)
                                    {
                                        if (nodes.Attributes[0].Name == "color" && !string.IsNullOrEmpty(nodes.Attributes[0].Value))
                                        {
                                            Color color = (Color)ColorConverter.ConvertFromString(nodes.Attributes[0].Value);
                                            Brush brush = new SolidColorBrush(color);
                                            int count = nodes.InnerText.Length;

                                            if (textCounter + count > textOut.Length)
                                            {
                                                Trace.TraceInformation("HtmlParser::SetForegroundBrush count {0} Length {1}\n", count, textOut.Length);
                                                if (textOut.Length >= textCounter)
                                                {
                                                    count = textOut.Length - textCounter;
                                                }
                                                else
                                                    count = 0;
                                                Trace.TraceInformation("HtmlParser::SetForegroundBrush count {0} Length {1}\n", count, textOut.Length);
                                            }
                                            parentControl.formattedText.SetForegroundBrush(brush, textCounter, count);
                                        }
                                    }
                                    invalid = false;
                                    break;
                                // These elements leave invalid true, so their text is neither
                                // shown nor counted.
                                case "sup":
                                case "sub":
                                case "del":
                                case "ins":
                                case "code":
                                    break;
                                // Any other element, and bare text nodes, count as text. On the
                                // second pass, an element whose first child is an element gets
                                // that child's style attribute applied through ParseSpanNode; when
                                // that child has no attributes, the node is marked invalid and its
                                // length is not added to textCounter.
                                case "p":
                                default:
                                    invalid = false;
                                    if (!first && nodes.FirstChild != null)
                                    {
                                        if (nodes.FirstChild.Name == "#text")
                                        {
                                            invalid = false;
                                            break;
                                        }
                                        if (nodes.FirstChild.Name.ToLower() != "#text")
                                        {
                                            invalid = true;
                                            if (nodes.FirstChild.Attributes != null && nodes.FirstChild.Attributes.Count > 0)
                                            {
                                                invalid = false;
                                                ParseSpanNode(nodes.FirstChild, ref textCounter);
                                            }
                                        }
                                    }
                                    break;
                            }
                            // For an element only its first child's text is taken, so
                            // "<p>a<b>c</b></p>" contributes just "a", while styled ranges use the
                            // whole node's inner text length. Bare text nodes have no first child
                            // and add their own text.
                            if (!invalid)
                            {
                                if (nodes.FirstChild != null)
                                {
                                    if (first && nodes.FirstChild.InnerText != null)
                                    {
                                        textOut += nodes.FirstChild.InnerText;
                                    }
                                    else
                                    {
                                        textCounter += nodes.FirstChild.InnerText.Length;
                                    }
                                }
                                else
                                {
                                    if (first && nodes.InnerText != null)
                                    {
                                        textOut += nodes.InnerText;
                                    }
                                    else
                                    {
                                        textCounter += nodes.InnerText.Length;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass. On the first pass the FormattedText is
                    // then not built, and the second pass returns "" unless the control already
                    // holds one; on the second pass the remaining nodes stay unstyled.
                    Trace.TraceError("Exception =  {0}  {1} textCounter = {2}, textOut= {3}\n", ex.Message, ex.StackTrace, textCounter, textOut);
                    if (ex.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                    }
                    Trace.TraceError("textCounter = {0}, textOut= {1}\n", textCounter, textOut);

                    repeat--;
                    first = false;
                    continue;
                }

                // Built once from the full text with the ticker's font and brush, limited to one
                // line no wider than widthMultiplier times the window width and no taller than the
                // control.
                if (first)
                {
                    parentControl.formattedText = new FormattedText(textOut, CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Gotham"), fontSize, parentControl.brush);
                    parentControl.formattedText.MaxTextWidth = TickerUserControl.widthMultiplier * parentControl.parent.Width;
                    parentControl.formattedText.MaxTextHeight = parentControl.Height;
                    parentControl.formattedText.MaxLineCount = 1;
                }
                repeat--;
                first = false;
            }

            // Fallback when markup longer than one character gave at most one character of text
            // and the control has a set Width. "Invalid data! " (14 characters) is doubled until
            // its estimated width reaches the control width, at most seven times. With 18 pixels
            // per character and a width of 1000, 252 and 504 fall short, so the text ends at 56
            // characters.
            if(htmlText.Length > 1 && textOut.Length <= 1 && !Double.IsNaN(parentControl.Width))
            {
                textOut = "Invalid data! ";

                for (int i = 1; i <= 7 && !ImageViewer.doExit; i++)
                {
                    if (textOut.Length * parentControl.approximateCharWidth >= parentControl.Width)
                        break;
                    textOut += textOut;
                }
                
                // This replaces any FormattedText built above, so any styling taken from the
                // markup is discarded.
                parentControl.formattedText = new FormattedText(textOut, CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Gotham"), fontSize, parentControl.brush);
                parentControl.formattedText.MaxTextWidth = TickerUserControl.widthMultiplier * parentControl.parent.Width;
                parentControl.formattedText.MaxTextHeight = parentControl.Height;
                parentControl.formattedText.MaxLineCount = 1;
            }
            
            return text;
        }

    }
}
