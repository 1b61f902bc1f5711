/*
 * Trims the image folder when its size exceeds a limit taken from the application settings. Files
 * whose names match no image id in the current queue are deleted, and their ids are then removed
 * from the Image and CurrentListData tables. GetDirectorySize supplies the size check. The delete,
 * the database edits and the commits each run under shared locks held by the download handler,
 * viewer, view model and database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveLin.Model;
using LorveLin.ViewModel;
using System.IO;
using LorveLin.Controls;
using System.Diagnostics;

namespace LorveLin.Storing
{
    public class StorageLimit
    {
        private AlvebexModel dbModel;
        private MainViewModel viewModel;
        

        public StorageLimit(LorveLin.Model.AlvebexModel dbModel, MainViewModel viewModel) {
            this.dbModel = dbModel;
            this.viewModel = viewModel;
     
        }

        public static bool RemoveFilesNotInList(ImageViewer viewer, MainViewModel viewModel) {//remove files in Images dir not present in current queue

            string path = AlvebexModel.GetImagesPath();
            DirectoryInfo dir = new DirectoryInfo(path);
            // Each setting step adds 50,000,000 bytes, offset by one, so a StorageLimit of 3
            // allows (3+1)*50*1000*1000 = 200,000,000 bytes.
            int limit = (viewModel.GetApplicationSettings().StorageLimit+1) * 50 * 1000 * 1000;
            // The size counts files in subfolders too, but only top-level files are considered for
            // deletion below.
            if (GetDirectorySize(path) <= limit) {
                return true;
            }
            // With one or no items queued, nothing is deleted even when over the limit.
            if (viewModel.currentSSVRQueue.Count <= 1) {
                return true;
            }
            List<Data> allimages = viewModel.currentSSVRQueue.OfType<Data>().ToList();
            List<string> ids = new List<string>();
            //from files
            if (dir.Exists)
            {
                foreach (FileInfo fi in dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly))//search file entries 
                {
                   
                    // An exit request stops the scan early, but ids already deleted still go
                    // through the database cleanup below.
                    if (ImageViewer.doExit) break;

                    // File names are compared with the whole image id as text, so a file with any
                    // extension never matches and is deleted.
                    if (!allimages.Exists(x => x.image_id.ToString() == fi.Name))
                    {
                        Trace.TraceInformation("RemoveFilesNotInList::File.Delete {0}", path + fi.Name);
                        try
                        {
                            // Holding the download handler's lock keeps the delete from running at
                            // the same time as other code that takes this lock.
                            lock (viewModel.downloadHandler.thisLock)
                            {
                                File.Delete(path + fi.Name);
                            }
                            // The id is recorded only if the delete did not throw, so the database
                            // keeps rows whose file is still on disk.
                            ids.Add(fi.Name);//when file is removed, store id for db check
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);
                            if (ex.InnerException != null)
                            {
                                Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                            }
                        }
                    }
                   
                }
               

                if (ids.Count > 0)
                {
                    // The three locks are taken in the order viewer, view model, database; other
                    // code taking them should keep this order to avoid deadlock.
                    lock (viewer.thisLock) { 
                    lock (viewModel.thisLock) {
                    lock (viewModel.GetDB().thisLock) { 
                        //remove also from the db
                        var images = viewModel.GetDB().db.Image.Select(i => i).Where(x => x.list == 1).ToList<LorveLin.Model.AlvebexDataSet.ImageRow>();
                        try
                        {
                            foreach (var item in images)
                            {
                                if (ids.Exists(x => x == item.WebImageID.ToString()))
                                {
                                    Trace.TraceInformation("Deleting from DB =  {0}  \n", item.WebImageID);
                                    item.Delete();
                                }
                            }
                            // If an exception occurs before this commit, neither table is
                            // committed and CurrentListData is left untouched.
                            viewModel.GetDB().Commit();

                             var currentlist = viewModel.GetDB().db.CurrentListData.Select(i => i).ToList<LorveLin.Model.AlvebexDataSet.CurrentListDataRow>();

                                foreach (var item in currentlist)
                                {
                                    if (ids.Exists(x => x == item.Image_id.ToString())) 
                                    {
                                        Trace.TraceInformation("Deleting from CurrentListData =  {0}  \n", item.Image_id);
                                        item.Delete();
                                    }
                                }
                                viewModel.GetDB().Commit();
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Exception =  {0}  {1}\n", ex.Message, ex.StackTrace);
                            if (ex.InnerException != null)
                            {
                                Trace.TraceError("Inner Exception =  {0} {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
                            }
                        }
                    }}}
                }
            
            }
            // Returns true on every path, so callers cannot tell whether anything was removed.
            return true;
        }

        /// <summary>
        /// Sums file lengths in the folder and all its subfolders, giving 0 when the folder does
        /// not exist.
        /// </summary>
        public static long GetDirectorySize(string folderPath) {
            DirectoryInfo di = new DirectoryInfo(folderPath);
            if (di.Exists) { 
                return di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
            }
            return 0;
        }

    }
}
