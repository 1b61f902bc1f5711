/*
 * Fetches data over HTTP with WebClient. Two methods return a response body as a string, and one
 * returns raw bytes. All three return null for a null or empty Url. The two string methods catch
 * and log every exception through Trace and then return null. The byte method catches only
 * WebException, makes at most two attempts, and stops early once data has arrived or
 * ImageViewer.doExit is set.
 */
using System;
using LorveLin.ServiceInterface;
using System.Net;
using System.Windows;
using System.Threading;
using System.Diagnostics;

namespace LorveLin.Service{
    class SSVRService : ISSVRService
    {
        public SSVRService(){
        }

        /// <summary>
        /// Returns the body at Url as a string. It returns null when Url is null or empty, or when
        /// building the Uri or the download throws; the error and any inner error are logged with
        /// their stack traces.
        /// </summary>
        public string GetCameraListResponse(string Url)
        {
            string Result = null;
            if(!String.IsNullOrEmpty(Url))
            {
                try
                {
                    WebClient wc = new WebClient();
                    // UriBuilder uses http when the string has no scheme, and a malformed string
                    // throws inside the try, so that case also ends in null.
                    var Builder = new UriBuilder(Url);
                    Result = wc.DownloadString(Builder.Uri);
                }
                catch(Exception e)
                {
                    Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                    if (e.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }               
                
            }
            return Result;
        }

        /// <summary>
        /// Works like GetCameraListResponse, except that failures are logged with their messages
        /// only, without stack traces.
        /// </summary>
        public string GetCameraSettingsResponse(string Url)
        {
            string Result = null;
            if (!String.IsNullOrEmpty(Url))
            {
                try
                {
                    WebClient wc = new WebClient();
                    var Builder = new UriBuilder(Url);
                    Result = wc.DownloadString(Builder.Uri);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Exception =  {0} \n", e.Message);
                    if (e.InnerException != null)
                    {
                        Trace.TraceError("Inner Exception =  {0} \n", e.InnerException.Message);
                    }
                }
                
            }
            return Result;
        }

        /// <summary>
        /// Returns the bytes at Url, or null when Url is null or empty, when both attempts fail, or
        /// when ImageViewer.doExit is already set before the first attempt.
        /// </summary>
        public byte[] DownloadImage(string Url)
        {
            byte[] Result= null;
            WebClient wc = new WebClient();
            if (!String.IsNullOrEmpty(Url))
            {               
                // This is built outside any try, so a malformed Url throws to the caller instead
                // of giving null.
                var Builder = new UriBuilder(Url);
                int Retries = 0;
                // Retries counts 2 then 1, so the loop always makes two passes, but the check
                // below lets each pass do work only while no data has arrived yet.
                for (Retries = 2; Retries > 0; Retries--)
                {
                    // Once Result is non-null or ImageViewer.doExit is true, the remaining pass
                    // does nothing.
                    if (!LorveLin.Controls.ImageViewer.doExit && Result == null)
                    {
                        try
                        {
                            Result = wc.DownloadData(Builder.Uri);
                        }
                        catch (WebException e)
                        {
                            Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);
                            if (e.InnerException != null)
                            {
                                Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                            }
                            //Web server return 503 Service unavailable, if we have more retries then wait 200ms before try again
                            if (e.Status == WebExceptionStatus.ProtocolError)
                            {
                                // Only a 503 reply leads to the pause; any other WebException goes
                                // straight to the next pass.
                                if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ServiceUnavailable)
                                {
                                    // The pause happens only on the first pass, when Retries is 2,
                                    // because after the last pass no attempt is left to wait for.
                                    if (Retries > 1)
                                    {
                                        Thread.Sleep(200);
                                    }
                                }
                            }
                        }
                    }
                }
            }          
            return Result;
        }
    }
}
