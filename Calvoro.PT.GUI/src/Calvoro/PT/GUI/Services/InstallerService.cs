/*
 * Handles self-update: it asks a version endpoint which installer is current, parses the four
 * version numbers from the reply, downloads the installer to a machine-wide folder and launches it
 * without waiting for it to exit. The download computes a SHA-256 of the bytes as they arrive and
 * keeps it in static state, and the launch re-hashes the file on disk and compares the two.
 * StartDetachedProcess therefore only succeeds after DownloadFileAsync has completed in the same
 * process. Network and parse failures in the version check come back as an empty string or null
 * rather than as exceptions.
 */
using log4net;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Calvoro.PT.GUI.Services
{
    public static class InstallerService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One client is shared by every request in this class, so the 10-second timeout applies to
        /// both the version check and the download.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly string InstallerName = "downloaded_update.exe";
        /// <summary>
        /// The file lives in the all-users application data folder. DownloadFileAsync creates the
        /// folder, and StartDetachedProcess opens the same path.
        /// </summary>
        public static string InstallerPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Calvoro\PT", InstallerName);
        // SHA-256 of the installer as this process downloaded it; null until a download completes.
        private static byte[] downloadedInstallerHash;

        /// <summary>
        /// The endpoint address is decrypted from a config setting once, when the class is first
        /// used. The query below is appended with '&amp;', so the address is expected to already
        /// carry its own query string.
        /// </summary>
        private static readonly string VersionUrlApiAddress = PTGUI.Services.EncryptingService.DecryptString(AppConfigHelper.GetValueSetting("PtVersionCheckFunctionUrlWithCode"));

        public static async Task<string> CheckVersionAsync()
        {
            // The query sends the running GUI and firmware major/minor versions to the endpoint.
            string uriPath = $"{VersionUrlApiAddress}&vMajor={Core.CoreLogic.GuiVersionMajor}&vMinor={Core.CoreLogic.GuiVersionMinor}&fwMajor={Core.CoreLogic.FwVersionMajor}&fwMinor={Core.CoreLogic.FwVersionMinor}";
            string result = string.Empty;

            try
            {
                // Checking the connection isn't obligatory, it is done to not fall to the exception handling
                if (IsNetworkAvailable())
                {
                    // Only this request is bounded by the client timeout; the timeout case is
                    // logged by the first catch below.
                    var response = await _client.GetAsync(uriPath);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();                        
                    }
                    else
                    {
                        log.Error($"Version check request is resulted in error. Status code {response.StatusCode}");
                    }
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                log.Error("Version check request is timed out.");
            }
            catch (HttpRequestException httpEx)
            {
                log.Error($"Network error occurred while checking version: {httpEx.Message}");
            }
            catch (Exception ex)
            {
                log.Error($"Error occurred while checking version: {ex.Message}");
            }

            // The result is an empty string when there is no network, when the status is not a
            // success or when any exception occurs, so callers must treat empty as "unknown".
            return result;
        }

        public static (byte major, byte minor, byte fwMajor, byte fwMinor)? ParseVersionResponce(string responce)
        {
            (byte, byte, byte, byte)? result = null;
            try
            {
                // The lazy group takes the text between the first "pt_" and the next ".exe". For
                // example, "pt_2_5_1_0.exe" gives "2_5_1_0", which becomes (2, 5, 1, 0).
                var regexPattern = @"pt_(.*?)\.exe";
                var match = Regex.Match(responce, regexPattern);

                if (match.Success)
                {
                    var versionNumberStr = match.Groups[1].Value;
                    var parts = versionNumberStr.Split('_');

                    // Fewer than four parts, a part that is not a number, or a value above 255
                    // throws, and the catch turns that into a null result. Parts after the fourth
                    // are ignored.
                    result = (byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]), byte.Parse(parts[3]));
                }
                else
                {
                    log.Error($"The responce format from version check endpoint is invalid: {responce}");
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error while parsing version check responce: {ex.Message}");
            }

            return result;
        }

        public static async Task DownloadFileAsync(string fileUrl, IProgress<int> progressReporter, CancellationToken cancellationToken)
        {
            // Reading headers first lets the body be streamed to disk in chunks instead of
            // buffered in memory. A non-success status throws out of this method to the caller.
            using (var response = await _client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header this is 0 and no progress is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? 0;
                // The hash is cleared before writing starts, so a failed or cancelled download
                // leaves null and the launch refuses to run the partial file.
                downloadedInstallerHash = null;

                Directory.CreateDirectory(Path.GetDirectoryName(InstallerPath));

                // FileMode.Create truncates any installer left from an earlier download.
                using (var fileStream = new FileStream(InstallerPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var httpStream = await response.Content.ReadAsStreamAsync())
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[8192];
                    var totalReadBytes = 0L;
                    int bytesRead;

                    while ((bytesRead = await httpStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        // Hashing each chunk as it is written makes the stored hash match exactly
                        // the bytes that came from the network.
                        hash.AppendData(buffer, 0, bytesRead);
                        totalReadBytes += bytesRead;

                        if (totalBytes > 0 && progressReporter != null)
                        {
                            // For example, 4096 of 16384 bytes gives 409600 / 16384 = 25 percent.
                            // Multiplying before dividing keeps the integer division from rounding
                            // small fractions to zero.
                            var progressPercentage = (int)((totalReadBytes * 100L) / totalBytes);
                            progressReporter.Report(progressPercentage);
                        }
                    }
                    // This is reached only when the stream ends normally, so the hash is set only
                    // for a complete download.
                    downloadedInstallerHash = hash.GetHashAndReset();
                }
            }
        }

        /// <summary>
        /// Forcing a detached start of the file runner process
        /// </summary>
        /// <param name="maxWait"></param>
        /// <returns></returns>
        public static async Task<bool> StartDetachedProcess(TimeSpan maxWait)
        {
            // The same token bounds both the start of the background task and the wait for it. It
            // is disposed in the finally block.
            var cts = new CancellationTokenSource(maxWait);
            try
            {
                var startTask = Task.Run(() =>
                {
                    // The file is held open against writes while it is checked against the hash
                    // taken as it was downloaded, and while it starts, so that an installer
                    // replaced in the shared folder is not run.
                    using var installer = new FileStream(InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // FixedTimeEquals compares the full hash of the file on disk with the one kept
                    // from the download; a null stored hash means no completed download in this
                    // process.
                    if (downloadedInstallerHash == null || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(installer), downloadedInstallerHash))
                    {
                        log.Error("The installer is not the one that was downloaded (installer not started).");
                        return false;
                    }

                    var psi = new ProcessStartInfo
                    {
                        FileName = InstallerPath,
                        UseShellExecute = true,
                        // To prevent CurrentDirectory being inherited from the uninstaller that hangs not allowing removing the folder.
                        WorkingDirectory = Path.GetDirectoryName(InstallerPath) ?? "" 
                    };

                    var p = Process.Start(psi);
                    if (p == null)
                    {
                        log.Error("Process.Start returned null (installer not started).");
                        return false;
                    }

                    // We intentionally do NOT wait for exit.
                    log.Info($"Installer started. PID={p.Id}");
                    return true;
                }, cts.Token);

                // The token cannot stop Process.Start once it runs, so the wait itself is bounded.
                return await startTask.WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout only ends the wait; the background task keeps running and may still
                // start the installer later.
                log.Error($"Timed out waiting for UAC/installer launch after {maxWait}.");
                return false;
            }
            catch (Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                log.Info("User cancelled the UAC prompt.");
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"Failed to start installer: {ex}");
                return false;
            }
            finally
            {
                cts?.Dispose();
            }
        }

        /// <summary>
        /// Any failure to open the fixed public address counts as no network. The call is
        /// synchronous, so it blocks the calling thread before the asynchronous version request.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            try
            {
                using var client = new WebClient();
                using (client.OpenRead("https://www.google.com")) // Testing internet by fetching google website
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

    }
}
