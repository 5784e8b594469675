/*
 * Fetches lix files from the cloud in two static steps. GetDownloadUrlRequest asks an HTTP
 * function where to get a file, and DownloadFileFromBlob saves the file at a returned URL into a
 * LixFiles folder beside the assembly. The function URL and code come encrypted from
 * AppConfigHelper for the selected environment and are decrypted here. A reply holding a single
 * url becomes a UrlResponce and any other body a SelectorResponce. HTTP and network errors become
 * LixCloudErrorResponce, other failures null, and progress goes to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Calvoro.PT.GUI;

namespace PTGUI.Services
{
    public static class DownloadFileFromAzureService
    {
        /// <summary>
        /// The version pair is sent only when both parts are given, otherwise isReleased is sent;
        /// e.g. key "A", vMaj "2", vMin "" gives "?key=A&amp;isReleased=False&amp;code=...", since
        /// a bool interpolates as "True" or "False".
        /// </summary>
        public static LixCloudResponce? GetDownloadUrlRequest(string userAuth, string key, string vMaj, string vMin, bool isReleased, int? hwId = null)
        {
            LixCloudResponce? result = null;

            string url = EncryptingService.DecryptString(AppConfigHelper.GetAzureDownloadUrl());
            string code = EncryptingService.DecryptString(AppConfigHelper.GetAzureDownloadFunctionCode());

            string requestUrl = $"{url}?key={key}";
            if (string.IsNullOrEmpty(vMaj) || string.IsNullOrEmpty(vMin))
            {
                requestUrl = $"{requestUrl}&isReleased={isReleased}&code={code}";
                string latestVersion = isReleased ? "latest released version" : "latest prototype version";
                Console.WriteLine("Trying to get software by key=" + key + " " + latestVersion);
            }
            else {
                requestUrl = $"{requestUrl}&versionMajor={vMaj}&versionMinor={vMin}&code={code}";
                Console.WriteLine($"Trying to get software by key={key} and version {vMaj}.{vMin}");
            }
            if (hwId != null)
            {
                requestUrl = $"{requestUrl}&hwId={hwId}";
                Console.WriteLine($"With provided hardware id: {hwId}");
            }
            else
            {
                Console.WriteLine("No Hardware Id was provided");
            }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
            httpWebRequest.Method = "GET";
            httpWebRequest.AllowAutoRedirect = false;

            // The bearer header is added only for a non-blank token; otherwise the request goes
            // out without authorization.
            if (!string.IsNullOrWhiteSpace(userAuth)) {
                httpWebRequest.Headers["Authorization"] = "Bearer " + userAuth;
            }

            try
            {
                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var streamReader = new StreamReader(responseStream))
                {
                    string body = streamReader.ReadToEnd();

                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    // A root "url" property selects the single-URL reply; a root that is not a
                    // JSON object makes TryGetProperty throw, which the last catch turns into
                    // null.
                    if (root.TryGetProperty("url", out JsonElement urlElement))
                    {
                        result = new UrlResponce
                        {
                            Url = urlElement.GetString()
                        };
                    }
                    else
                    {
                        result = JsonSerializer.Deserialize<SelectorResponce>(body);
                    }
                }
            }

            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
            {
                Console.WriteLine("Error: " + ex.Message);
                // HTTP error replies such as 404 keep their status code; the error response is
                // disposed once the code is read.
                HttpStatusCode statusCode = (ex.Response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.InternalServerError;
                ex.Response?.Dispose();
                result = new LixCloudErrorResponce(ex.Message, statusCode);
            }

            catch (WebException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                // Other network failures, such as name resolution or timeouts, are reported as
                // 500.
                result = new LixCloudErrorResponce(ex.Message, HttpStatusCode.InternalServerError);
            }

            catch (Exception ex)
            {
                // Anything else, such as a malformed JSON body, returns null, which tells callers
                // apart client-side failures from error replies.
                Console.WriteLine("Client Error: " + ex.Message);
                result = null;
            }

            return result;
        }

        public static string DownloadFileFromBlob(string blobUrl) {
            Console.WriteLine($"Downloading software...");
            string fileName = Path.GetFileName(blobUrl);
            int queryIndex = fileName.IndexOf('?');
            string name = queryIndex >= 0 ? fileName.Remove(queryIndex) : fileName;

            string downloadPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LixFiles\\";

            if (!Directory.Exists(downloadPath))
            {
                Directory.CreateDirectory(downloadPath);
            }

            downloadPath += name;

            // The check is case-sensitive, so "Abc" becomes "Abc.lix" but "ABC.LIX" becomes
            // "ABC.LIX.lix".
            if (!downloadPath.EndsWith(".lix"))
            {
                downloadPath += ".lix";
            }

            try
            {
                using (var client = new WebClient()) {
                    client.DownloadFile(blobUrl, downloadPath);
                }
                Console.WriteLine("Result:Ok.");
            }
            catch (Exception ex){
                Console.WriteLine($"Error while downloading file from cloud:" + ex.Message);
            }
            // The path is returned whether or not the download succeeded; a failure only shows as
            // a console message.
            return downloadPath;
        }
    }
}
