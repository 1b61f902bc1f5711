/// <summary>
/// A property bag for one ticker entry: its text, height, speed, direction, active and clock flags,
/// colours, overlay and banner fields, and LangID and SettingsTableID as long keys. Heights,
/// transparency and colours are strings, while speed is an integer.
/// </summary>
public class Ticker
{
    public long ID { get; set; }
    public string live_ticker_height { get; set; }
    public int live_ticker_speed { get; set; }
    public bool live_ticker_active { get; set; }
    public bool live_ticker_clock { get; set; }
    public string live_ticker { get; set; }
    public string live_ticker_direction { get; set; }
    public long LangID { get; set; }
    public long SettingsTableID { get; set; }
    public string text_colour { get; set; }
    public string InstanceTextColor { get; set; }
    public string overlay_colour { get; set; }
    public string overlay_transparency { get; set; }
    public bool banner_background { get; set; }
    public string background_colour { get; set; }
    public string banner_height { get; set; }
    public int list { get; set; }
}
