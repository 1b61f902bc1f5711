/*
 * Keeps two rotating playlists of downloaded images and serves the current item and its related
 * records to the viewer. The storage list (list 0) is filled once from the database by
 * InitializeData through InitializeStorageData. The server list is staged by
 * MakeUpdateListsPending into a private queue, then swapped into currentSSVRQueue by UpdateLists,
 * which also switches to list 1. MoveNext advances whichever list is active, wraps around at the
 * end and publishes ImageViewer.lastElementShown and lastCameraLink, which UpdateLists reads to
 * decide when a swap may happen. The getters read the item MoveNext chose and look up its rows in
 * the model's dataset under the model's lock, and image files are read with up to three attempts
 * under the download handler's lock.
 */
using LorveLin.CustomMapper;
using LorveLin.Model;
using LorveLin.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using LorveLin.Controls;
using System.Windows.Media.TextFormatting;


namespace LorveLin.ViewModel
{
    public class MainViewModel : IDisposable
    {
        /// <summary>
        /// Divisor in GetStorageListSize; with StorageLimit 0 the budget of 50,000,000 divided by
        /// this gives a cap of 10 items.
        /// </summary>
        public const int fullDefaultFileSize = 5000000;
        private bool disposed = false;
        /// <summary>
        /// Created in the constructor with this instance; its thisLock serializes every file read
        /// in this class, and OnKeyPressed stops its threads before disposing.
        /// </summary>
        internal DownloadHandler downloadHandler;
        private AlvebexModel db_model;
        /// <summary>
        /// Guards swapping currentSSVRQueue, filling the storage queue, Commit and Dispose; dataset
        /// queries and enumerator moves use db_model.thisLock instead.
        /// </summary>
        public object thisLock = new Object();

        public Lang lang { get; set; }

        /// <summary>
        /// Current Listo of Images from Storage
        /// </summary>
        public int storageImageIndex { get; set; }
        /// <summary>
        /// Current List of Images from Server
        /// </summary>
        public int currentImageIndex { get; set; }

        public string lastMessage { get; set; }

        /// <summary>
        /// ID of the last item accepted into the staged queue; later updates accept only items with
        /// a larger ID, so the server list grows forward without repeats. MakeListUpdate resets it
        /// to 0 while list 0 is active.
        /// </summary>
        public int SSVRListToUpdateLastElement;

        /// <summary>
        /// Enumerator over currentSSVRQueue that MoveNext walks; rebuilt by UpdateLists after each
        /// swap and null until the first one.
        /// </summary>
        public IEnumerator currentSSVRList;
        public Queue currentSSVRQueue;
        /// <summary>
        /// Staging copy built by MakeListUpdate from currentSSVRQueue plus new items and copied
        /// into currentSSVRQueue by UpdateLists; it is not locked, and UpdateLists skips the swap
        /// while makeListUpdate is set.
        /// </summary>
        private Queue tempQueue = new Queue();

        /// <summary>
        /// List of items for updating current queue
        /// </summary>
        public List<Data> SSVRListToUpdate = new List<Data>();

        /// <summary>
        /// A staged queue with at least this many items marks a swap as pending.
        /// </summary>
        private int minimumElementInListToSwitchTo = 1;
        public Data currentListItem;

        /// <summary>
        /// Enumerator over storageSSVRQueue, set only when that queue has items; UpdateLists clears
        /// it once the server list takes over.
        /// </summary>
        public IEnumerator storageSSVRList;
        public Queue storageSSVRQueue;
        public Data storageListItem;

        /// <summary>
        /// Set by InitializeStorageData only when the storage queue ended up non-empty.
        /// </summary>
        public bool allStorageDataInitialized;
        public bool allDataInitialized;

        public bool dataItemInitialized;

        /// <summary>
        /// Selects the active list: 0 means the storage queue, any other value the server queue;
        /// SwitchLists keeps db_model.list equal to it, and the dataset queries below filter on it.
        /// </summary>
        public int list;

        /// <summary>
        /// Flag for lookup new data on server 
        /// </summary>
        private volatile bool makeListUpdate = false;
        /// <summary>
        /// Flag to start new lsit
        /// </summary>
        public static volatile bool updateListPending = false;

