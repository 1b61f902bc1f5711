/*
 * Polls a camera-list service on a background thread. It downloads each listed image and its logos
 * into the local images folder, then stores the parsed list records, settings, ticker and hotspot
 * rows through the model. GetCameraImageList starts one worker that runs DownloadThread.Run; each
 * pass fetches the list, hands it to ParseAndDownloadSettings, then raises Changed, whose handler
 * here blocks the worker until a wait period since the last list update has passed.
 * ParseCameraListResponse drives the per-record work and calls ParseCameraSettingsResponse, which
 * uses the sponsor, ticker and hotspot parsers and DownloadAndSaveImageFile. The view model's lang
 * object is shared state: the settings parser replaces and fills it, and later steps copy colours
 * and pan values out of it, so that order must hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using LorveLin.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorveLin.ViewModel;
using LorveLin.Controls;
using System.Threading;

namespace LorveLin.Web
{
    /// <summary>
    /// Owns the service client, the single worker thread and the second-based timestamps that pace
    /// polling; several public static fields are shared with other classes across threads.
    /// </summary>
    class DownloadHandler
    {
        public const String warningMessage = "Internet connection problems"; 

        /// <summary>
        /// Changed is backed by the private changed delegate so the nested DownloadThread can
        /// invoke it directly; subscribers run synchronously on the worker thread, one after
        /// another.
        /// </summary>
        public event EventHandler Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }
        /// <summary>
        /// Client for the list, settings and image requests; created in the constructor and checked
        /// for null before use.
        /// </summary>
        private ServiceInterface.ISSVRService serviceSSVR;
        /// <summary>
        /// Model used to load settings and store every parsed row; each parser returns early when
        /// it or its db is null.
        /// </summary>
        private AlvebexModel db_model;
        private EventHandler changed;
        private MainViewModel viewModel;
        /// <summary>
        /// The one worker started by GetCameraImageList; while it is non-null no second worker is
        /// started, and StopThreads clears it.
        /// </summary>
        private Thread workerThread;
        /// <summary>
        /// Seconds on the DateTime tick scale (ticks divided by ticks per second) of the last list
        /// request or completed parse; DownloadHandler_Changed waits until this is far enough in
        /// the past.
        /// </summary>
        private long lastUpdateListTime;
        /// <summary>
        /// Same seconds scale; the second wait loop in DownloadHandler_Changed holds until waitTime
        /// seconds after this value.
        /// </summary>
        private long dataInitializationTime;
        /// <summary>
        /// Receives the "message" field of the latest list response cast to string, so it becomes
        /// null when that field is missing or JSON null.
        /// </summary>
        public static String lastMessage = "success"; 
        /// <summary>
        /// Created signalled, so the large-file wait in DownloadAndSaveImageFile returns at once
        /// unless other code has reset it.
        /// </summary>
        public static ManualResetEvent canSaveAutoEvent = new ManualResetEvent(true);
        public static bool showWarningMessage = false; 
        /// <summary>
        /// Runs the whole list parse and absorbs its failures so the worker loop keeps going:
        /// InvalidOperationException and any other exception are logged together with the raw
        /// response. The return value is 0 in every case and carries no status.
        /// </summary>
        public int ParseAndDownloadSettings(String response)
        {
            if (!String.IsNullOrEmpty(response))
            {
                try
                {
                    // Parse camera list
                    ParseCameraListResponse(response);                    
                }
                catch (System.InvalidOperationException e)
                {
                    Trace.TraceInformation("ParseCameraListResponse::response {0}", response.ToString());
                    Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceInformation("ParseAndDownloadSettings::response {0}", response.ToString());
                    Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Body of the worker thread; it holds the list URL fixed at start and, being nested,
        /// reaches the handler's private service client and event delegate through its reference.
        /// </summary>
        public class DownloadThread
        {
            public string URL { get; set; }
            public String response;
            protected DownloadHandler downloadHandler;

            public DownloadThread(DownloadHandler downloadHandler)
            {
                this.downloadHandler = downloadHandler;
            }

            /// <summary>
            /// Loops until ImageViewer.doExit is set. The loop has no delay of its own; each pass
            /// is paced by the Changed subscribers, which run synchronously on this thread, the
            /// handler's own subscriber sleeping until the wait period ends.
            /// </summary>
            public void Run()
            {
                while (!ImageViewer.doExit)
                {
                    if (downloadHandler != null &&
                        downloadHandler.serviceSSVR != null &&
                        !String.IsNullOrEmpty( URL ) )
                    {
                        // Only a null response counts as a connection failure; an empty string
                        // clears the warning and is then ignored by ParseAndDownloadSettings.
                        String response = downloadHandler.serviceSSVR.GetCameraListResponse(URL);

                        if (response != null)
                        {
                            DownloadHandler.showWarningMessage = false;

                            if (!ViewModel.MainViewModel.updateListPending &&
                                !LorveLin.Controls.ImageViewer.doExit) // updatelist may take a lot of time this is already checked in GetCameraImageListAndParseData() and ParseHotSpotData() but  maybe we ll avoid a lot of waiting
                            {
                                downloadHandler.ParseAndDownloadSettings( response );
                            }
                        }
                        else
                        {
                            DownloadHandler.showWarningMessage = true; // handle that in the UI thread by showing the UI - hre is the background thread
                        }

                        // Changed is raised after success and failure alike, so the wait in
                        // DownloadHandler_Changed also spaces out retries after a failed request.
                        if (downloadHandler.changed != null && !LorveLin.Controls.ImageViewer.doExit)
                        {
                            downloadHandler.changed(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }


        
        /// <summary>
        /// Per-instance lock around file writes in DownloadAndSaveImageFile, so two saves through
        /// the same handler never overlap.
        /// </summary>
        public object thisLock = new Object ();
        /// <summary>
        /// Subscribes its own pacing handler first, so it runs before any subscriber added later
        /// through Changed. Polling does not start here; GetCameraImageList must be called.
        /// </summary>
        public DownloadHandler(AlvebexModel model, MainViewModel viewModel)
        {
            serviceSSVR = new Service.SSVRService();
            db_model = model;
            this.viewModel = viewModel;
            Changed += DownloadHandler_Changed; 
        }

        /// <summary>
        /// Aborts the worker and joins it, so when this returns the thread has ended; the field is
        /// cleared either way, letting a later GetCameraImageList start a fresh worker.
        /// </summary>
        public void StopThreads()
        {
            if (workerThread != null) 
            {
                workerThread.Abort();
                workerThread.Join(); 
                Trace.TraceInformation("DownloadHandler =  Aborted {0}\n", DateTime.Now.ToLongTimeString());
            }
            workerThread = null;
        }
        ~DownloadHandler()
        {
            StopThreads();

        }

        /// <summary>
        /// Runs on the worker thread after each poll and blocks it, which sets the polling
        /// interval; it returns early without waiting when there is no view model.
        /// </summary>
        private void DownloadHandler_Changed(Object sender, EventArgs e)
        {
            Trace.TraceInformation("DownloadHandler_Changed {0}", DateTime.Now.ToLongTimeString());
            
            if (viewModel == null)
            {
                return;
            }

            // Example: CameraDurationTime 30, TransitionTime 5 and max_list_size 9 give 30 + 5 ×
            // (9 + 1) = 80 seconds, which the next line raises to the 120-second floor.
            int waitTime = viewModel.GetApplicationSettings().CameraDurationTime + (viewModel.GetApplicationSettings().TransitionTime * (viewModel.max_list_size+1));
            waitTime = waitTime < 120 ? 120 : waitTime;

            {
                // Seconds since DateTime's epoch, the same scale as lastUpdateListTime, so the
                // differences below are in seconds.
                long waitStart = DateTime.Now.Ticks / TimeSpan.TicksPerSecond; // to seconds 
                while (!LorveLin.Controls.ImageViewer.doExit)
                {                
                    // Sleeping before the first check makes each pass wait at least one second,
                    // even when lastUpdateListTime is long past; the loop breaks once more than
                    // waitTime seconds have gone by since it.
                    Thread.Sleep(1000);
                    waitStart = DateTime.Now.Ticks / TimeSpan.TicksPerSecond; // to seconds 
                    if (waitStart - lastUpdateListTime > waitTime)
                    {
                        break;
                    }
                }

                // Then holds until waitTime seconds after dataInitializationTime; when that moment
                // has already passed, the body is skipped.
                while (waitStart - (dataInitializationTime + waitTime) < 0 && !LorveLin.Controls.ImageViewer.doExit)
                {
                    Thread.Sleep(1000);
                    waitStart = DateTime.Now.Ticks / TimeSpan.TicksPerSecond; // to seconds 
                }

                // Resets the view model's pending update list and calls GetCameraImageList, which
                // starts a worker only when workerThread is null.
                if (!ViewModel.MainViewModel.updateListPending && !LorveLin.Controls.ImageViewer.doExit) // updatelist is time consuming don't override it if it's pending 
                {
                    viewModel.SSVRListToUpdateLastElement = 0;
                    viewModel.SSVRListToUpdate.Clear();
                    GetCameraImageList();
                }
            }
        }

        
        
        /// <summary>
        /// Starts the polling worker once and does nothing when one already exists. The mode
        /// parameter is fixed into the URL here from the stored CameraMode, so a later mode change
        /// only reaches a new worker. The result is true in every case.
        /// </summary>
        public bool GetCameraImageList()
        {
            bool ret = true;
            
            if (db_model != null) 
            {
                ApplicationSettings appSettings = db_model.LoadAppSettings(Settings.version);
            
                if (workerThread == null)
                {
                    DownloadThread t = new DownloadThread(this);

                    workerThread = new Thread(t.Run);
                    String getParameter;

                    if ( appSettings.CameraMode == (int)Settings.Mode.BestShot )
                    {
                        getParameter = "&mode=best";
                    }
                    else
                    {
                        getParameter = "&mode=last";
                    }

                    // The list URL ends in "?&mode=best" or "?&mode=last".
                    t.URL = Settings.ssvrListUrl + "?" + getParameter;

                    workerThread.Priority = ThreadPriority.Normal;
                    // A background thread does not keep the process alive when the foreground
                    // threads end.
                    workerThread.IsBackground = true;

                    workerThread.Start();
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes one synchronous list request and returns the status, with " - " and the message
        /// appended when the message is not JSON null, for example "success - ok". The unknownText
        /// default is returned when the service or model is missing, the response is empty, or
        /// parsing throws before status is read.
        /// </summary>
        public string CheckCameraImageListResponseStatus( string activationCode, bool bestShot ) 
        {
            // Stamping the time here restarts the wait in DownloadHandler_Changed, delaying the
            // next background poll.
            lastUpdateListTime = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;

            const string unknownText = "Invalid activation code"; // till we get position data verify with no-server response
            string statusString = unknownText;

            if (db_model != null && serviceSSVR != null )
            {
                ApplicationSettings appSettings = db_model.LoadAppSettings(Settings.version);

                String getParameter;

                if (bestShot)
                {
                    getParameter = "&mode=best";
                }
                else
                {
                    getParameter = "&mode=last";
                }

                string url = Settings.ssvrListUrl + "?" + getParameter;

                String response = serviceSSVR.GetCameraListResponse(url);

                if (!String.IsNullOrEmpty(response))
                {
                    try
                    {
                        JObject jsonObject = JObject.Parse(response);

                        JToken jToken;

                        // parse status
                        jsonObject.TryGetValue("status", out jToken);
                        // A missing status leaves jToken null, and the cast then yields null.
                        statusString = (string)jToken;

                        // parse status text message
                        jsonObject.TryGetValue("message", out jToken);

                        if (jToken.Type.ToString() != JTokenType.Null.ToString())
                        {
                            statusString +=  " - " + (string)jToken;
                        }
                    }
                    catch (JsonReaderException e)
                    {
                        Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                        if (e.InnerException != null)
                        {
                            Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                        if (e.InnerException != null)
                        {
                            Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                    }
                }
            }

            return statusString;
        }

        /// <summary>
        /// Processes one list response end to end. Status "success" with a data array stores each
        /// record; any other status returns null before the closing flags are set, so
        /// allDataInitialized stays false. A response with no status field skips straight to the
        /// closing update with data still null. Parse errors propagate to ParseAndDownloadSettings.
        /// </summary>
        private List<Data> ParseCameraListResponse(String response)
        {
            // Cleared first so readers see the list as incomplete until the end of a successful
            // run.
            viewModel.allDataInitialized = false;
            if ( viewModel == null ||
                 db_model == null ||
                 db_model.db == null ||
                 String.IsNullOrEmpty(response) )
            {
                return null;
            }

            // Read once per response; only CameraMode is used, to pick the image URL suffix.
            var settings = db_model.LoadAppSettings(Settings.version);
            List<Data> data = null;
            JObject parsedData = new JObject();

            parsedData = JObject.Parse(response);
            
            JToken jToken;
            
            String image_mode = "";

            // parse status text message
            parsedData.TryGetValue("message", out jToken);

            lastMessage = (string)jToken;

            if (parsedData.TryGetValue("status", out jToken))
            {
                if ((string)jToken == "success")
                {
                    if (parsedData.TryGetValue("data", out jToken) )
                    {
                        List<JToken> tokenList = jToken.ToList();

                        data = ParseSSVRData( tokenList );

                        {
                            // One raw-tick timestamp for the whole batch, written to every record
                            // and image row from this response.
                            long ts = DateTime.Now.Ticks;

                            foreach (var rec in data)
                            {
                                if ( ImageViewer.doExit )
                                {
                                    break; // got to exit app
                                }
                                    
                                // Distributor logos go into the Distributor folder under their web
                                // file name; the download result is not checked.
                                if (rec.distributor_logo != null)
                                {
                                    DownloadAndSaveImageFile(rec.distributor_logo, "", "Distributor");
                                }

                                // In best-shot mode each image URL gets "?best=1" appended; the
                                // value is set once and kept for later records.
                                if (settings.CameraMode == (int)Settings.Mode.BestShot)
                                {
                                    image_mode = "?best=1";
                                }

                                // The image is saved in the root of the images folder under its
                                // image_id rather than its web file name; a record whose download
                                // fails is skipped entirely.
                                if (DownloadAndSaveImageFile(rec.image + image_mode, rec.image_id.ToString()))
                                {
                                    Trace.TraceInformation("DownloadAndSaveImageFile: success,  rec.image {0} {1}", rec.image, rec.image_id);
                                    // Int64.MaxValue goes in as the row ID, and the value the
                                    // store leaves in tableID through ref becomes rec.ID.
                                    long tableID = Int64.MaxValue; 
                                    rec.TimeStamp = ts;
                                    if ( !db_model.StoreTableData<Data>(ref tableID, rec, db_model.db.CurrentListData, "ID") )
                                    {
                                        Trace.TraceError("ParseCameraListResponse (!db_model.StoreTableData<Data>) -  {0} {1}", DateTime.Now.ToLongTimeString(), rec.image_id);
                                        continue;
                                    } 
                                    rec.ID = tableID;

                                    ImageData imageTable = new ImageData();
                                    
                                    // Settings come from each record's own settings URL; a null
                                    // response skips the image row, settings parsing and the
                                    // per-record update.
                                    String cameraSettingsResponse = serviceSSVR.GetCameraSettingsResponse(rec.settings);
                                    if ( cameraSettingsResponse != null )
                                    {
                                        try
                                        {
                                            imageTable.TimeStamp = ts;
                                            imageTable.WebImageID = rec.image_id;
                                            // The first write marks the image row with list -1
                                            // before settings are parsed; after a successful parse
                                            // it is rewritten with list 1, keyed on WebImageID
                                            // both times.
                                            imageTable.list = -1;
                                            
                                            tableID = Int64.MaxValue;
                                            if (db_model.StoreTableData<AlvebexDataSet.ImageDataTable, AlvebexDataSet.ImageRow, ImageData>(rec.image_id, imageTable, db_model.db.Image, "WebImageID"))
                                            {
                                                String settingsUrl = rec.settings;
                                                // ParseCameraSettingsResponse replaces
                                                // viewModel.lang, so the pan and colour values
                                                // copied below come from this record's settings.
                                                if (!ParseCameraSettingsResponse(cameraSettingsResponse, rec.image_id, rec.ID, ts, settingsUrl))
                                                {
                                                    Trace.TraceError("ParseCameraListResponse (!ParseCameraSettingsResponse -  {0} {1} \n {2} ", DateTime.Now.ToLongTimeString(), rec.image_id, cameraSettingsResponse);
                                                }
                                                else
                                                {
                                                    imageTable.TimeStamp = ts;
                                                    imageTable.WebImageID = rec.image_id;
                                                    imageTable.Auto_pan_delay = viewModel.lang.auto_pan_delay;
                                                    imageTable.Initial_auto_pan = viewModel.lang.initial_auto_pan;
                                                    imageTable.Initial_view_direction = viewModel.lang.initial_view_direction;
                                                    imageTable.background_colour = viewModel.lang.background_colour;
                                                    imageTable.list = 1;

                                                    tableID = Int64.MaxValue;
                                                    if (!db_model.StoreTableData<AlvebexDataSet.ImageDataTable, AlvebexDataSet.ImageRow, ImageData>(rec.image_id, imageTable, db_model.db.Image, "WebImageID") )
                                                    {
                                                        Trace.TraceError("ParseCameraListResponse (!db_model.StoreTableData<AlvebexDataSet.ImageDataTable, AlvebexDataSet.ImageRow, ImageData> -  {0} {1}", DateTime.Now.ToLongTimeString(), rec.image_id);
                                                    } else {
                                                        Trace.TraceInformation("ParseCameraSettingsResponse added  to db rec.image_id  {0} - {1}", rec.image_id, DateTime.Now.ToLongTimeString());
                                                    }
                                                }

                                            } else {
                                                Trace.TraceError("ParseCameraListResponse (!Store:AlvebexDataSet.ImageDataTable, AlvebexDataSet.ImageRow, ImageData) -  {0} {1}", DateTime.Now.ToLongTimeString(), rec.image_id);
                                                // A failed first image-row write skips settings
                                                // parsing and the update-list wake-up for this
                                                // record.
                                                continue;
                                            }
                                            
                                            // wake up the update list thread .  
                                            viewModel.MakeUpdateListsPending( null, data, false );
                                            viewModel.dataItemInitialized = true;

                                            // Short pause between records, taken even when
                                            // settings parsing failed.
                                            Thread.Sleep(350);
                                        }
                                        catch (JsonReaderException e)
                                        {
                                            // JSON errors and InvalidOperationException from this
                                            // record are logged and the loop moves to the next
                                            // record; other exceptions leave the whole parse.
                                            Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                                            if (e.InnerException != null)
                                            {
                                                Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                                            }
                                        }
                                        catch (System.InvalidOperationException e)
                                        {
                                            Trace.TraceInformation("ParseCameraListResponse::response {0}", response.ToString());
                                            Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                                            if (e.InnerException != null)
                                            {
                                                Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                } else {
                    return null;
                }
            }
            // The closing update passes the whole list, or null, and marks all data initialised;
            // the new lastUpdateListTime starts the next wait in DownloadHandler_Changed.
            viewModel.MakeUpdateListsPending( null, data, false );
            viewModel.dataItemInitialized = true;
            viewModel.allDataInitialized = true;
            lastUpdateListTime = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            return data;
        }
        
        /// <summary>
        /// Turns each element of the data array into a Data record by copying matching JSON
        /// properties; the foreach casts every element to JObject. A null list gives an empty list,
        /// and on app exit it stops early with the records made so far.
        /// </summary>
        private List<Data> ParseSSVRData(List<JToken> tokenList)
        {
            List<Data> data = new List<Data>();

            if (tokenList != null )
            {
                foreach (JObject token in tokenList)
                {
                    if ( ImageViewer.doExit )
                    {
                        break; // got to exit app
                    }

                    Data rec = new Data();

                    JsonConvert.PopulateObject(token.ToString(), rec);
                    
                    data.Add(rec);
                }
            }
            return data;
        }

        /// <summary>
        /// A record whose population throws is logged, still normalised and kept if web_path was
        /// set before the failure; records without web_path are dropped. Each record gets the
        /// caller's tsNow.
        /// </summary>
        private List<Sponsor_logo> ParseSponsorLogoData(JToken[] tokenList, long tsNow)
        {
            List<Sponsor_logo> data = new List<Sponsor_logo>();

            if (tokenList != null )
            {                
                foreach (JObject token in tokenList)
                {
                    if ( ImageViewer.doExit )
                    {
                        break; // got to exit app
                    }

                    Sponsor_logo rec = new Sponsor_logo();

                    try 
                    {
                        JsonConvert.PopulateObject(token.ToString(), rec);
                    } 
                    catch ( Exception e)
                    {
                        Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                        if (e.InnerException != null)
                        {
                            Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                    }
                    
                    NormalizeNullSponsorLogoValues( rec );
                    rec.TimeStamp = tsNow;
                    if ( !String.IsNullOrEmpty( rec.web_path ) ) // web path is the only values needed to store safely
                    {
                        data.Add(rec);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Returns the text after the last backslash, or after the last slash only when there is no
        /// backslash: "a/b/c.png" gives "c.png", while "a\b/c.png" gives "b/c.png". Null, empty or
        /// undelimited input gives null; a trailing delimiter gives an empty string.
        /// </summary>
        public static string GetFileNameFromWebName(string web_path)
        {
            if (!String.IsNullOrEmpty(web_path))
            {
                // web path can contain windows path delimiter
                int lastIndex = web_path.LastIndexOf("\\");
                if (lastIndex == -1)
                {
                    lastIndex = web_path.LastIndexOf("/");
                }
                
                if (lastIndex != -1)
                {
                    string file = web_path.Substring(lastIndex+1);
                    
                    return file;
                }
                
            }

            return null;
        }
        
        /// <summary>
        /// Downloads one file and writes it to the images path + localFolder + "/" + name,
        /// replacing any existing file; a non-empty localFileName overrides the name taken from
        /// web_path. Returns true only when non-empty data was written; a web_path without a
        /// delimiter is rejected before any request, and download or write failures give false.
        /// </summary>
        public bool DownloadAndSaveImageFile(string web_path, string localFileName = "",string localFolder ="")
        {
            bool ret = false;

            if ( serviceSSVR == null ||
                 GetFileNameFromWebName(web_path) == null )
            {
                return false;
            }

            String imagePath = AlvebexModel.GetImagesPath(); 
            imagePath = imagePath + localFolder + "/";

            // CreateDirectory does nothing when the folder already exists, so this is run on every
            // call.
            Directory.CreateDirectory(imagePath);

            var image = serviceSSVR.DownloadImage(web_path);

            if (image != null && (image.Count() > 0) )
            {
                string img_filename = GetFileNameFromWebName(web_path);
                if ( !String.IsNullOrEmpty(localFileName))
                {
                    img_filename = localFileName;
                }

                // if it's a large file , wait for a while so we can show a message 
                if (image.Length >= 1000000)
                {
                    // Files of 1,000,000 bytes or more wait on canSaveAutoEvent for up to half
                    // CameraDurationTime in seconds, so 30 gives 15 seconds, that is 15,000 ms;
                    // the wait ends as soon as the event is signalled.
                    int autoWaitTime = viewModel.GetApplicationSettings().CameraDurationTime/2;
 
                    canSaveAutoEvent.WaitOne(autoWaitTime*1000, LorveLin.Controls.ImageViewer.doExit); // give ImageViewer a half cameraDurationTime to start to display other test and also to check if the app should exit
                }

                try
                {
                    lock (thisLock)
                    {
                        using (FileStream fs = new FileStream(imagePath + img_filename, FileMode.Create))
                        {
                            fs.Write(image, 0, image.Length);
                        }
                    }
                
                    ret = true;
                }
                catch (Exception e)
                {
                    Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads one settings response: position data, the per-language block with its logos,
        /// sponsors, ticker and hotspots, then stores them against imageID and settingsID. Returns
        /// false for missing inputs or when the storing step throws; failed individual stores are
        /// only logged. A malformed response makes JObject.Parse throw to the caller.
        /// </summary>
        private bool ParseCameraSettingsResponse(String settingsResponse, long imageID, long settingsID, long tsNow, String settingsUrl)
        {
            bool ret = true;

            JObject parsedData = new JObject();

            JToken jToken;

            List<Sponsor_logo> sponsors_left = null;
            List<Sponsor_logo> sponsors_below = null;
            List<Sponsor_logo> sponsors_top = null;
            Sponsor_logo main_logo = null;
            Distributor_Logo distributor_logo = null;
            Position position_data = null;
            
            JObject settings_data = new JObject();
            JObject position = null;
            string defaultLanguage;

            // viewModel.lang is replaced before the input checks, so even a rejected call leaves
            // the view model holding an empty Lang.
            viewModel.lang = new Lang();
                                            
            if (String.IsNullOrEmpty(settingsUrl) ||
                String.IsNullOrEmpty(settingsResponse) ||
                viewModel == null)
            {
                return false;
            }

            parsedData = JObject.Parse(settingsResponse);
            

            // distributor logo
            if (parsedData.TryGetValue("distributor_logo", out jToken))
            {
                // HasValues is false for an empty object or a scalar, so those leave
                // distributor_logo null.
                if ( jToken.HasValues )
                {
                    distributor_logo = new Distributor_Logo();
                    JsonConvert.PopulateObject(jToken.ToString(), distributor_logo);
                }
            }

            // store position data
            if (parsedData.TryGetValue("position", out jToken))
            {
                if ( jToken.HasValues )
                {
                    position_data = new Position();
                    JsonConvert.PopulateObject(jToken.ToString(), position_data);
                }
            }

            // settings_data starts as an empty object, so the language lookup below runs even
            // without a "settings" field and then finds nothing.
            if (parsedData.TryGetValue("settings", out jToken))
            {
                settings_data = (JObject)jToken;
            }
            if (settings_data != null)
            {
                // Picks the block for the current culture's two-letter code, such as "de";
                // TryGetValue leaves jToken null when that key is absent, which triggers the
                // fallback to Settings.default_culture.
                defaultLanguage = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                if (settings_data.TryGetValue(defaultLanguage, out jToken))
                {
                    if ( jToken.HasValues )
                    {
                        JsonConvert.PopulateObject(jToken.ToString(), viewModel.lang);
                    }
                }
                if (jToken == null)
                {
                    defaultLanguage = Settings.default_culture;
                    if (settings_data.TryGetValue(defaultLanguage, out jToken))
                    {
                        if ( jToken.HasValues )
                        {
                            JsonConvert.PopulateObject(jToken.ToString(), viewModel.lang);
                        }
                    }
                }
            }

            // The chosen language block is also the source of logos, sponsors, ticker and
            // hotspots; when neither language is found, position stays null and only position_data
            // can be stored.
            if (jToken != null)
            {
                position = (JObject)jToken;
            }

            if (position != null)
            {
                if (position.TryGetValue("main_logo", out jToken))
                {
                    if (jToken.HasValues)
                    {
                        main_logo = new Sponsor_logo();
                        JsonConvert.PopulateObject(jToken.ToString(), main_logo);
                        NormalizeNullSponsorLogoValues(main_logo);
                    }
                }

                // left_sponsors
                if (position.TryGetValue("left_sponsors", out jToken))
                {
                    // A JSON null list is skipped; any other token is expanded into its children
                    // for ParseSponsorLogoData.
                    if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                    {
                        JToken[] tokenList = jToken.ToArray();

                        sponsors_left = ParseSponsorLogoData(tokenList, tsNow);
                    }
                }

                // below_sponsors
                if (position.TryGetValue("below_sponsors", out jToken))
                {
                    if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                    {
                    }
                }

                // top_sponsors
                if (position.TryGetValue("top_sponsors", out jToken))
                {
                    if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                    {
                        JToken[] tokenList = jToken.ToArray();

                        sponsors_top = ParseSponsorLogoData(tokenList, tsNow);
                    }
                }

                // TICKER
                {
                    // The ticker is parsed first because ParseHotSpotData reads its colours.
                    Ticker tickerData = new Ticker(); 

                    if (!ParseTickerData(tickerData, position, settingsID, imageID))
                    {
                        Trace.TraceError("DownloadHandler  (!ParseTickerData() ) -  {0} ", DateTime.Now.ToLongTimeString());                    
                    }

                    // HOT SPOTS
                    if (!ParseHotSpotData(position, settingsID, imageID, settingsUrl, tickerData))
                    {
                        Trace.TraceError("DownloadHandler  (!ParseHotSpotData() ) -  {0} ", DateTime.Now.ToLongTimeString());
                    }

                }
            }

            // STORE 
            try
            {
                if (position_data != null)
                {
                    // Position rows are stored with imageID as their ID instead of a newly
                    // assigned one.
                    position_data.ID = imageID;
                    long tableID = imageID;
                    position_data.list = 1;

                    if (!db_model.StoreTableData<Position>(ref tableID, position_data, db_model.db.Position, "ID"))
                    {
                        Trace.TraceError("DownloadHandler:ParseCameraSettingsResponse  (position_data != null ) -  {0}  {1}", DateTime.Now.ToLongTimeString(), imageID);
                    }
                }
            

                //Main Sponsor
                if ( main_logo != null )
                {
                    // Each logo is stored only when its image download succeeds; its Type matches
                    // the folder the file was saved to.
                    long tableID = Int64.MaxValue; 
                    main_logo.WebImageID = imageID; 
                    main_logo.SettingsTableID = settingsID;
                    main_logo.Type = "Main";
                    main_logo.list = 1;

                    if (DownloadAndSaveImageFile(main_logo.web_path, "", "Main"))
                    {
                        if (!db_model.StoreTableData<Sponsor_logo>(ref tableID, main_logo, db_model.db.Sponsor_logo, "ID"))
                        {
                            Trace.TraceError("DownloadHandler:ParseCameraSettingsResponse  (main_logo != null ) -  {0} {1}", DateTime.Now.ToLongTimeString() , imageID);
                        }
                    }
                }
                
                //left sponsors list
                if ( sponsors_left != null )
                {
                    // Left sponsors are typed and saved as BottomLeft, top sponsors as TopRight;
                    // the loop stops early on app exit.
                    foreach ( Sponsor_logo record in sponsors_left )
                    {
                        if ( ImageViewer.doExit )
                        {
                            break; // got to exit app
                        }

                        long tableID = Int64.MaxValue; 
                        record.WebImageID = imageID; 
                        record.SettingsTableID = settingsID;
                        record.Type = "BottomLeft";
                        record.list = 1;

                        if (DownloadAndSaveImageFile(record.web_path, "", "BottomLeft"))
                        {
                            if (!db_model.StoreTableData<Sponsor_logo>(ref tableID, record, db_model.db.Sponsor_logo, "ID"))
                            {
                                Trace.TraceError("DownloadHandler:ParseCameraSettingsResponse  (left_sponsors != null ) -  {0} {1}", DateTime.Now.ToLongTimeString(), imageID);
                                continue;
                            }
                        }
                    }
                }

                if ( sponsors_top != null )
                {
                    foreach ( Sponsor_logo record in sponsors_top )
                    {
                        if ( ImageViewer.doExit )
                        {
                            break; // got to exit app
                        }
                        long tableID = Int64.MaxValue; 
                        record.WebImageID = imageID; 
                        record.SettingsTableID = settingsID;
                        record.Type = "TopRight";
                        record.list = 1;

                        if (DownloadAndSaveImageFile(record.web_path, "", "TopRight"))
                        {
                            if ( !db_model.StoreTableData<Sponsor_logo>(ref tableID, record, db_model.db.Sponsor_logo, "ID") )
                            {
                                Trace.TraceError("DownloadHandler:ParseCameraSettingsResponse  (top_sponsors != null ) -  {0} {1}", DateTime.Now.ToLongTimeString(), imageID);
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                if(e.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                }
                ret = false;
            }
                
            return ret;
        }


        /// <summary>
        /// Replaces null sizes and duration with 0 and null strings with ""; a null logo is left
        /// alone.
        /// </summary>
        private void NormalizeNullSponsorLogoValues(Sponsor_logo logo)
        {
            if ( logo != null )
            {
                logo.height = logo.height.HasValue ? logo.height.Value : 0;
                logo.width = logo.width.HasValue ? logo.width.Value : 0;
                logo.duration = logo.duration.HasValue ? logo.duration.Value : 0;
                logo.link = logo.link == null ? "" : logo.link;
                logo.link_target = logo.link_target == null ? "" : logo.link_target;
                logo.name = logo.name == null ? "" : logo.name;
                logo.file = logo.file == null ? "" : logo.file;
            }
        }
        
        /// <summary>
        /// Stores one Hotspots row per non-empty object in the language block's "hotspots" array,
        /// stamped with settingsID and imageID and coloured from viewModel.lang and the ticker.
        /// Returns false on missing inputs, any failed store or an exception; a missing array gives
        /// true with nothing stored.
        /// </summary>
        private bool ParseHotSpotData(JObject jsonObject, long settingsID, long imageID, String settingsUrl, Ticker tickerData)
        {
            bool ret = true;
                
            if ( jsonObject == null ||
                 db_model == null || 
                 db_model.db == null ||
                 tickerData == null)
            {
                return false;
            }

            
            try
            {
                //hotspots
                JToken jToken;

                if (jsonObject.TryGetValue("hotspots", out jToken))
                {
                    List<JToken> tokenList = jToken.ToList();

                    foreach (JObject token in tokenList)
                    {
                        if ( ImageViewer.doExit )
                        {
                            break; // got to exit app
                        }
                        
                        // Empty objects are skipped without changing the result.
                        if ( token.HasValues )
                        {

                            Hotspots hotSpotsData = new Hotspots();
                            JsonConvert.PopulateObject(token.ToString(), hotSpotsData);
                            
                            long tableID = Int64.MaxValue; 
                            hotSpotsData.SettingsTableID = settingsID;
                            hotSpotsData.WebImageID = imageID;

                            hotSpotsData.text_colour = viewModel.lang.text_colour;
                            hotSpotsData.InstanceTextColor = viewModel.lang.text_colour;
                            hotSpotsData.icons_colour = viewModel.lang.icons_colour;
                            hotSpotsData.initial_hotspots = viewModel.lang.initial_hotspots;
                            
                            // When the ticker has a background colour, the hotspot background
                            // takes the ticker's overlay colour.
                            if (tickerData.background_colour != null) 
                            {
                                hotSpotsData.BackgroundTexColor =  tickerData.overlay_colour;
                            }
                            
                            hotSpotsData.list = 1;

                            if ( !db_model.StoreTableData<Hotspots>(ref tableID, hotSpotsData, db_model.db.Hotspots, "ID") )
                            {
                                Trace.TraceError("DownloadHandler:ParseHotSpotData  (!db_model.StoreTableData<Hotspots> ) -  {0} {1}", DateTime.Now.ToLongTimeString(), imageID);
                                ret = false;
                            } 
                            else 
                            {
                                //download images
                                if ( hotSpotsData.icon != null )
                                {
                                    string localFileName = GetFileNameFromWebName( hotSpotsData.icon );

                                    if ( localFileName != null )
                                    {

                                        // Builds the icon URL from the settings URL's scheme and
                                        // host: with "://" at index 5, the slash search starts at
                                        // index 9, and the prefix runs through the first slash
                                        // found there, to which the icon path is appended. Icons
                                        // are saved in the Hotspot folder under their own file
                                        // name, and a failed download does not change the result.
                                        int lastIndex = settingsUrl.IndexOf("://");
                                        lastIndex = settingsUrl.IndexOf("/", lastIndex+4);
                                        string iconSsvr = settingsUrl.Substring(0, lastIndex+1) + hotSpotsData.icon;
                                        DownloadAndSaveImageFile( iconSsvr, localFileName, "Hotspot");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                if (e.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                }
                ret = false;
            }
            
            return ret;
        }
        /// <summary>
        /// Fills tickerData from the language block and stores it in LiveTicker with imageID as the
        /// row ID. String fields take a JSON null as null; bool and int fields are assigned only
        /// for non-null tokens and otherwise keep their earlier values. live_ticker starts as "" so
        /// a missing field leaves it empty.
        /// </summary>
        private bool ParseTickerData(Ticker tickerData, JObject jsonObject, long settingsID, long imageID )
        {
            bool ret = true;
            
            if ( jsonObject == null ||
                 db_model == null || 
                 db_model.db == null ||
                 tickerData == null)
            {
                return false;
            }

            
            tickerData.live_ticker = "";

            JToken jToken;

            if (jsonObject.TryGetValue("live_ticker", out jToken))
            {
                tickerData.live_ticker = (string)jToken;
            }
            if (jsonObject.TryGetValue("live_ticker_active", out jToken))
            {
                if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                {
                    tickerData.live_ticker_active = (bool)jToken;
                }
            }
            if (jsonObject.TryGetValue("live_ticker_height", out jToken))
            {
                tickerData.live_ticker_height = (string)jToken;
            }
            if (jsonObject.TryGetValue("live_ticker_speed", out jToken))
            {
                if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                {
                    tickerData.live_ticker_speed = (int)jToken;
                }
            }
            if (jsonObject.TryGetValue("live_ticker_clock", out jToken))
            {
                if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                {
                    tickerData.live_ticker_clock = (bool)jToken;
                }
            }
            if (jsonObject.TryGetValue("live_ticker_direction", out jToken))
            {
                tickerData.live_ticker_direction = (string)jToken;
            }
            if (jsonObject.TryGetValue("text_colour", out jToken))
            {
                tickerData.text_colour = (string)jToken;
            }

            if (jsonObject.TryGetValue("overlay_colour", out jToken))
            {
                tickerData.overlay_colour = (string)jToken;
            }

            if (jsonObject.TryGetValue("overlay_transparency", out jToken))
            {
                tickerData.overlay_transparency = (string)jToken;
            }

            if (jsonObject.TryGetValue("banner_background", out jToken))
            {
                if (jToken.Type.ToString() != JTokenType.Null.ToString() )
                {
                    tickerData.banner_background = (bool)jToken;
                }
            }

            if (jsonObject.TryGetValue("background_colour", out jToken))
            {
                tickerData.background_colour = (string)jToken;
            }
            if (jsonObject.TryGetValue("banner_height", out jToken))
            {
                tickerData.banner_height = (string)jToken;
            }

            // The instance text colour comes from viewModel.lang, which
            // ParseCameraSettingsResponse filled before calling here.
            tickerData.InstanceTextColor = viewModel.lang.text_colour;
            try 
            {
                long tableID = imageID; 

                tickerData.SettingsTableID = settingsID;
                tickerData.list = 1;
                 
                if ( !db_model.StoreTableData<Ticker>(ref tableID, tickerData, db_model.db.LiveTicker, "ID") )
                {
                    Trace.TraceError("DownloadHandler:ParseTickerData  (!db_model.StoreTableData<Ticker> ) -  {0} {1}", DateTime.Now.ToLongTimeString(), imageID);
                    ret = false;
                }
            }
            catch (Exception e) 
            {
                Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                if (e.InnerException != null)
                {
                    Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                }
                ret = false;
            }
            
            return ret;
        }
    }
}
