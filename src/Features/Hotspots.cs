/// <summary>
/// A property bag for one hotspot. It holds integer left and top values, text content, a title with
/// its visibility and position strings, a link, an icon, colours and video fields. It has no logic
/// of its own, and SettingsTableID and WebImageID are long keys that point to other records.
/// </summary>
public class Hotspots
{
    public long ID { get; set; }
    public bool initial_hotspots { get; set; }
    public string content { get; set; }
    public int left { get; set; }
    public int top { get; set; }
    public string link { get; set; }
    public string title { get; set; }
    public string title_visible { get; set; }
    public string title_position { get; set; }
    public string direction { get; set; }
    public string position { get; set; }
    public string video_type { get; set; }
    public string video_path { get; set; }
    public string video_link { get; set; }
    public string video_script { get; set; }
    public string icon { get; set; }
    public string icons_colour { get; set; }
    public string text_colour { get; set; }
    public string InstanceTextColor { get; set; }
    public string BackgroundTexColor { get; set; }
    public long SettingsTableID { get; set; }
    public long WebImageID { get; set; }
    public int list { get; set; }
}
