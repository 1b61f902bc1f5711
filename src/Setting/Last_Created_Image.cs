/// <summary>
/// A pair of integers, id and age, with no behavior.
/// </summary>
public class Last_Created_Image
{
    public int id { get; set; }
    public int age { get; set; }
}
