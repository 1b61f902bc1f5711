public class Data
{
    public long ID { get; set; }
    public string name { get; set; }
    //We might not use this structure, because we might not use a new camera with CamSettings
    public string settings { get; set; }
    public string distributor_logo { get; set; }
    public long image_id { get; set; }
    public string has_bestshot { get; set; }
    public string image { get; set; }
    public long TimeStamp { get; set; }
}
