/*
 * Gathers the other shapes: a name, position and settings objects, integer counts and limits, the
 * last created image, the distributor logo, a customer name, a layout and a List that holds one
 * item.
 */
using System.Collections.Generic;

public class Rootobject
{
    public string name { get; set; }
    public Position position { get; set; }
    public SettingsStruct settings { get; set; }
    public int bestshots { get; set; }
    public int interval { get; set; }
    public int web_limit { get; set; }
    public int download_limit { get; set; }
    public int first_image { get; set; }
    public int last_image { get; set; }
    public Last_Created_Image last_created_image { get; set; }
    public Distributor_Logo distributor_logo { get; set; }
    public string customer_name { get; set; }
    public string layout { get; set; }
    public List list { get; set; }
}
