/*
 * A property bag for a sponsor entry: link and target, file and web path, name, Type and long
 * keys. Duration, width and height are nullable, so null stands for no value given.
 */
using System;

public class Sponsor_logo
{
    public long ID { get; set; }
    public string link { get; set; }
    public string link_target { get; set; }
    public string file { get; set; }
    public string web_path { get; set; }
    public int? duration { get; set; }
    public string name { get; set; }
    public int? width { get; set; }
    public int? height { get; set; }
    public long TimeStamp { get; set; }
    public long WebImageID { get; set; }
    public string Type { get; set; }
    public long SettingsTableID { get; set; }
    public int list { get; set; }
}
