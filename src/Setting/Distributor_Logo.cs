/// <summary>
/// A property bag with a url, two file strings and an integer list.
/// </summary>
public class Distributor_Logo
{
    public string url { get; set; }
    public string file_1 { get; set; }
    public string file_2 { get; set; }
    public int list { get; set; }
}
