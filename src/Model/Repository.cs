/*
 * Declares storage access: image data by id, plus versioned settings save and load.
 */
namespace LorveLin.Model
{
   interface Repository
   {
      ImageData GetImageData( long image_id, int param_list = -1 );
      bool StoreAppSettings( int version, ApplicationSettings appSettings );

      ApplicationSettings LoadAppSettings( int version );

   }
}
