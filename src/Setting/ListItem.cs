/// <summary>
/// One entry with a url, an integer id, a Position and a Title.
/// </summary>
public class ListItem
{
    public string url { get; set; }
    public int id { get; set; }
    public Position position { get; set; }
    public Title title { get; set; }
}
