/*
 * Asks an update server for the newest plugin version every period. When the server's version is
 * higher than the running assembly's, it downloads an updater executable and a zip archive into an
 * Update subfolder beside the plugin, unpacks it there and notifies the user. SetTimer drives the
 * sequence: version check, then updater download, then archive download, then unzip, with each
 * step setting a flag for the next. DoRequestCheckVersion stores the archive name and server
 * version in static fields that the download and unzip steps read. StartUpdateProcess launches the
 * updater elevated only when all three success flags are set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Resto.Front.Api.Data.Organization;
using System.Threading.Tasks;
using System.Reflection;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// This body is serialized to JSON for the version check. productName is fixed, while the
    /// version and name strings are filled by CheckVersionFromServerAsync.
    /// </summary>
    public class UpdateRequest
    {
        public string productName = "pRRO";
        public string iikoVersion;
        public string currentPluginVersion;
        public string name;
        public int CRMID;
    }

    /// <summary>
    /// The deserialized reply. partUriForUpdate serves both as the download path relative to the
    /// base address and as the archive's file name inside the Update folder.
    /// </summary>
    public class UpdateResponse
    {
        public string partUriForUpdate;
        public bool isUpdate;
        public string newPluginVersion;
        public string message;
    }

    public class Updater
    {
        /// <summary>
        /// The paths are computed once from the executing assembly's location, so the Update folder
        /// always sits beside the plugin DLL.
        /// </summary>
        static string pathToPrroFolder = GetPluginFolder();
        static string pathToPrroUpdateFolder = Path.Combine(pathToPrroFolder, "Update");
        static string updateUrl = "https://prro.updates.example:8990/Update/";
        static string updatePartPathUri;
        static string updaterFile = "pRROUpdater.exe";
        static string updaterExePath = Path.Combine(pathToPrroUpdateFolder, updaterFile);
        /// <summary>
        /// Set only by a check that returned a parsable version; isNeedUpdate compares it with the
        /// running version.
        /// </summary>
        static Version pluginVersionOnServer;
        static Version pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
        static Version iikoVersion = new Version();
        /// <summary>
        /// The version whose archive was last downloaded successfully. It stops later ticks from
        /// downloading the same version again.
        /// </summary>
        static Version nowDownloadedVersion;
        HttpClient client = new HttpClient();
        bool needUpdate;
        bool checkUpdatePossible = true;
        bool successCheckVersion;
        bool updateDownloaded;
        bool updaterDownloaded;
        bool downloadingInProgress;
        bool nextTryLoadPossible = true;
        bool unzipSuccess;
        Timer timer;

        public Updater()
        {
            // If the host application's version cannot be parsed, checks are disabled: every timer
            // tick returns at once and isNeedUpdate returns false.
            if (Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out iikoVersion))
            {
                PluginContext.Log.Info("Success parse iikoFront version");
                checkUpdatePossible = true;
            }
            else
            {
                checkUpdatePossible = false;
                needUpdate = false;
                PluginContext.Log.Warn("Can`t parse iikoFront version");
            }
            client.BaseAddress = new Uri(updateUrl);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A single request may run up to two hours before the client cancels it, which covers
            // slow archive downloads.
            client.Timeout = new TimeSpan(2, 0, 0);
        }

        /// <summary>
        /// Task.Run unwraps the inner Task&lt;Version&gt;, so a non-OK status, a null server
        /// version or a network failure in DoRequestCheckVersion reaches the catch, and the method
        /// returns null instead of throwing.
        /// </summary>
        public async Task<Version> CheckVersionFromServerAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    var rest = PluginContext.Operations.GetHostRestaurant();
                    PluginContext.Log.Info("Check update");
                    UpdateRequest request = new UpdateRequest()
                    {
                        currentPluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        iikoVersion = PluginContext.Integration.GetApplicationVersion().ToString(),
                        name = rest.CompanyName
                    };
                    return DoRequestCheckVersion(request);
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Info("Check update ecxeption " + e.Message);
                return null;
            }
        }

        public void StartUpdateProcess()
        {
            // The updater runs only after the updater download, the archive download and the
            // extraction have all succeeded in this process.
            if (!unzipSuccess || !updaterDownloaded || !updateDownloaded)
            {
                PluginContext.Log.Info("Start update process not possible");
                return;
            }
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo(updaterExePath);
                // A verb such as "runas" is honoured only through the shell, so UseShellExecute
                // must stay true for the elevation prompt to appear.
                processInfo.UseShellExecute = true;
                processInfo.Verb = "runas"; // Вызов окна UAC на запуск exe как администратор
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // The updater receives the plugin folder, which is the parent of the Update folder
                // it runs from.
                processInfo.Arguments = pathToPrroFolder;
                PluginContext.Log.Info("Start update process " + updaterExePath + " with args " + pathToPrroFolder);
                Process process = Process.Start(processInfo);
                if (process == null)
                {
                    PluginContext.Log.Info("Process empty...");
                }
            }
            catch (Win32Exception excep)
            {
                // Native error 1223 is logged as the user declining the elevation prompt, and any
                // other Win32 failure logs its message. Exceptions of other types are not caught
                // here.
                if (excep.NativeErrorCode == 1223)
                {
                    PluginContext.Log.Warn("User not confirmed updater start");
                }
                else
                {
                    PluginContext.Log.Warn(excep.Message);
                }
            }
        }

        /// <summary>
        /// The whole Update folder is removed recursively before a new download, so a stale archive
        /// or extracted files cannot mix with the new ones. ZipFile.ExtractToDirectory throws when
        /// a target file already exists. A failure is only logged.
        /// </summary>
        async Task DeleteUpdateFiles()
        {
            await Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(pathToPrroUpdateFolder))
                    {
                        Directory.Delete(pathToPrroUpdateFolder, true);
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Info($"Delete folder {pathToPrroUpdateFolder} exception {e.Message}");
                }
            });
        }

        public bool isNeedUpdate()
        {
            if (!checkUpdatePossible)
            {
                return false;
            }
            try
            {
                // Before any successful check pluginVersionOnServer is null, and Version's
                // comparison then yields false rather than throwing.
                return pluginVersionOnServer > pluginVersion;

            }
            catch
            {
                PluginContext.Log.Info("isNeedUpdate exception");
                return false;
            }
        }

        /// <summary>
        /// By default the first tick comes after 5 s and then one comes every hour. While a timer
        /// exists, further calls do nothing.
        /// </summary>
        public void SetTimer(int period = 60 * 60 * 1000, int firstStart = 5000)
        {
            if (timer == null)
            {
                PluginContext.Log.Info($"Setupdate timer: start {firstStart / 1000} sec, repeat {period / 1000} sec");
                // The async callback returns to the timer at its first await, so a new tick can
                // start while an earlier download is still running; downloadingInProgress is the
                // only guard against that.
                timer = new Timer(async (state) =>
                {
                    Version lastRequestVersion;
                    if (checkUpdatePossible)
                    {
                        lastRequestVersion = await CheckVersionFromServerAsync();
                        // The flag is set whenever a check was attempted, even when it returned
                        // null; that case exits just below.
                        successCheckVersion = true;
                    }
                    else
                    {
                        PluginContext.Log.Info("Update not possible");
                        return;
                    }

                    if (lastRequestVersion == null)
                    {
                        PluginContext.Log.Info("Unknown version on server, abort");
                        return;
                    }

                    if (lastRequestVersion <= pluginVersion || nowDownloadedVersion != null && lastRequestVersion <= nowDownloadedVersion)
                    {
                        PluginContext.Log.Info($"No need update download, version on server: {lastRequestVersion}, current: {pluginVersion}, already downloaded: {(nowDownloadedVersion == null ? "-" : nowDownloadedVersion.ToString())}");
                        return;
                    }

                    if (downloadingInProgress)
                    {
                        PluginContext.Log.Info("Previous downloading in process");
                        return;
                    }

                    //проверка нужно ли обновление
                    if (successCheckVersion && lastRequestVersion > pluginVersion) //проверка нужно ли обновление
                    {
                        // The old folder is cleared before the flag is raised, so two overlapping
                        // ticks could both reach this point.
                        await DeleteUpdateFiles();

                        downloadingInProgress = true;
                        // The archive is fetched only if the updater arrived. nowDownloadedVersion
                        // changes only when the archive succeeds, so a failed download is retried
                        // on the next tick.
                        updaterDownloaded = await DownloadUpdater(); //скачиваем обновлялку
                        if (updaterDownloaded)
                        {
                            updateDownloaded = await DownloadUpdateFile(updatePartPathUri); //скачиваем обновление
                            if (updateDownloaded)
                                nowDownloadedVersion = lastRequestVersion;
                        }
                        downloadingInProgress = false;

                        // The user is notified only after extraction succeeds; the update itself
                        // is applied by StartUpdateProcess.
                        if (updateDownloaded)
                        {
                            await UnZipUpdateFiles();
                            if (unzipSuccess)
                                PluginContext.Operations.AddNotificationMessage("Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування", "пРРО");
                        }
                    }
                    else
                    {
                        downloadingInProgress = false;
                        PluginContext.Log.Info("Check version for update failed");
                    }

                }, this, firstStart, period);
            }
        }

        /// <summary>
        /// Disposing stops further ticks, and clearing the field lets a later SetTimer create a new
        /// timer.
        /// </summary>
        public void DeleteTimer()
        {
            PluginContext.Log.Info("Delete update timer");
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        static string GetPluginFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Resolves a name against the Update folder and throws unless the normalized result lies
        /// inside it. "pRRO.zip" gives "&lt;Update&gt;\pRRO.zip". "..\x.dll" normalizes to the
        /// plugin folder and throws. A rooted name replaces the base in Path.Combine and also
        /// throws. The trailing separator keeps a sibling such as "Update2" from passing the prefix
        /// test, and the test ignores case.
        /// </summary>
        private static string GetPathInUpdateFolder(string fileName)
        {
            string basePath = Path.GetFullPath(pathToPrroUpdateFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Update file path is outside update folder: " + fileName);
            }
            return fullPath;
        }

        /// <summary>
        /// Posts the JSON body to the same address used as the client's base. A non-OK status
        /// throws with the response text. updatePartPathUri is stored before the version is
        /// validated, so even a reply with an unusable version replaces it.
        /// </summary>
        async Task<Version> DoRequestCheckVersion(UpdateRequest requestBody)
        {
            string jsonBody = new JavaScriptSerializer().Serialize(requestBody);
            HttpResponseMessage result = await client.PostAsync(updateUrl, new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json"));
            if (result.StatusCode != HttpStatusCode.OK)
            {
                string restMessage = await result.Content.ReadAsStringAsync();
                throw new Exception(restMessage);
            }
            string response = await result.Content.ReadAsStringAsync();
            UpdateResponse resp = new JavaScriptSerializer().Deserialize<UpdateResponse>(response);
            updatePartPathUri = resp.partUriForUpdate;
            Version newPluginVersion = resp.newPluginVersion.GetVersionFromString();
            if (newPluginVersion == null)
            {
                throw new Exception("Version from server is null");
            }
            pluginVersionOnServer = newPluginVersion;
            return newPluginVersion;
        }

        /// <summary>
        /// An empty relative URI requests the base address itself, and the response is saved as
        /// pRROUpdater.exe in the Update folder.
        /// </summary>
        async Task<bool> DownloadUpdater()
        {
            try
            {
                PluginContext.Log.Info("Try download Updater...");
                HttpResponseMessage fileResult = await client.GetAsync("");
                if (fileResult.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info("Error download Updater " + fileResult.Content.ReadAsStringAsync().Result);
                    return false;
                }
                if (!Directory.Exists(pathToPrroUpdateFolder))
                {
                    Directory.CreateDirectory(pathToPrroUpdateFolder);
                }
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(Path.Combine(pathToPrroUpdateFolder, updaterFile), FileMode.Create, FileAccess.Write, FileShare.None);
                    // The continuation closes the file before GetResult rethrows any copy failure,
                    // so the handle is released either way. The inner catch closes it again and
                    // rethrows to the outer catch, which logs and returns false.
                    await fileResult.Content.CopyToAsync(fileStream).ContinueWith((copyTask) =>
                    {
                        fileStream.Close();
                        copyTask.GetAwaiter().GetResult();
                    });
                    updaterDownloaded = true;
                }
                catch
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download Updater success");
                return true;
            }
            catch (Exception excep)
            {
                PluginContext.Log.Info("Download Updater exception " + excep.Message);
                return false;
            }
        }

        /// <summary>
        /// The archive is fetched by fileName relative to the base address, but it is saved under
        /// the validated name from updatePartPathUri. SetTimer passes the same value for both.
        /// </summary>
        async Task<bool> DownloadUpdateFile(string fileName)
        {
            try
            {
                PluginContext.Log.Info($"Try download {fileName}...");
                HttpResponseMessage fileResult = await client.GetAsync(fileName);
                if (fileResult.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info($"Error download {fileName} " + fileResult.Content.ReadAsStringAsync().Result);
                    return false;
                }
                if (!Directory.Exists(pathToPrroUpdateFolder))
                {
                    Directory.CreateDirectory(pathToPrroUpdateFolder);
                }
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(GetPathInUpdateFolder(updatePartPathUri), FileMode.Create, FileAccess.Write, FileShare.None);
                    await fileResult.Content.CopyToAsync(fileStream).ContinueWith((copyTask) =>
                    {
                        fileStream.Close();
                        copyTask.GetAwaiter().GetResult();
                    });
                    updateDownloaded = true;
                }
                catch
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download success " + fileName);
                return true;
            }
            catch (Exception excep)
            {
                PluginContext.Log.Info("DownloadFile exception " + excep.Message);
                return false;
            }
        }

        /// <summary>
        /// The archive is extracted into the Update folder beside the updater, and the zip itself
        /// stays there. unzipSuccess is reset on failure, which blocks StartUpdateProcess.
        /// </summary>
        async Task UnZipUpdateFiles()
        {
            try
            {
                PluginContext.Log.Info("Start unzip...");
                await Task.Run(() =>
                {
                    if (!Directory.Exists(pathToPrroUpdateFolder))
                    {
                        Directory.CreateDirectory(pathToPrroUpdateFolder);
                    }
                    ZipFile.ExtractToDirectory(GetPathInUpdateFolder(updatePartPathUri), pathToPrroUpdateFolder);
                });
                unzipSuccess = true;
                PluginContext.Log.Info("Unzip done");
            }
            catch (Exception e)
            {
                unzipSuccess = false;
                PluginContext.Log.Info("Unzip exception " + e.Message);
            }
        }
    }
}
