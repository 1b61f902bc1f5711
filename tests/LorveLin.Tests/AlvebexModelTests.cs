/*
 * Exercises AlvebexModel through its DataSet. It checks that settings survive a save and reopen
 * and that defaults appear when nothing is stored. It also checks numbering of auto-increment
 * rows, single image rows per WebImageID, image lookup by list across saved and in-memory data,
 * and removal of rows outside the current list. Each test starts in an empty folder supplied by
 * FreshFolder.
 */
using System.Linq;
using LorveLin.Model;
using Xunit;

namespace LorveLin.Tests
{
    public class AlvebexModelTests : FreshFolder
    {
        [Fact]
        public void StoredSettingsAreReadBackByANewModel()
        {
            var model = new AlvebexModel(true);
            // A first store with other values, so the second store under version 1 has to replace
            // them for the read-back to pass.
            model.StoreAppSettings(1, new ApplicationSettings { CameraMode = 0, Duration = true, CameraDurationTime = 10, TransitionTime = 1, StorageLimit = 0, ActivationCode = "OLD" });
            var changed = new ApplicationSettings { CameraMode = 1, Duration = false, CameraDurationTime = 30, TransitionTime = 5, StorageLimit = 2, ActivationCode = "ABC-123" };
            Assert.True(model.StoreAppSettings(1, changed));
            // Writes the file that Reopen copies and loads into a new model.
            model.SaveDBCurrentState();

            var read = Reopen(model).LoadAppSettings(1);

            Assert.Equal(1, read.CameraMode);
            Assert.False(read.Duration);
            Assert.Equal(30, read.CameraDurationTime);
            Assert.Equal(5, read.TransitionTime);
            Assert.Equal(2, read.StorageLimit);
            Assert.Equal("ABC-123", read.ActivationCode);
        }

        [Fact]
        public void WithoutStoredSettingsTheDefaultsAreGiven()
        {
            // The folder is empty, so no file exists, and the values asserted below (0, 20, 1, 4,
            // true) are the defaults.
            var read = new AlvebexModel(true).LoadAppSettings(1);

            Assert.Equal(0, read.CameraMode);
            Assert.Equal(20, read.CameraDurationTime);
            Assert.Equal(1, read.TransitionTime);
            Assert.Equal(4, read.StorageLimit);
            Assert.True(read.Duration);
        }

        [Fact]
        public void CameraRecordsAreNumberedFromOneAndTickersKeepTheImageId()
        {
            var model = new AlvebexModel(true);

            // first and second start at long.MaxValue and are expected back as 1 and 2, so the
            // store writes the auto-increment ID into the ref argument. LiveTicker's ID is not
            // auto-increment, so tickerId 42 stays.
            long first = long.MaxValue, second = long.MaxValue, tickerId = 42;
            Assert.True(model.StoreTableData<Data>(ref first, new Data { name = "Harbour", image_id = 42 }, model.db.CurrentListData, "ID"));
            Assert.True(model.StoreTableData<Data>(ref second, new Data { name = "Summit", image_id = 43 }, model.db.CurrentListData, "ID"));
            Assert.True(model.StoreTableData<Ticker>(ref tickerId, new Ticker { live_ticker = "<p>news</p>", list = 1 }, model.db.LiveTicker, "ID"));

            Assert.Equal(1, first);
            Assert.Equal(2, second);
            Assert.Equal(42, model.db.LiveTicker.Single().ID);
            Assert.Equal(43, model.db.CurrentListData.Last().Image_id);

            long positionId = 42;
            // The overload without a key-column name, used here for Position.
            Assert.True(model.StoreTableData<Position>(ref positionId, new Position { angle = "180", list = 1 }, model.db.Position));
            Assert.Equal("180", model.db.Position.Single().angle);
        }

        [Fact]
        public void AnImageStoredTwiceByWebImageIdIsOneRow()
        {
            var model = new AlvebexModel(true);

            // The same WebImageID twice. The second call, with list 1 and auto-pan 5, must leave
            // one row holding those values.
            StoreImage(model, 42, -1, 0);
            StoreImage(model, 42, 1, 5);

            var row = Assert.Single(model.db.Image);
            Assert.Equal(1, row.list);
            Assert.Equal(5, row.Initial_auto_pan);
        }

        [Fact]
        public void ImagesArePickedByListFromTheCurrentOrTheStoredDataBase()
        {
            // Image 7 in list 0 is saved to the file, and image 42 in list 1 is stored only after
            // the reopen. The asserts expect each image to be found only under its own list.
            var saved = new AlvebexModel(true);
            StoreImage(saved, 7, 0, 3);
            saved.SaveDBCurrentState();
            var model = Reopen(saved);
            StoreImage(model, 42, 1, 5);

            Assert.Equal(3, model.GetImageData(7, 0).Initial_auto_pan);
            Assert.Null(model.GetImageData(42, 0));
            Assert.Equal(5, model.GetImageData(42, 1).Initial_auto_pan);
            Assert.Null(model.GetImageData(7, 1));
        }

        [Fact]
        public void DataOfOlderListsIsRemovedAndTheCurrentListKept()
        {
            // Images sit in lists -1, 0 and 1, and tickers in lists 0 and 1. Only the rows of list
            // 1 are expected to remain: image 3 and ticker 3.
            var model = new AlvebexModel(false);
            StoreImage(model, 1, -1, 0);
            StoreImage(model, 2, 0, 0);
            StoreImage(model, 3, 1, 0);
            long oldTicker = 2, newTicker = 3;
            model.StoreTableData<Ticker>(ref oldTicker, new Ticker { list = 0 }, model.db.LiveTicker, "ID");
            model.StoreTableData<Ticker>(ref newTicker, new Ticker { list = 1 }, model.db.LiveTicker, "ID");

            model.RemoveNotCurrentListData();

            Assert.Equal(3, Assert.Single(model.db.Image).WebImageID);
            Assert.Equal(3, Assert.Single(model.db.LiveTicker).ID);
        }

        /// <summary>
        /// Passes the key by value through the three-type overload; MainViewModelTests reuses this
        /// helper.
        /// </summary>
        internal static void StoreImage(AlvebexModel model, long imageId, int list, int autoPan)
        {
            var image = new ImageData { WebImageID = imageId, list = list, Initial_auto_pan = autoPan };
            Assert.True(model.StoreTableData<AlvebexDataSet.ImageDataTable, AlvebexDataSet.ImageRow, ImageData>(imageId, image, model.db.Image, "WebImageID"));
        }
    }
}
