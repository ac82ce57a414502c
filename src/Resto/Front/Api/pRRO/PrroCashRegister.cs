/*
 * Acts as a fiscal cash register device for the Resto front API and passes every fiscal operation
 * to one DocumentHandler instance. The constructor, Setup and Start each bring the device further
 * toward being usable: the constructor builds the settings and tries to create the handler, Setup
 * rebuilds both when the user changes settings, and Start checks the fiscal number, runs the
 * handler's start checks and acquires a license slot. Cheques, sessions, cash movements and
 * reports check the device state, then serialize on handlerDoc.threadLock before calling the
 * handler. Device state lives in stateObject, which is also given to the handler, and
 * ChangeStatePrro pushes each change to the registered observers. DirectIo runs the named service
 * commands that GetQueryInfo advertises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Print;

namespace Resto.Front.Api.pRRO
{
    sealed partial class PrroCashRegister : MarshalByRefObject, ICashRegister, IStateObservable
    {
        /// <summary>
        /// Raw device settings from the host. Setup replaces them, and they are passed by reference
        /// into each new DocumentHandler.
        /// </summary>
        public CashRegisterSettings FR_settings;

        /// <summary>
        /// Stays null if the constructor could not create a handler. Most members dereference it
        /// directly, and its threadLock is the lock that serializes all device operations.
        /// </summary>
        private DocumentHandler handlerDoc;

        /// <summary>
        /// Wrapper rebuilt from FR_settings in the constructor and in Setup. Its FiscalNumber.Value
        /// serves as the device name and is the value that the length check in Setup and Start
        /// tests.
        /// </summary>
        public PrroCashRegisterSettings AllSettings;
        // Стан фіскального регістратора
        public PrroState stateObject=new PrroState();
        /// <summary>
        /// Holds the result of the last OpenSession call and is cleared by each Z report. When it
        /// is true, opening a session again first asks the user to confirm.
        /// </summary>
        bool sessionOpenedInThisInstance;

        /// <summary>
        /// NotifyAboutStateChange walks this list in order on every state change.
        /// </summary>
        List<IObserver> stateObserversList = new List<IObserver>();
        /// <summary>
        /// Fallback lock object used by Setup, Stop and RemoveDevice whenever there is no handler
        /// or the handler has no threadLock to lock on.
        /// </summary>
        object locker = new object();
        /// <summary>
        /// Only checks that a handler can be built. Nothing is sent and no license is taken until
        /// Setup or Start runs.
        /// </summary>
        public PrroCashRegister(Guid id, CashRegisterSettings sett)
        {
            
            DeviceId = id;
            PluginContext.Log.InfoFormat("Constructor PrroCashRegister {0}", DeviceId.ToString());
            FR_settings = sett;
            AllSettings = new PrroCashRegisterSettings(FR_settings);

            // При створенні пристрою системою показано що доцільно перевірити лише
            // можливість створити handler
            try
            {
                // The handler receives both settings objects by reference, along with the same
                // stateObject that this class reports from.
                handlerDoc = new DocumentHandler(ref AllSettings, ref FR_settings, stateObject);
            }
            catch (Exception ex)
            {
                // The outer and inner exception messages and stack traces are logged so that a
                // failed handler creation can be diagnosed later.
                PluginContext.Log.Info(ex.Message);
                PluginContext.Log.Info(ex.StackTrace);
                if(ex.InnerException != null)
                {
                    PluginContext.Log.Info(ex.InnerException.Message);
                    PluginContext.Log.Info(ex.InnerException.StackTrace);
                }
                // These fields are written directly rather than through ChangeStatePrro, so no
                // observer hears about this Error state. handlerDoc stays null until a later Setup
                // succeeds.
                stateObject.state = Data.Device.State.Error;
                stateObject.inError = true;
                stateObject.statusMessage = ex.Message;
            }
        }
       
        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so the host's reference to
        /// this MarshalByRefObject does not expire while the device is idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            PluginContext.Log.Info("InitializeLifetimeService Factory");
            return null;
        }
        #region Interface ICashRegister
        public Guid DeviceId { get; }

        public string DeviceName
        {
            // повертаємо назву для єдиного для nesless плагіна
            get
            {
                // The device is named by its fiscal number, so a change in settings also changes
                // the name shown.
                return AllSettings.FiscalNumber.Value;
            }
        }

        /// <summary>
        /// Guard used by cheques, session opening, pay-in, pay-out and Z reports. DirectIo, X
        /// reports and status queries do not call it, so those still run when the state is Error.
        /// </summary>
        private void CheckStarted()
        {
            if (stateObject.state != Data.Device.State.Started)
            {
                throw new DeviceNotStartedException("Пристрій не запущений, "
                      +stateObject.statusMessage);
            }
        }
        // Допоміжна функція встановлення стану

        private void SetState(State sstate, string message)
        {
            
            ChangeStatePrro(sstate, message);
        }

        /// <summary>
        /// The state is always written, but the status message only changes when a handler exists.
        /// For example, a SetState(Stopped, "Вимкнено") call made before any handler exists keeps
        /// the old message. Observers are notified in every case.
        /// </summary>
        public void ChangeStatePrro(State _state, string statusMessage)
        {
            stateObject.state = _state;
            if (handlerDoc != null)
            {
                stateObject.state = _state;
                stateObject.statusMessage = statusMessage;
            }
            NotifyAboutStateChange();
        }

        /// <summary>
        /// The customer display is not supported, so both display calls do nothing.
        /// </summary>
        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {

        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {

        }

        /// <summary>
        /// Runs a service command chosen by its name. Parameters are read by position in the order
        /// that GetQueryInfo declares them, and a name that is not recognized falls through to
        /// default and still returns the ready status.
        /// </summary>
        public DirectIoResult DirectIo(CommandExecute execute)
        {
            PluginContext.Log.Info("DirectIo");
            
            // Thes command:
            string status = "Готово";
            // Unlike the fiscal operations, DirectIo needs only an existing handler and not the
            // Started state, so these commands can still be used to recover from an error.
            if (handlerDoc == null)
                throw new DeviceNotStartedException("Пристрій не запущений, " + stateObject.statusMessage);
            // Для всіх команд іде блокування хендлера!
            lock (handlerDoc.threadLock)
            {
                switch (execute.Name)
                {

                    case "GetPeriodReport":
                        // The first parameter is the start of the period and the second is its
                        // end, both converted with Convert.ToDateTime.
                        handlerDoc.PeriodReport((Convert.ToDateTime(execute.Parameters[0].Value)),
                           (Convert.ToDateTime(execute.Parameters[1].Value)));
                        break;
                    case "ToOnline":
                        handlerDoc.PingTrigger(false);
                        break;
                    case "ZReportCopy":
                        // The Z report is reloaded from the database by the number the user
                        // entered and printed on the handler's printer.
                        var printerRef = handlerDoc.printerHandler.GetPrinter();
                        // процедурой друку краще  всього взяти з DocumentHandler
                        PluginContext.Operations.Print(printerRef,
                              handlerDoc.printTemplateCreator.GetReportFromDB(Convert.ToInt32(execute.Parameters[0].Value)),
                              false);
                        break;
                    case "ZReportArrayCopy":
                        var printerRef2 = handlerDoc.printerHandler.GetPrinter();
                        int _start = Convert.ToInt32(execute.Parameters[0].Value);
                        int _end = Convert.ToInt32(execute.Parameters[1].Value);
                        // Both ends of the range are included, so 5 to 7 prints reports 5, 6 and
                        // 7. If the start is greater than the end, nothing is printed, and unlike
                        // ChequeCopyArray this range has no upper limit.
                        for (; _start <= _end; _start++)
                        {
                            PluginContext.Operations.Print(printerRef2,
                            handlerDoc.printTemplateCreator.GetReportFromDB(_start),
                            false);
                        }
                        break;

                    case "ArchiveDB":
                        handlerDoc.DoBackup();
                        break;

                    case "IgnoreOfflineTime":
                    {
                        handlerDoc.SetOfflineTimeRestriction(true);
                        break;
                    }
                    case "EgnoreNoSignerException":
                        // This command name must stay spelled exactly as it is advertised in
                        // GetQueryInfo, because it is matched as a string.
                        Logger.GetLogger().Info("Включаємо режим ігнрування не зареєстрованого касира");
                        // Тимчасово вмикаємо ігнорування помилки
                        handlerDoc.ignoreSignerErrorLine = DateTime.Now + new TimeSpan(6, 0, 0);
                        // Forcing the state to Started lets CheckStarted pass again even when the
                        // device was in Error.
                        ChangeStatePrro(Data.Device.State.Started, "Працює у режимі ігнорування помилки ДФС");
                        break;
                    case "IgnoreKeyLimitRemain":
                        handlerDoc.ignoreKeyRemainLimit = true;
                        break;

                    // Копія чеку за зазначеною у дужках датою
                    case "ChequeCopy":
                        {
                            // The user enters the time a cheque was closed, to the minute as the
                            // prompt in GetQueryInfo asks. The handler then looks up the cheques
                            // recorded at that time.
                            DateTime chDate = Convert.ToDateTime(execute.Parameters[0].Value);
                            Logger.GetLogger().Info(string.Format("Пошук чеку за датою: {0}", chDate));
                            // Знайти чек
                            var checks = handlerDoc.GetChequesByDate(chDate);
                            // If no cheque is found, an exception is raised instead of the usual
                            // ready status, so the operator sees that nothing was printed.
                            if (checks.Count() == 0)
                            {
                                Logger.GetLogger().Info("Копію чеку не знайдено");
                                throw new DeviceException("Чеків за цей час не знайдено");
                            }
                            // Every matching cheque is printed. Each copy is rebuilt from its
                            // stored XML, its fiscal id, and a hash computed over the UTF-8 bytes
                            // of that same XML.
                            foreach (var check in checks)
                            {
                                var chequePrinterRef = handlerDoc.printerHandler.GetPrinter();
                                // процедурой друку краще  всього взяти з DocumentHandler
                                PluginContext.Operations.Print(chequePrinterRef,
                                handlerDoc.documentForPrintBuilder.GetChequeForPrint(ChequeXmlModel.Extensions.StringExtension.DeserializeString(check.Xml), check.Fiscal_id, DFS.DFSconnector.getHash(Encoding.UTF8.GetBytes(check.Xml))),
                                false);
                            }
                            break;
                        }
                    case "ChequeCopyArray":
                        {
                            DateTime startDate = Convert.ToDateTime(execute.Parameters[0].Value);
                            DateTime endDate = Convert.ToDateTime(execute.Parameters[1].Value);
                            Logger.GetLogger().Info(string.Format("Пошук масиву чеків за датами: {0} - {1}", startDate, endDate));
                            handlerDoc.printerHandler.GetPrinter();
                            // Знайти чек
                            var checks = handlerDoc.GetChequesByPeriod(startDate, endDate);
                            // A batch of exactly 100 cheques is still allowed. With 101 the
                            // command throws before printing anything, and the message includes
                            // the count.
                            if (checks.Count() > 100)
                            {
                                throw new DeviceException(string.Format("Не більше 100 чеків за один раз! Спроба роздрукувати {0}", checks.Count()));
                            }
                            foreach (var check in checks)
                            {
                                var chequePrinterRef = handlerDoc.printerHandler.GetPrinter();

                                // процедурой друку краще  всього взяти з DocumentHandler
                                PluginContext.Operations.Print(chequePrinterRef,
                                handlerDoc.documentForPrintBuilder.GetChequeForPrint(ChequeXmlModel.Extensions.StringExtension.DeserializeString(check.Xml), check.Fiscal_id, DFS.DFSconnector.getHash(Encoding.UTF8.GetBytes(check.Xml))),
                                false);
                            }
                            break;
                        }
                    default:
                        break;

                }
            }
            // Синхронный результат команды
            PluginContext.Log.Info(execute.Name+", Статус: "+status);
            // The reply is a one-line document that holds only the status text.
            return new DirectIoResult(new Document(
                     new List<String> {
                         status
                            }), status);

        }

        /// <summary>
        /// Builds a cheque through the handler while holding threadLock. The device must be in the
        /// Started state.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, Resto.Front.Api.UI.IViewManager viewManager)
        {
            CheckStarted();
            PluginContext.Log.Info("Do cheque");
            CashRegisterResult chequeResult = null;
            // C# lock is re-entrant for the same thread, so a nested call does not deadlock here.
            // The log line only records that this case happened.
            if (Monitor.IsEntered(handlerDoc.threadLock))
            {
                Logger.GetLogger().Info("threadLock заблокований даним потоком");
            }
            lock (handlerDoc.threadLock)
            {
                PluginContext.Log.Info("Lock success");
                chequeResult = handlerDoc.CreateCheque(chequeTask, viewManager);
            }
            return chequeResult;
        }
        #region Неимплементированные методы
        /// <summary>
        /// Corrections are not carried out; the call is only logged.
        /// </summary>
        public void DoCorrection(CorrectionTask task, Resto.Front.Api.UI.IViewManager viewManager)
        {
            PluginContext.Log.Info("Do Correction");
        }
        #endregion
        /// <summary>
        /// The Yes/No popup appears only when a session was already opened by this instance.
        /// Answering No leaves the current session as it is, and answering Yes runs OpenSession
        /// again.
        /// </summary>
        public void DoOpenSession(string cashierName, string cashierTaxpayerId, Resto.Front.Api.UI.IViewManager viewManager)
        {
            PluginContext.Log.Info("Open session");
            CheckStarted();
            if(sessionOpenedInThisInstance && !viewManager.ShowYesNoPopup("Зміна уже відкрита!", 
                "Відкрити повторно? Якщо ви натискали при відкритті зміни \"Повторити\", тоді зараз натисніть Ні")){
                PluginContext.Log.Info("Session is already opened, return");
                return;
            }
            lock (handlerDoc.threadLock)
            {
                // The flag takes the handler's own result, so a failed opening leaves it false and
                // the next attempt is not asked to confirm.
                sessionOpenedInThisInstance = handlerDoc.OpenSession(viewManager);
            }
            PluginContext.Log.Info("Session opened");
        }

        /// <summary>
        /// Uses the same confirm-then-open logic as the overload that takes a cashier name. The
        /// cashier object is not used.
        /// </summary>
        public void DoOpenSession(IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.Info("Open session (new)");
            CheckStarted();
            if (sessionOpenedInThisInstance && !viewManager.ShowYesNoPopup("Зміна уже відкрита!",
                "Відкрити повторно? Якщо ви натискали при відкритті зміни \"Повторити\", тоді зараз натисніть Ні"))
            {
                PluginContext.Log.Info("Session is already opened, return (new)");
                return;
            }
            lock (handlerDoc.threadLock)
            {
                sessionOpenedInThisInstance = handlerDoc.OpenSession(viewManager);
            }
            PluginContext.Log.Info("Session opened");
        }

        public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
        {
            CheckStarted();
            PluginContext.Log.Info("PayIn");
            lock (handlerDoc.threadLock)
            {
                // The amount and its direction go to the handler's PayIO. The cashier and view
                // manager arguments are not used.
                handlerDoc.PayIO(sum, PayType.PayIn);
            }
            return handlerDoc.getFiscalResult();
        }

        public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.Info("PayOut");
            CheckStarted();
            lock (handlerDoc.threadLock)
            {
                // Uses the same path as DoPayIn, with the direction set to PayOut.
                handlerDoc.PayIO(sum, PayType.PayOut);
            }
            return handlerDoc.getFiscalResult();
        }

        /// <summary>
        /// An X report does not require the Started state. It needs only a handler, whose
        /// threadLock it holds while the report runs.
        /// </summary>
        public CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, Resto.Front.Api.UI.IViewManager viewManager)
        {
            PluginContext.Log.Info("X-report");
            lock (handlerDoc.threadLock)
            {
                return handlerDoc.Xreport();
            }
        }

        public CashRegisterResult DoXReport(IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.Info("X-report");
            // Logs when this thread already holds threadLock, to trace re-entrant calls. The lock
            // below still succeeds in that case.
            if (Monitor.IsEntered(handlerDoc.threadLock))
            {
                Logger.GetLogger().Info("threadLock заблокований даним потоком");
            }
            lock (handlerDoc.threadLock)
            {
                return handlerDoc.Xreport();
            }
          
        }

        public CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, Resto.Front.Api.UI.IViewManager viewManager)
        {
            CheckStarted();
            PluginContext.Log.Info("Do Z-report");
            lock (handlerDoc.threadLock)
            {
                // The order matters here. The flag is cleared only after CloseSession returns
                // without an exception, and the database backup is scheduled only after the
                // session is closed.
                handlerDoc.CloseSession(viewManager);
                sessionOpenedInThisInstance = false;

                // Копіювати базу
                handlerDoc.DelayBackup();

                return handlerDoc.getFiscalResult();
                
            }
        }

        /// <summary>
        /// Same closing sequence as the other Z report overload. The cafe session and cashier
        /// arguments are not used.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession,IUser cashier, bool printEklzReport, IViewManager viewManager)
        {
            CheckStarted();
            PluginContext.Log.Info("Do Z-report");
            lock (handlerDoc.threadLock)
            {
                handlerDoc.CloseSession(viewManager);
                sessionOpenedInThisInstance = false;

                // Копіювати базу
                handlerDoc.DelayBackup();

                return handlerDoc.getFiscalResult();

            }
        }

        public CashRegisterResult GetCashRegisterData()
        {
            PluginContext.Log.Info("GetCashRegisterData");
            // Does not lock or check the state before reading the handler's current fiscal result.
            return handlerDoc.getFiscalResult();
        }

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            PluginContext.Log.Info("GetCashRegisterDriverParameters");
            // Static capabilities reported to the front. The font widths give the number of
            // characters per line for fonts 0, 1 and 2.
            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                SupportsPayInAfterSessionClose = false,
                CanPrintBarcode = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = 44,
                Font1Width = 42,
                Font2Width = 22,
                IsCancellationSupported = false,
                ZeroCashOnClose = false,
                IsBillTaskSupported = false
            };
        }

        public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
        {
            PluginContext.Log.Info("Get status");
            // The requested status fields are ignored, and the handler's full status is returned.
            return handlerDoc.getFiscalStatus();
        }

        public DeviceInfo GetDeviceInfo()
        {
            PluginContext.Log.Info("Get Device Info");
            // Reports the current state and message from stateObject together with the settings
            // last applied.
            return new Resto.Front.Api.Data.Device.Results.DeviceInfo
            {
                State = stateObject.state,
                Comment = stateObject.statusMessage,
                Settings = FR_settings
            };
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.Info("QueryInfoResult");
            // Each command name must match a case label in DirectIo exactly. The order of each
            // command's parameters is the order in which DirectIo reads them by index.
            var supportedCommands = new List<SupportedCommand>
            {
                new SupportedCommand("ToOnline", "Перевірка зв'язку з ДПС і передача документів"),
                new SupportedCommand("GetPeriodReport", "Періодичний звіт")
                {
                Parameters = new List<RequiredParameter>
                {
                    new RequiredParameter("From", "From", "Від", "datetime"),
                    new RequiredParameter("To", "To", "До", "datetime")
                }
                },
                    new SupportedCommand("ZReportCopy", "Копія z-звіту")
                {
                    Parameters=new List<RequiredParameter>
                    {
                        new RequiredParameter(
                            "Znumber",
                            "Znumber",
                            "Номер звіту",
                            "int")
                    }
                },
                    new SupportedCommand("ChequeCopy", "Копія чеку")
                {
                    Parameters=new List<RequiredParameter>
                    {
                        new RequiredParameter(
                            "ApproxTime",
                            "ApproxTime",
                            "Час закриття (до хвилини)",
                            "datetime")
                    }
                },
                    new SupportedCommand("ArchiveDB", "Архівація z-звітів"),
                    new SupportedCommand("IgnoreOfflineTime", "Ігнорувати обмеження 36 годин"),
                    new SupportedCommand("EgnoreNoSignerException", "Ігнорувати проблему з касиром"),
                    new SupportedCommand("IgnoreKeyLimitRemain", "Ігнорувати заборону відкриття каси при закінченні ключа"),
                    new SupportedCommand("ZReportArrayCopy", "Масові копії z-звіту")
                    {
                    Parameters=new List<RequiredParameter>
                    {
                        new RequiredParameter(
                            "ZnumberFrom",
                            "ZnumberFrom",
                            "Номер звіту від",
                            "int"),
                        new RequiredParameter(
                            "ZnumberTo",
                            "ZnumberTo",
                            "Номер звіту до",
                            "int")
                    }
                    },
                    new SupportedCommand("ChequeCopyArray", "Друк копій чеку (масовий)")
                {
                    Parameters=new List<RequiredParameter>
                    {
                        new RequiredParameter(
                            "From",
                            "From",
                            "Від",
                            "datetime"),
                        new RequiredParameter(
                            "To",
                            "To",
                            "До",
                            "datetime")
                    }
                },
                
            };
            return new Resto.Front.Api.Data.Device.Results.QueryInfoResult()
            {
                SupportedCommands = supportedCommands
            };
        }

        /// <summary>
        /// The device has no cash drawer, so this always reports it as closed and OpenDrawer only
        /// writes to the log.
        /// </summary>
        public bool IsDrawerOpened()
        {
            PluginContext.Log.Info("Is drawer Opened");
            return false;
        }

        public void OpenDrawer(string cashierName, string cashierTaxpayerId, Resto.Front.Api.UI.IViewManager viewManager)
        {
            PluginContext.Log.Info("Open drawer");
        }
        public void OpenDrawer(IUser cashier,IViewManager viewManager)
        {
            PluginContext.Log.Info("Open drawer");
        }

        /// <summary>
        /// Free text is only logged and never printed.
        /// </summary>
        public void PrintText(string text)
        {
            PluginContext.Log.Info("Print text" + text);
        }

        /// <summary>
        /// Disposes the handler while holding its lock, or the fallback lock if there is no
        /// handler, and then frees the license slot held under this DeviceId.
        /// </summary>
        public void RemoveDevice()
        {
            PluginContext.Log.InfoFormat("Delete {0}", FR_settings.DeviceId.ToString());
            // Почистим поріг, хендлер
            lock (handlerDoc?.threadLock ?? locker)
            {
                handlerDoc?.Dispose();
            }
            PrroPlugin.licenseControl.Free(DeviceId);
        }
        /// <summary>
        /// Вызывается при изменении настроек пользователем в BackOffice.
        /// </summary>
        /// <param name="settings"></param>
        /// Окончательная версия блокировки при настойке: нам нужен пристрій 
        /// у якому є заблокований threadLock
        /// перевіряємо:  та lock(threadLock){handlerDOC = new DocumentHandler ....}
        /// Перед цим додаємо готовий обєкт невизначеного по типу AllSettings.
        public void Setup(DeviceSettings settings)
        {
            // Takes the current handler's lock, so the swap below cannot overlap a running
            // operation. The fallback lock is used before any handler exists.
            lock((handlerDoc == null || handlerDoc.threadLock == null)? locker:handlerDoc.threadLock)
            {
                // Для того, щоб не надсилати ініціалізаційні документи
                bool atStart = !(stateObject.state == Data.Device.State.NotInitialized);

                SetState(Data.Device.State.Setupping, "Налаштування");
                PluginContext.Log.Info("Setup device " + AllSettings.FiscalNumber.Value);
                // A device without settings is set to Stopped and the call throws.
                if (settings == null)
                {
                    //запрет на использование устройства без настроек
                   
                    SetState(Data.Device.State.Stopped, "Вимкнено");
                    throw new System.ArgumentNullException("settings");
                }
                FR_settings = (CashRegisterSettings)settings;
                AllSettings = new PrroCashRegisterSettings(FR_settings);
                // A fiscal number shorter than 3 characters stops the device, which leaves it in
                // Error. The method returns before the handler is replaced, so the existing
                // handler is kept.
                if (AllSettings.FiscalNumber.Value.Length < 3)
                {
                    
                    Stop();
                    PluginContext.Log.Info("Setup failed");
                    return;
                }
                // DocumentHandler скидає стан в NotStarted
                try
                {
                    // The old handler is disposed before its replacement is created.
                    if (handlerDoc != null)
                    {
                        PluginContext.Log.Info("Dochandler setup dispose " + AllSettings.FiscalNumber.Value);
                        handlerDoc.Dispose();
                    }
                    handlerDoc = new DocumentHandler(ref AllSettings, ref FR_settings, stateObject);
                }
                catch(Exception e)
                {
                    // If the handler cannot be created, the state is set to Error and the method
                    // returns without throwing.
                    SetState(Data.Device.State.Error, "Помилка запуску: " + e.Message);
                    return;
                }
                try
                {

                    if (atStart)
                    {
                        handlerDoc.OnStartRegister();

                        handlerDoc.checkStartRestriction();
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the start checks sets Error and is then thrown on to the
                    // caller.
                    Logger.GetLogger().Error("Помилка при налаштуванні: " + e.Message);
                    SetState(Data.Device.State.Error, "Помилка запуску: " + e.Message);
                    throw e;
                }
            }
           

           
        }

        /// <summary>
        /// Аппарат стартует
        /// </summary>
        public void Start()
        {
            // Якщо старту пристрію передує його обєкт установки - то його повинно не бути
            if (handlerDoc == null)
            {
                // Without a handler nothing can start. criticalError is set, and the state is
                // written directly, so observers are not notified.
                PluginContext.Log.Error("Запуск не можливий, handlerDoc is null");
                stateObject.criticalError = true;
                stateObject.state = Data.Device.State.Error;
                return;
            }
            // Order of steps: Starting, fiscal number check, OnStartRegister,
            // checkStartRestriction, then license acquisition. This method itself never sets the
            // Started state that CheckStarted requires.
            lock (handlerDoc.threadLock)
            {
                SetState(Data.Device.State.Starting, "Запуск");
                PluginContext.Log.Info("Start CashRegister: " + AllSettings.FiscalNumber.Value);
                try
                {
                    // Перевіряємо і при будь-якій помилці, передбаченій в IssueStarted кажемо що похибка запуску
                    if(!FiscalNumberIsCorrect(AllSettings.FiscalNumber.Value))
                    {
                        PluginContext.Log.Info("Start failed, bad FN");
                        SetState(Data.Device.State.Error, "Не вірний ФН");
                        return;
                    }

                    handlerDoc.OnStartRegister();
                    handlerDoc.checkStartRestriction();
                    // A license slot is taken only after both handler checks pass. An exception in
                    // either check leaves the slot unclaimed.
                    PrroPlugin.licenseControl.Aquire(DeviceId);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Start " + AllSettings.FiscalNumber.Value + " error " + e.Message);
                    PluginContext.Log.Error(e.StackTrace);
                    // Any failure ends with the Error state and its message. The exception is not
                    // thrown on to the caller.
                    ChangeStatePrro(Data.Device.State.Error, "Помилка старту: "+e.Message);
                }
            }
            
        }


        /// <summary>
        /// Остановка принтера
        /// </summary>
        public void Stop()
        {
            // Locks the same object that Setup would lock, so stopping cannot interleave with
            // reconfiguration.
            lock ((handlerDoc == null || handlerDoc.threadLock == null) ? locker : handlerDoc.threadLock)
            {
                SetState(Data.Device.State.Stopping, "Зупинка");
                PluginContext.Log.InfoFormat("Stop prro " + DeviceId.ToString() + " ");
                // The device ends in Error with the message "Зупинено", not in Stopped, so
                // CheckStarted refuses fiscal operations afterwards. Observers are notified twice,
                // first of Stopping and then of Error.
                SetState(Data.Device.State.Error, "Зупинено");
            }
        }


        /// <summary>
        /// Устаревшее, не вызывается. Пока не используется.
        /// Метод для XML PLUGINS
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            // Always returns an empty result and does not check anything.
            return new CheckFfd12MarkingResult();
        }
        #endregion
        #region Interface IStateObservable
        public void NotifyAboutStateChange()
        {
            // Observers are called synchronously on the caller's thread, which is often one that
            // holds threadLock during Setup, Start or Stop.
            foreach(var obs in stateObserversList)
            {
                obs.UpdateState(PrroState, PrroStatusMessage);
            }
        }
        #endregion

        #region Other
        private bool FiscalNumberIsCorrect(string fn)
        {
            // The only rule is length: "12" is rejected and "123" is accepted.
            if (fn.Length < 3)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
