/// <summary>
/// Options edited by the Settings window, stored and loaded through the model under a version
/// number.
/// </summary>
public class ApplicationSettings
{
    public int CameraMode { get; set; }
    public bool? Duration { get; set; }

    public int CameraDurationTime { get; set; }

    public int TransitionTime { get; set; }
    public int StorageLimit { get; set; }

    public string ActivationCode { get; set; }
}
