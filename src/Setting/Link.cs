/// <summary>
/// A property bag of four strings: url, text, color and target.
/// </summary>
public class Link
{
    public string url { get; set; }
    public string text { get; set; }
    public string color { get; set; }
    public string target { get; set; }
}