        /// <summary>
        /// Cap on queue length, recomputed from the storage limit by InitializeData and
        /// MakeListUpdate; MakeListUpdate may lower it to the size of the incoming list.
        /// </summary>
        public int max_list_size;

        /// <summary>
        /// list is still 0 here, so the model starts on the storage list; the download handler
        /// receives both the model and this view model.
        /// </summary>
        public MainViewModel(AlvebexModel db_model)
        {
            storageImageIndex = 0;
            currentImageIndex = 0;

            this.db_model = db_model;
            this.db_model.list = list;

            downloadHandler = new DownloadHandler(db_model, this);
        }

        /// <summary>
        /// Destructor. Should be called by garbage collection.
        /// </summary>
        ~MainViewModel()
        {
            // Finalizer path only sets disposed; db_model is disposed only through Dispose().
            Dispose(false);
        }

        /// <summary>
        /// Keeps db_model.list in step with this.list so both sides filter on the same list.
        /// </summary>
        public void SwitchLists(int list)
        {
            this.list = list;
            db_model.list = list;
        }

        /// <summary>
        /// Copies SSVRList into SSVRListToUpdate and runs MakeListUpdate on the calling thread; a
        /// call arriving while a build is running is ignored, not queued.
        /// </summary>
        public void MakeUpdateListsPending(List<long> imageList, List<Data> SSVRList, bool eraseOldValue = false)
        {
            if (SSVRListToUpdate != null)
            {
                if (!makeListUpdate)
                {
                    makeListUpdate = true;
                    SSVRListToUpdate.Clear();

                    SSVRListToUpdate.AddRange(SSVRList);
                    MakeListUpdate();
                    // Cleared afterwards so UpdateLists may take the staged queue.
                    makeListUpdate = false;
                }
            }
        }

