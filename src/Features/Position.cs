/// <summary>
/// A property bag of location fields, all held as strings, plus a long ID and an integer list.
/// </summary>
public class Position
{
    public string longitude { get; set; }
    public string latitude { get; set; }
    public string altitude { get; set; }
    public string angle { get; set; }
    public string north { get; set; }
    public long ID { get; set; }
    public int list { get; set; }
}
