/*
 * Declares URL-based calls returning response strings or downloaded image bytes.
 */
namespace LorveLin.ServiceInterface
{
   interface ISSVRService
   {
      string GetCameraListResponse(string URL);
      string GetCameraSettingsResponse(string URL);

      byte[] DownloadImage(string Url);
   }
}
