/// <summary>
/// Wraps a single lang property of type Lang and nothing else.
/// </summary>
public class SettingsStruct
{
    public Lang lang { get; set; }
}