        /// <summary>
        /// Starts from a copy of the playing queue and appends items whose ID exceeds
        /// SSVRListToUpdateLastElement and whose image data and file both exist, dropping the
        /// oldest once the copy exceeds max_list_size. Example: cap 3, copy holding IDs 1 and 2,
        /// last accepted ID 2, incoming IDs 1 to 5: 1 and 2 are skipped, 3 fits, 4 pushes out 1 and
        /// 5 pushes out 2, leaving 3, 4, 5.
        /// </summary>
        private void MakeListUpdate()
        {
            // On the storage list the ID filter is reset so every incoming item can qualify.
            if (list == 0)
            {
                SSVRListToUpdateLastElement = 0;
            }
            if (SSVRListToUpdate != null && SSVRListToUpdate.Count > 0)
            {
                // Needs currentSSVRQueue from InitializeData; Clone on null would throw. Working
                // on a clone lets the viewer keep playing the old queue while this copy changes.
                tempQueue = (Queue)currentSSVRQueue.Clone();

                var elementsAdded = 0;
                var counter = 0;
                max_list_size = GetStorageListSize();
                // Caps at the incoming count, e.g. a storage cap of 20 with 7 incoming items
                // becomes 7.
                if (SSVRListToUpdate.Count < max_list_size)
                {
                    max_list_size = SSVRListToUpdate.Count;
                }

                Trace.TraceInformation("MakeListUpdate::SSVRListToUpdate Count: {0} max_list_size = {1}", SSVRListToUpdate.Count, max_list_size);


                foreach (var item in SSVRListToUpdate)
                {
                    if (ImageViewer.doExit)
                    {
                        break;
                    }
                    Trace.TraceInformation("MakeListUpdate::item.ID {0} {1} ", item.ID, SSVRListToUpdateLastElement);
                    // An empty copy accepts any ID, so the first item of a fresh list always
                    // passes this check.
                    if (tempQueue.Count == 0 || item.ID > SSVRListToUpdateLastElement)
                    {
                        Trace.TraceInformation("MakeListUpdate::((Data)item).image_id: {0} ", item.image_id);

                        Trace.TraceInformation("MakeListUpdate::ImageFileExists(((Data)item).image_id) {0} ", ImageFileExists(item.image_id));
                        // Kept only when the model returns image data for the item and its image
                        // file is on disk.
                        if (db_model.GetImageData(item.image_id, 1) != null)
                        {
                            if (ImageFileExists(item.image_id))
                            {
                                Trace.TraceInformation("MakeListUpdate::syncSSVRQueue.Enqueue: {0} ", item.image_id);
                                tempQueue.Enqueue(item);
                                SSVRListToUpdateLastElement = (int)item.ID;

                                // Evicts the oldest entry so the copy holds at most max_list_size
                                // items after each add.
                                if (tempQueue.Count > max_list_size)
                                {
                                    Trace.TraceInformation("MakeListUpdate::syncSSVRQueue.Count > max_list_size {0} max_list_size = {1}", tempQueue.Count, max_list_size);
                                    tempQueue.Dequeue();
                                }

                                // Post-increment: the comparison sees the count before this add,
                                // so with max_list_size 3 the loop stops on the fifth added item.
                                if (elementsAdded++ > max_list_size)
                                {
                                    Trace.TraceInformation("MakeListUpdate::elementsAdded++ > elementsAdded  {0} max_list_size = {1}", elementsAdded, max_list_size);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Among items not newer than the last accepted one, an ID of 0 past the
                        // first position ends the scan.
                        if (counter > 0 && item.ID == 0)
                        {
                            break;
                        }
                    }
                    counter++;
                }

                tempQueue.TrimToSize();
                // With minimumElementInListToSwitchTo at 1, any non-empty copy marks the swap
                // pending; an empty one leaves the flag as it was.
                if (tempQueue.Count >= minimumElementInListToSwitchTo || tempQueue.Count == SSVRListToUpdate.Count)
                {
                    updateListPending = true;
                }
                Trace.TraceInformation("MakeListUpdate::elementsAdded {0} ", elementsAdded);
            }
        }

        /// <summary>
        /// Returns -1 when no swap is pending or a build is running, 1 when the staged queue
        /// contains the image shown last and was swapped in, and 0 otherwise; with 0 the swap still
        /// happens if the active list has wrapped (ImageViewer.lastElementShown).
        /// </summary>
        public int UpdateLists()
        {
            var elementsAdded = -1;
            if (updateListPending && !makeListUpdate)
            {
                elementsAdded = 0;

                // Searches the staged queue for ImageViewer.lastCameraLink, which MoveNext sets
                // from each item it selects.
                foreach (Data item in tempQueue)
                {
                    if (ImageViewer.doExit)
                    {
                        break;
                    }
                    if (item.image == ImageViewer.lastCameraLink)
                    {
                        elementsAdded = 1;
                        break;
                    }
                }

                if (elementsAdded == 1 || ImageViewer.lastElementShown)
                {
                    lock (thisLock)
                    {
                        Trace.TraceInformation("Updating list with matching  Image: {0}  ImageViewer.lastElementShown {1}  currentSSVRQueue.Count {2}", ImageViewer.lastCameraLink, ImageViewer.lastElementShown, currentSSVRQueue.Count);

                        // Before and after dumps are trace output only and stop early on exit.
                        foreach (Data currentQueueItem in currentSSVRQueue)
                        {
                            if (LorveLin.Controls.ImageViewer.doExit)
                            {
                                break;
                            }
                            Trace.TraceInformation("List Before Update  ImageId: {0}  ", currentQueueItem.image_id);
                        }


                        // The clone keeps later builds of tempQueue from changing the queue being
                        // played.
                        currentSSVRQueue = (Queue)tempQueue.Clone();
                        Trace.TraceInformation("Update list Count: {0}  ", currentSSVRQueue.Count);

                        foreach (Data currentQueueItem in currentSSVRQueue)
                        {
                            if (LorveLin.Controls.ImageViewer.doExit)
                            {
                                break;
                            }
                            Trace.TraceInformation("List After Update  ImageId: {0}  ", currentQueueItem.image_id);
                        }

                        // The old enumerator belongs to the replaced queue, so it and its item are
                        // dropped; an empty new queue leaves the active list and the storage
                        // enumerator untouched.
                        currentListItem = null;
                        currentSSVRList = null;
                        if (currentSSVRQueue.Count > 0)
                        {
                            // Switching to list 1 drops the storage enumerator, so playback
                            // continues from the start of the new server queue.
                            SwitchLists(1);
                            storageListItem = null;
                            storageSSVRList = null;
                            currentSSVRList = currentSSVRQueue.GetEnumerator();
                        }
                    }
                }
            }
            return elementsAdded;
        }

        /// <summary>
        /// Number of pictures of full default size the storage limit holds
        /// </summary>
        private int GetStorageListSize()
        {
            // Example: StorageLimit 1 gives (1 + 1) * 50 * 1000 * 1000 / 5000000 = 20 items; the
            // +1 makes a limit of 0 still allow 10.
            return ((GetApplicationSettings().StorageLimit + 1) * 50 * 1000 * 1000) / fullDefaultFileSize;
        }

        public AlvebexModel GetDB()
        {
            return db_model;
        }

        /// <summary>
        /// Must run before MoveNext or MakeUpdateListsPending: it sizes and fills the storage
        /// queue, creates the empty server queue that MakeListUpdate clones, then asks the download
        /// handler for the camera image list.
        /// </summary>
        public void InitializeData()
        {
            //Checking storage limit
            max_list_size = GetStorageListSize();

            Trace.TraceError("InitializeData -  {0} ", DateTime.Now.ToLongTimeString());

            // The capacity is only a hint; TrimToSize on the empty queue shrinks it again, and the
            // cap is enforced by Dequeue in InitializeStorageData.
            storageSSVRQueue = new Queue(max_list_size);
            storageSSVRQueue.TrimToSize();
            List<Data> listOfCurrentData = db_model.GetSSVRData(null, false);

            Trace.TraceError("InitializeData:listOfCurrentData size -  {0} ", listOfCurrentData.Count);
            // RestoreDB is called only when GetSSVRData(null, false) returns rows.
            if (listOfCurrentData.Count > 0)
            {
                db_model.RestoreDB();
            }


            // Failure is only traced: an empty storage list leaves storageSSVRList null, so
            // MoveNext falls through to the server list.
            if (!InitializeStorageData(true))
            {
                Trace.TraceError("!MainViewModel:InitializeStorageData -  {0} ", DateTime.Now.ToLongTimeString());
            }

            currentSSVRQueue = new Queue(max_list_size);
            currentSSVRQueue.TrimToSize();

            if (downloadHandler != null && !downloadHandler.GetCameraImageList())
            {
                Trace.TraceError("MainViewModel ( downloadHandler != null && !downloadHandler.GetCameraImageList() ) -  {0} ", DateTime.Now.ToLongTimeString());
            }
        }

        public string GetImagesPath()
        {
            return AlvebexModel.GetImagesPath();
        }
        public string GetDataPath()
        {
            return AlvebexModel.GetDataPath();
        }



        /// <summary>
        /// Looks up by image ID through the model; null when the model is absent.
        /// </summary>
        public ImageData GetImageData(long imageID)
        {
            if (db_model != null)
            {
                return db_model.GetImageData(imageID, -1);
            }
            return null;
        }

        /// <summary>
        /// Path is the images folder followed directly by the ID with no subfolder or separator
        /// added, e.g. ID 42 gives GetImagesPath() + "42".
        /// </summary>
        public bool ImageFileExists(long image_id)
        {
            string imagesPath = AlvebexModel.GetImagesPath();
            string full_path = imagesPath + image_id.ToString();
            return System.IO.File.Exists(full_path);

        }

        /// <summary>
        /// Appends every storage row whose image file exists, keeping only the last max_list_size
        /// by dequeuing from the front; the queue is not cleared first, so it depends on
        /// InitializeData having just created it. Returns true only when the queue ends non-empty.
        /// </summary>
        public bool InitializeStorageData(bool makeListCurrent = true)
        {
            int Mode = GetApplicationSettings().CameraMode;

            // Reset first so an empty load reports false.
            allStorageDataInitialized = false;
            Trace.TraceInformation("InitializeStorageData: before lock");

            lock (thisLock)
            {
                Trace.TraceInformation("storageSSVRQueue != null");
                if (storageSSVRQueue != null)
                {
                    List<Data> listOfStorageData = db_model.GetSSVRData(null, true);
                    Trace.TraceInformation("Storage list Count: {0}  ", listOfStorageData.Count);

                    foreach (var item in listOfStorageData)
                    {
                        if (LorveLin.Controls.ImageViewer.doExit)
                        {
                            break;
                        }
                        Trace.TraceInformation("(ImageFileExists {0} ", ImageFileExists(item.image_id));
                        if (ImageFileExists(item.image_id))
                        {
                            storageSSVRQueue.Enqueue(item);
                            Trace.TraceInformation("storageSSVRQueue.Enqueue(item) {0} ", item.image_id);
                        }
                        // Example: cap 10 and 12 rows with files leaves rows 3 to 12.
                        if (storageSSVRQueue.Count > max_list_size)
                        {
                            storageSSVRQueue.Dequeue();
                        }
                    }

                    storageSSVRQueue.TrimToSize();
                }

                if (storageSSVRQueue.Count > 0)
                {
                    // A fresh enumerator sits before the first item, so MoveNext must be called
                    // before an item is available.
                    storageSSVRList = storageSSVRQueue.GetEnumerator();

                    allStorageDataInitialized = true;

                    Trace.TraceInformation("Storage list Count: {0}  ", storageSSVRQueue.Count);

                    foreach (Data item in storageSSVRQueue)
                    {
                        if (LorveLin.Controls.ImageViewer.doExit)
                        {
                            break;
                        }
                        Trace.TraceInformation("Storage item with  ImageId: {0}  ", item.image_id);
                    }

                }
            }

            return allStorageDataInitialized;
        }

        /// <summary>
        /// Maps the first Position row with this ID on the active list; null when the model, its
        /// dataset or a matching row is missing.
        /// </summary>
        public Position GetImagePosition(long image_id)
        {
            Position result = null;
            if (db_model != null && db_model.db != null)
            {
                lock (db_model.thisLock)
                {
                    List<AlvebexDataSet.PositionRow> list_receiver = (from i in db_model.db.Position
                                                                        where i.ID == image_id && i.list == this.list
                                                                        select i).ToList();
                    if (list_receiver.Count > 0)
                    {
                        result = AutoMapperCustom.MapAppTypes<AlvebexDataSet.PositionRow, Position>(list_receiver[0]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Advances the active list and reports the new item's image ID through imgIdReady, 0 if
        /// nothing moved; the return value is 0 on every path. At the end of a list it resets and
        /// recurses to take the first item, then sets ImageViewer.lastElementShown so UpdateLists
        /// may swap lists.
        /// </summary>
        public int MoveNext(ref long imgIdReady)
        {
            // Both items are cleared so the getters see only what this call selects.
            currentListItem = null;
            storageListItem = null;

            imgIdReady = 0;
            int returnCode = 0;
            // When list is 0 but no storage enumerator exists, the server branch below is used
            // instead.
            if (list == 0 && storageSSVRList != null && !LorveLin.Controls.ImageViewer.doExit)
            {
                try
                {
                    // C# lock is re-entrant on the same thread, so the recursive call below can
                    // take db_model.thisLock again.
                    lock (db_model.thisLock)
                    {
                        if (storageSSVRList.MoveNext())
                        {
                            storageListItem = storageSSVRList.Current as Data;
                            imgIdReady = storageListItem.image_id;
                        }
                        else
                        {
                            // Reset then recurse to fetch the first item; the flag is set after
                            // the recursion so it marks the wrap.
                            storageSSVRList.Reset();
                            MoveNext(ref imgIdReady);
                            ImageViewer.lastElementShown = true;
                        }
                        // Published for UpdateLists, which looks for this value in the staged
                        // queue.
                        ImageViewer.lastCameraLink = storageListItem.image;
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as an enumerator invalidated by a change to its queue, is
                    // logged and the enumerator reset for the next call.
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                    Trace.TraceInformation("storageSSVRList.Reset()\n");
                    storageSSVRList.Reset();
                }
            }
            else if (currentSSVRList != null && !LorveLin.Controls.ImageViewer.doExit)
            {
                try
                {
                    lock (db_model.thisLock)
                    {
                        // Same steps as above for the server queue.
                        if (currentSSVRList.MoveNext())
                        {
                            currentListItem = currentSSVRList.Current as Data;
                            imgIdReady = currentListItem.image_id;
                        }
                        else
                        {
                            currentSSVRList.Reset();
                            MoveNext(ref imgIdReady);
                            ImageViewer.lastElementShown = true;
                        }
                        ImageViewer.lastCameraLink = currentListItem.image;
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                    Trace.TraceInformation("currentSSVRList.Reset()\n");
                    currentSSVRList.Reset();

                }
            }

            return returnCode;
        }

        /// <summary>
        /// True when the selected item has image data in the model and a file named by its
        /// WebImageID exists. Selection uses storageListItem on list 0 when set, otherwise
        /// currentListItem, the same fallback as the getters below.
        /// </summary>
        public bool ImageReady()
        {
            ImageData img = null;
            if (db_model != null)
            {
                Data r = null;
                if (list == 0 && storageListItem != null)
                {
                    r = storageListItem;
                }
                else
                {
                    r = currentListItem;
                }

                if (r != null)
                {
                    img = db_model.GetImageData(r.image_id, -1);
                }
            }
            return img != null && this.ImageFileExists(img.WebImageID);
        }

        /// <summary>
        /// Same selection as ImageReady without the file check; null until MoveNext has selected an
        /// item.
        /// </summary>
        public ImageData GetNextImage()
        {
            ImageData img = null;
            if (db_model != null)
            {
                Data r = null;
                if (list == 0 && storageListItem != null)
                {
                    r = storageListItem;
                }
                else
                {
                    r = currentListItem;
                }

                if (r != null)
                {
                    img = db_model.GetImageData(r.image_id, -1);
                }
            }
            return img;
        }

        public byte[] GetImageBlob(long id, string FolderToLookUp = "", Data data = null)
        {
            byte[] imgBlob = null;

            // ID 0 yields null at once; any other ID is read from FolderToLookUp under the images
            // folder.
            if (id == 0)
            {
                return null;
            }

            imgBlob = GetImageBlobFromFile(id, FolderToLookUp);

            return imgBlob;
        }

        private byte[] GetImageBlobFromFile(long id, string FolderToLookUp = "")
        {
            byte[] imageData = null;

            string images_path = GetImagesPath();
            // Path is images folder + FolderToLookUp + "/" + ID, so the default empty folder gives
            // e.g. GetImagesPath() + "/42".
            images_path = images_path + FolderToLookUp + "/";
            string full_path = images_path + id.ToString();


            Trace.TraceInformation("GetImageBlobFromFile: {0}\n", full_path);

            bool success = false;

            //The image can be inuse and still be recorded - maxTryCount is 3
            int maxTryCount = 3;
            // Up to three attempts with no wait between them; when every attempt fails to open the
            // file, null is returned.
            while (!success && maxTryCount > 0)
            {
                try
                {
                    // Reads under downloadHandler.thisLock so they do not interleave with work
                    // done under the same lock.
                    lock (downloadHandler.thisLock)
                    {
                        FileStream fileStream = new FileStream(full_path, FileMode.Open);
                        imageData = new byte[fileStream.Length];
                        fileStream.Read(imageData, 0, (int)fileStream.Length);
                        fileStream.Close();
                    }
                    success = true;
                }
                catch (Exception e)
                {
                    maxTryCount--;
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }

            return imageData;
        }


        /// <summary>
        /// Counts the active queue; both queues exist only after InitializeData.
        /// </summary>
        public int GetElementCount()
        {
            if (list == 0)
            {
                return storageSSVRQueue.Count;
            }
            else
                return currentSSVRQueue.Count;
        }

        /// <summary>
        /// Unlike the other getters there is no fallback: on list 0 with no storage item it returns
        /// null even if currentListItem is set.
        /// </summary>
        public Data GetElement()
        {
            if (list == 0)
            {
                if (storageListItem != null)
                {
                    return storageListItem;
                }
            }
            else
            {
                if (currentListItem != null)
                {
                    return currentListItem;
                }
            }

            return null;
        }

        /// <summary>
        /// The item's distributor_logo web name is mapped to a local file name by DownloadHandler
        /// and read from the Distributor folder; null when there is no item, no logo name or no
        /// mapping.
        /// </summary>
        public byte[] GetDistributorLogoForTransition()
        {
            Data item = null;
            if (list == 0 && storageListItem != null)
            {
                item = storageListItem;
            }
            else
            {
                item = currentListItem;
            }
            if (item != null)
            {
                string fileName = item.distributor_logo;

                if (!string.IsNullOrEmpty(fileName))
                {
                    if (DownloadHandler.GetFileNameFromWebName(fileName) != null)
                    {
                        string localFileName = DownloadHandler.GetFileNameFromWebName(fileName);

                        return GetImageBlobFromFile(localFileName, "Distributor");
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Looks up the LiveTicker row whose ID equals the selected item's image ID on the active
        /// list; null without an item or a row.
        /// </summary>
        public Ticker GetTickerData()
        {
            Ticker data = null;

            Data dataItem = null;

            if (list == 0 && storageListItem != null)
            {
                dataItem = storageListItem;
            }
            else
            {
                dataItem = currentListItem;
            }

            if (dataItem != null)
            {
                lock (db_model.thisLock)
                {
                    List<AlvebexDataSet.LiveTickerRow> data_list = (from i in this.db_model.db.LiveTicker
                                                                      where i.ID == dataItem.image_id && i.list == this.list
                                                                      select i).ToList();

                    if (data_list.Count > 0)
                    {
                        data = AutoMapperCustom.MapAppTypes<AlvebexDataSet.LiveTickerRow, Ticker>(data_list[0]);
                    }
                }
            }

            return data;
        }


        /// <summary>
        /// Rows are matched on the imgIdReady argument, not on the selected item, which only has to
        /// be non-null; an empty Type, no item or no rows gives null rather than an empty list.
        /// </summary>
        public List<Sponsor_logo> GetSponsorData(long imgIdReady, string Type)
        {
            Data dataItem = null;

            if (list == 0 && storageListItem != null)
            {
                dataItem = storageListItem;
            }
            else
            {
                dataItem = currentListItem;
            }

            List<Sponsor_logo> data = null;

            if (!string.IsNullOrEmpty(Type) && dataItem != null)
            {
                lock (db_model.thisLock)
                {
                    List<AlvebexDataSet.Sponsor_logoRow> data_list = (from i in this.db_model.db.Sponsor_logo
                                                                        where i.WebImageID == imgIdReady && i.Type == Type && i.list == this.list
                                                                        select i).ToList();
                    if (data_list.Count() > 0)
                    {
                        data = new List<Sponsor_logo>();
                        foreach (var sp in data_list)
                        {
                            // Exiting mid-loop returns the sponsors mapped so far.
                            if (LorveLin.Controls.ImageViewer.doExit)
                            {
                                break;
                            }
                            Sponsor_logo sponsor = AutoMapperCustom.MapAppTypes<AlvebexDataSet.Sponsor_logoRow, Sponsor_logo>(sp);
                            data.Add(sponsor);
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Same matching as GetSponsorData without the Type filter; mappings that return null are
        /// skipped, so once rows are found the list may be empty but is not null.
        /// </summary>
        public List<Hotspots> GetHotSpotsData(long imgIdReady)
        {
            List<Hotspots> data = null;
            Data dataItem = null;

            if (list == 0 && storageListItem != null)
            {
                dataItem = storageListItem;
            }
            else
            {
                dataItem = currentListItem;
            }

            if (dataItem != null)
            {
                lock (db_model.thisLock)
                {
                    List<AlvebexDataSet.HotspotsRow> data_list = (from i in this.db_model.db.Hotspots
                                                                    where i.WebImageID == imgIdReady && i.list == this.list
                                                                    select i).ToList();
                    if (data_list.Count() > 0)
                    {
                        data = new List<Hotspots>();
                        foreach (var sp in data_list)
                        {
                            if (LorveLin.Controls.ImageViewer.doExit)
                            {
                                break;
                            }
                            Hotspots hotspot = AutoMapperCustom.MapAppTypes<AlvebexDataSet.HotspotsRow, Hotspots>(sp);
                            if (hotspot != null)
                            {
                                data.Add(hotspot);
                            }
                        }
                    }
                }
            }
            return data;
        }

        internal bool HotSpotImageFileExists(string unique_name)
        {
            string images_path = GetImagesPath();
            // Checks images folder + "Hotspot/" + name.
            images_path = images_path +"Hotspot/";
            string full_path = images_path + unique_name;
            return System.IO.File.Exists(full_path);
        }

        internal byte[] GetHotSpotImageBlobFromFile(string unique_name)
        {
            byte[] imageData = null;
            string images_path = GetImagesPath();
            images_path = images_path + "Hotspot/";
            string full_path = images_path + unique_name;
            // A missing hotspot file is replaced by small-logo-red.png from the model's default
            // hotspot folder before the usual three read attempts.
            if (!System.IO.File.Exists(full_path))
            {
                full_path = db_model.GetDefaultHotspotPath() + "/small-logo-red.png";
            }

            bool success = false;

            //The image can be inuse and still be recorded - maxTryCount is 3
            int maxTryCount = 3;
            while (!success && maxTryCount > 0)
            {
                try
                {
                    lock (downloadHandler.thisLock)
                    {
                        FileStream fileStream = new FileStream(full_path, FileMode.Open);
                        imageData = new byte[fileStream.Length];
                        fileStream.Read(imageData, 0, (int)fileStream.Length);
                        fileStream.Close();
                    }
                    success = true;
                }
                catch (Exception e)
                {
                    maxTryCount--;
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }

            return imageData;
        }

        /// <summary>
        /// Overload by file name, used for distributor logos; an empty name gives null, otherwise
        /// path building and retries match the ID overload.
        /// </summary>
        internal byte[] GetImageBlobFromFile(string fileName, string FolderToLookUp = "")
        {
            byte[] imageData = null;

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            string images_path = GetImagesPath();
            images_path = images_path + FolderToLookUp + "/";
            string full_path = images_path + fileName;


            bool success = false;

            //The image can be inuse and still be recorded - maxTryCount is 3
            int maxTryCount = 3;
            while (!success && maxTryCount > 0)
            {
                try
                {
                    lock (downloadHandler.thisLock)
                    {
                        FileStream fileStream = new FileStream(full_path, FileMode.Open);
                        imageData = new byte[fileStream.Length];
                        fileStream.Read(imageData, 0, (int)fileStream.Length);
                        fileStream.Close();
                    }
                    success = true;
                }
                catch (Exception e)
                {
                    maxTryCount--;
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }

            return imageData;
        }

        /// <summary>
        /// Stops the download threads first, then disposes, which disposes db_model.
        /// </summary>
        public void OnKeyPressed()
        {
            if (downloadHandler != null)
            {
                downloadHandler.StopThreads();
            }
            Dispose();
        }

        /// <summary>
        /// Returns false after disposal or without a model; otherwise commits under thisLock, the
        /// same lock Dispose takes, so a commit and a dispose do not overlap.
        /// </summary>
        public bool Commit()
        {
            bool result = false;
            if (!disposed)
            {
                if (db_model != null)
                {
                    lock (thisLock)
                    {
                        result = db_model.Commit();
                    }
                }
            }
            return result;
        }

        private ApplicationSettings settings;
        /// <summary>
        /// Loaded once and cached; while db_model is null it returns null and tries again on the
        /// next call.
        /// </summary>
        public ApplicationSettings GetApplicationSettings()
        {
            if (db_model != null)
            {
                if (settings == null)
                {
                    settings = db_model.LoadAppSettings(Settings.version);
                }
            }
            return settings;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs only once; later calls return at once, and only the disposing path disposes
            // db_model, under thisLock.
            if (disposed)
                return;

            if (disposing)
            {
                lock (thisLock)
                {
                    if (db_model != null)
                    {
                        db_model.Dispose();
                    }
                }
            }
            disposed = true;
        }
    }
}
