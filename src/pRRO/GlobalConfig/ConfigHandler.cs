/*
 * Loads the plugin settings from prro_config.json in a given folder into a static ConfigModel,
 * writing a default file first if none exists. InitSettings must run before GetSettings, which
 * otherwise returns null.
 */
using Newtonsoft.Json;
using Resto.Front.Api.pRRO;
using System;
using System.IO;

namespace pRRO.GlobalConfig
{
    class ConfigHandler
    {
        public static string configName = "prro_config.json";
        private static ConfigModel config;
        public static void InitSettings(string pathToConfigFolder)
        {
            try
            {
                var path = Path.Combine(pathToConfigFolder, configName);
                if (!File.Exists(path))
                {
                    // The defaults turn off all stamp features and show stamps in dish names.
                    // Nullable settings marked NullValueHandling.Ignore are left out of the
                    // written file.
                    config = new ConfigModel()
                    {
                        StampScanningIsEnable = false,
                        StampsButtonInOrderIsEnable = false,
                        StampsButtonInMenuIsEnable = false,
                        StampsInDishName = true,
                    };
                    StreamWriter sw = File.CreateText(path);
                    sw.Write(JsonConvert.SerializeObject(config, Formatting.Indented));
                    sw.Flush();
                    sw.Close();
                }
                // The file is read back in both cases, so a newly written default file and an
                // existing one take the same path.
                config = JsonConvert.DeserializeObject<ConfigModel>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so a file that cannot be created or parsed
                // still stops the caller.
                var logger = Logger.GetLogger();
                logger.Warn("Init settings exception");
                logger.Warn(ex.Message);
                logger.Warn(ex.StackTrace);
                throw;
            }
        }

        public static ConfigModel GetSettings()
        {
            return config;
        }
    }
}
