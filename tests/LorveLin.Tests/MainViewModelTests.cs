/*
 * Fills a model with two images, a ticker and two positions in list 1, switches the view model to
 * list 1 and points it at image 42. It then checks the ticker, position and next-image readers.
 * ImageReady must stay false until a file named by the image ID exists in the images path.
 */
using System.IO;
using LorveLin.Model;
using LorveLin.ViewModel;
using Xunit;

namespace LorveLin.Tests
{
    public class MainViewModelTests : FreshFolder
    {
        [Fact]
        public void TheWindowsReadTickerPositionAndImageOfTheCurrentItem()
        {
            var model = new AlvebexModel(true);
            var viewModel = new MainViewModel(model);
            AlvebexModelTests.StoreImage(model, 42, 1, 5);
            AlvebexModelTests.StoreImage(model, 43, 1, 0);
            long tickerId = 42, positionId = 42, otherPositionId = 43;
            model.StoreTableData<Ticker>(ref tickerId, new Ticker { live_ticker = "<p>Harbour news</p>", list = 1 }, model.db.LiveTicker, "ID");
            model.StoreTableData<Position>(ref positionId, new Position { angle = "360", list = 1 }, model.db.Position, "ID");
            // A second position with ID 43 and angle 180, so GetImagePosition(42) has to pick by
            // ID and return "360".
            model.StoreTableData<Position>(ref otherPositionId, new Position { angle = "180", list = 1 }, model.db.Position, "ID");

            viewModel.SwitchLists(1);
            // Sets the current item directly, after SwitchLists, so that the readers below see
            // image 42.
            viewModel.currentListItem = new Data { image_id = 42 };

            Assert.Equal("<p>Harbour news</p>", viewModel.GetTickerData().live_ticker);
            Assert.Equal("360", viewModel.GetImagePosition(42).angle);
            Assert.Equal(5, viewModel.GetNextImage().Initial_auto_pan);
            Assert.False(viewModel.ImageReady());

            // The image ID is appended to GetImagesPath as is, with no separator or extension
            // added.
            File.WriteAllBytes(viewModel.GetImagesPath() + "42", new byte[] { 1 });

            Assert.True(viewModel.ImageReady());
        }
    }
}
