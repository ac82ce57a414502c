/*
 * Writes check and Z-report XML documents as files under a BackUp folder inside the plugin data
 * directory. The static constructor runs on first use of the class and creates the Cheques and
 * Reports subfolders. WriteInFile saves one document on a pool thread and logs any error instead
 * of throwing it.
 */
using ChequeXmlModel;
using DFS;
using ExceptionsLibrary;
using Resto.Front.Api;
using Resto.Front.Api.pRRO;
using Resto.Front.Api.Services;
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace pRRO.Sync
{
    static class ToFileSaver
    {
        static string chequesFolderName = "Cheques";
        static string reportsFolderName = "Reports";
        static string toDataPath;
        static ToFileSaver()
        {
            toDataPath = PrroPlugin.newPathToPluginData;
            toDataPath = Path.Combine(toDataPath, "BackUp");
            if(!Directory.Exists(Path.Combine(toDataPath, chequesFolderName)))
			{
                Directory.CreateDirectory(Path.Combine(toDataPath, chequesFolderName));
			}
            if (!Directory.Exists(Path.Combine(toDataPath, reportsFolderName)))
            {
                Directory.CreateDirectory(Path.Combine(toDataPath, reportsFolderName));
            }

        }
        public static Task WriteInFile(string xml, string id, int docType)
        {
            // Every exception, including the ArgumentException for a negative type, is caught and
            // logged inside the task, so callers do not get a faulted task from these errors.
            return Task.Run(() => {
                try
                {
                    if (docType < 0)
                    {
                        throw new ArgumentException("Documnet type must be equal or more than 0");
                    }
                    // Z reports go to Reports, while fmtCheckDoc and type 1 go to Cheques; every
                    // other type is skipped without a log line.
                    if (docType == (int)PacketFormat.fmtCheckDoc || docType == (int)PacketFormat.fmtZReportDoc || docType == 1) // сохраняем только чеки и отчеты Z
                    {
                        string xmlsFolder = Path.Combine(toDataPath, docType == (int)PacketFormat.fmtZReportDoc? reportsFolderName:chequesFolderName);
                        // The name is local time as yyyy-MM-dd HHmmss, an underscore and the id.
                        // The same id saved twice within one second gives the same name, and
                        // StreamWriter overwrites the earlier file.
                        var fileName = DateTime.Now.ToString("yyyy-MM-dd HHmmss") + "_" + id;
                        Logger.GetLogger().Info("Save xml " + fileName + " to folder " + xmlsFolder);
                        using (StreamWriter sw = new StreamWriter(Path.Combine(xmlsFolder, fileName + ".xml")))
                        {
                            sw.Write(xml);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetLogger().Error("Error save xml " + id + " to path " + toDataPath + "->(Reports|Cheques)");
                    Logger.GetLogger().Error(e.Message);
                    Logger.GetLogger().Error(e.StackTrace);
                }
            });

        }
    }
}
