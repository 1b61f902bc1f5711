/// <summary>
/// Display options for one image. ID has a private setter, so only code inside this class can
/// assign it.
/// </summary>
public class ImageData
{
    public long ID { get; private set; }
    public long TimeStamp { get; set; }
    public long WebImageID { get; set; }
    public int Initial_auto_pan { get; set; }
    public int Auto_pan_delay { get; set; }
    public int Initial_view_direction { get; set; }
    public string background_colour { get; set; }
    public int list { get; set; }
}
