using pRRO;
using pRRO.GlobalConfig;
using pRRO.StampsModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// Точка входу плагіна: хост створює цей клас і звільняє його при вивантаженні.
    /// </summary>
    public sealed class PrroPlugin : IDisposable
    {
        public static Version currentFrontVersion;
        /// <summary>
        /// Версія фронта, з якої заокруглення приходить в ChequeTask.RoundSum
        /// </summary>
        public static readonly Version versionFromRoundNewScheme = new Version(7, 7);
        /// <summary>
        /// Версія фронта, з якої передоплати приходять списком PrepaymentIds
        /// </summary>
        public static readonly Version versionFromPrepaymentChange = new Version(8, 3);
        /// <summary>
        /// Бази пРРО колись лежали біля збірки плагіна, тепер - у папці конфігурацій
        /// </summary>
        public static string oldPathToPluginData;
        public static string newPathToPluginData;
        public static LicenseControl licenseControl;

        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        private readonly Updater updater;

        public PrroPlugin()
        {
            Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out currentFrontVersion);
            string configs = PluginContext.Integration.GetConfigsDirectoryPath();
            oldPathToPluginData = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            newPathToPluginData = Path.Combine(configs, "pRRO");
            Directory.CreateDirectory(newPathToPluginData);

            ConfigHandler.InitSettings(configs);
            StampContext.InitConnection(newPathToPluginData, null, null, 0);
            licenseControl = new LicenseControl();

            subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(new PrroCashRegisterFactory()));
            ConfigModel config = ConfigHandler.GetSettings();
            if (config.StampsButtonInMenuIsEnable)
            {
                AddMenuButtons();
            }
            if (config.StampsButtonInOrderIsEnable)
            {
                subscriptions.Add(ButtonCreator.CreateButtonInOrderEditScreen(new ExciseStampsInOrderButton()));
            }

            updater = new Updater();
            updater.SetTimer();
        }

        /// <summary>
        /// Кнопка списку марок - у збірці pRRO.StampsList поруч із плагіном (її поля - типи WPF)
        /// </summary>
        private void AddMenuButtons()
        {
            subscriptions.Add(ButtonCreator.CreateButtonInMenu(new IncomingStampButton()));
            var stampsList = Type.GetType("pRRO.StampsListButton, pRRO.StampsList", true);
            subscriptions.Add(ButtonCreator.CreateButtonInMenu((IPluginMenuButton)Activator.CreateInstance(stampsList)));
        }

        public void Dispose()
        {
            subscriptions.ForEach(s => s.Dispose());
            updater.DeleteTimer();
            licenseControl.Dispose();
            updater.StartUpdateProcess();
        }
    }
}
