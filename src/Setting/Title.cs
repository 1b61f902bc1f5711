/// <summary>
/// Holds a list of strings named Lang_list and nothing else.
/// </summary>
public class Title
{
    public System.Collections.Generic.List<string> Lang_list { get; set; }
}
