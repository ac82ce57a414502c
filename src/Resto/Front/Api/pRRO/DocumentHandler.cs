#pragma warning disable SYSLIB1103
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

using DFS;

using EDS;

using ExceptionsLibrary;

using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.pRRO.Json;
using Resto.Front.Api.UI;
using pRRO.Database.Models;

using Resto.Front.Api.Data.Device.Results;
using ChequeXmlModel;
using System.Threading;
using StringExtensions;
using System.Data.Entity;
using System.Data.SQLite;
using Resto.Front.Api.Data.Print;

namespace Resto.Front.Api.pRRO {
	/// <summary>
	/// Класс обработки документов
	/// </summary>
	public class DocumentHandler : IDisposable, IObserver {
		/// <summary>
		/// Payment name used as the key for cash in Payments_Types and in Rounds; card payments are
		/// stored under their own names, and cash always gets Form 0.
		/// </summary>
		public static string cashPayName = "Готівка";
		/// <summary>
		/// Every database access in this class goes through its SetChangesToDb and GetEntityFromDb,
		/// which hand a Database_Context to the lambda passed in.
		/// </summary>
		public SqlConnector db_connection;
		public XMLCreator xml_handler;
		public PrroCashRegisterSettings fr_settings;
		public Data.Device.Settings.CashRegisterSettings cr_settings; // без PrroCashRegisterSettings обертки
		private DFSconnector dfs_client;
		/// <summary>
		/// Full path of this register's database, used where a Database_Context is opened directly
		/// and passed to the synchronizer.
		/// </summary>
		public string pathToDb;
		private Timer timer;
		/// <summary>
		/// Filled by SetOrUpdateTaxesInDB; the constructor turns it into the TaxId-to-letter
		/// dictionary given to documentForPrintBuilder, so it must be set before that call.
		/// </summary>
		public List<Taxes_List> taxes_list;
		private BackupClient backupHandler;
		private global::pRRO.Sync.Synchronizer synchronizer;

		private Task pingTask;

		/// <summary>
		/// Set to 1 by PingTrigger while a chain of RunPingOnceAsync runs is active, and back to 0
		/// when the chain ends; all access goes through Interlocked so only one send cycle runs at
		/// a time.
		/// </summary>
		private int _pingIsRunning = 0;
		/// <summary>
		/// Set when an internal trigger arrives during a running cycle; RunPingOnceAsync reads and
		/// clears it in its finally block and starts one more run if it was 1.
		/// </summary>
		private int _pingPendingTrigger = 0;
		
		private static int timerPeriodForImmediately = 100;
		private static int timerPeriodTypicalPeriod = 5 * 60 * 1000; // 5 минут
		private static int timerPeriodAfterError = 60 * 1000; // 1 минута

		/// <summary>
		/// Set in OnStartRegister when the server reports the last signer as "from bd"; while true,
		/// CheckPrroRestriction refuses cheques, and only CloseSession sets it back to false.
		/// </summary>
		private bool needSessionClose = false;

		internal QueueHandler offlineQueuer;
		/// <summary>
		/// Shared state object: Online is required for any ping or send cycle, and setting Error
		/// anywhere in this class stops later pings until something else restores Online.
		/// </summary>
		private PrroState stateReference;
		public SignerWrap signerWrapper;
		public Printer printerHandler;
		public PrintTemplateCreator printTemplateCreator;
		private TaxConnectionWrapper taxWrapper;

		private TaxExceptionHandler exceptionHandler;
		private SignExceptionHandler signExceptionHandler;
		private Task pingGarantTask = null;
		public DateTime ignoreSignerErrorLine;
		/// <summary>
		/// One-shot override for the key-expires-within-24-hours check on shift opening;
		/// CheckPrroRestriction lets one opening through and then sets it back to false.
		/// </summary>
		public bool ignoreKeyRemainLimit;

		/// <summary>
		/// Класс стравиваивоного документа, отвечающий за формирование чека для печати
		/// </summary>
		public DocumentForPrintBuilder documentForPrintBuilder;

		/// <summary>
		/// Taken by DocumentQueueTransferCycle with a polling TryEnter so that, while another
		/// holder keeps it, cancellation can still end the wait.
		/// </summary>
		public object threadLock = new object();

		private Logger log;
		private bool keyIsOk;
		private bool pingIsPossible = false;
		private object pingLocker = new object();
		private Mutex pingMutex = new Mutex();
		/// <summary>
		/// One source whose token is shared by the ping loop, each send run, the queue transfer
		/// cycle and the synchronizer, so a single Cancel in StopPing stops all of them.
		/// </summary>
		CancellationTokenSource pingCancelTokenSource = new CancellationTokenSource();

		/// <summary>
		/// The same token as pingCancelTokenSource.Token, kept separately for
		/// DocumentQueueTransferCycle.
		/// </summary>
		CancellationToken cancelTransferQueueToken;


		#region Initilize/Destruct

		/// <summary>
		/// Создаёт базу устройства и все рабочие объекты; состояние сбрасывается в NotInitialized
		/// </summary>
		public DocumentHandler(ref PrroCashRegisterSettings frSettings, ref Data.Device.Settings.CashRegisterSettings crSettings, PrroState state) {
			// Order matters here: the database and its PRRO_Info and session rows must exist
			// before SetOrUpdateTaxesInDB, which reads the session, and taxes_list must be filled
			// before documentForPrintBuilder is built from it.
			fr_settings = frSettings;
			cr_settings = crSettings;
			stateReference = state;
			stateReference.ChangeState(Api.Data.Device.State.NotInitialized, "");
			log = Logger.GetLogger();

			object dbLocker = new object();
			db_connection = new SqlConnector(ref dbLocker);
			db_connection.InitilizeConection(fr_settings.FiscalNumber.Value);
			pathToDb = db_connection.dbFullPath;
			setPrroInfo(fr_settings.FiscalNumber.Value, fr_settings.TaxNumber.Value, cr_settings.DeviceId.ToString());
			// Ensures exactly one session row exists on a fresh database; everything else reads
			// the session with Sessions.FirstOrDefault() and dereferences it without a null check.
			db_connection.SetChangesToDb((Database_Context db) => {
				if (db.Sessions.FirstOrDefault() == null) {
					db.Sessions.Add(new Current_session { DeviceId = cr_settings.DeviceId.ToString() });
					db.SaveChanges();
				}
			});
			SetOrUpdateTaxesInDB();

			xml_handler = new XMLCreator(this);
			offlineQueuer = new QueueHandler(this);

			// Выбранный ключ - значение списка с IsDefault, его Name - индекс в keysInfo.json
			var selectedKey = fr_settings.ListKeys?.Values.FirstOrDefault(v => v.IsDefault);
			// The key is usable only if keysInfo.json was loaded, the default entry's Name parses
			// as an integer and that integer is below the list length. Example: Name "2" with
			// three entries selects keysInfos[2]; Name "3" or "abc" leaves keyIsOk false,
			// signerWrapper null and the cashier name null.
			int keyIndex = -1;
			keyIsOk = JsonConfigs.keysInfos != null && int.TryParse(selectedKey?.Name, out keyIndex) && keyIndex < JsonConfigs.keysInfos.Count;
			KeysInfo key = keyIsOk ? JsonConfigs.keysInfos[keyIndex] : null;
			if (keyIsOk) {
				signerWrapper = new SignerWrap(key.keyPath, key.passWord);
			}

			// Falls back to a built-in tax server address when the global configuration gives
			// none.
			dfs_client = new DFSconnector(global::pRRO.GlobalConfig.ConfigHandler.GetSettings().TaxServerUrl ?? "http://fs.tax.gov.ua:8609/fs/");
			taxWrapper = new TaxConnectionWrapper(dfs_client);
			exceptionHandler = new TaxExceptionHandler(this, stateReference);
			signExceptionHandler = new SignExceptionHandler(this);

			printerHandler = new Printer(fr_settings.ListPrinters.Values);
			printTemplateCreator = new PrintTemplateCreator(this);
			// The cashier name printed on documents comes from the selected key entry and is null
			// when no key was selected.
			documentForPrintBuilder = new DocumentForPrintBuilder(fr_settings.Restaurant.Value, fr_settings.Address.Value, key?.cashierName, fr_settings.FOP.Value, taxes_list.ToDictionary(t => t.TaxId, t => t.TaxLetter));

			backupHandler = new BackupClient(fr_settings.FiscalNumber.Value, db_connection);
			// The synchronizer gets the same cancellation token as the ping loop, so StopPing's
			// Cancel also stops it.
			synchronizer = new global::pRRO.Sync.Synchronizer(fr_settings.FiscalNumber.Value, pathToDb, pingCancelTokenSource.Token);
			cancelTransferQueueToken = pingCancelTokenSource.Token;
		}

		/// <summary>
		/// Эта функция описывает сценарии при начале регистрации чека пользователем
		/// </summary>
		public void OnStartRegister() {
			// Startup for register operation: validates the key against the one remembered in the
			// database, tidies legacy tables, asks the server for the register's status, starts
			// the ping loop and only then marks the state Online. Any key problem leaves the state
			// at Error.
			PluginContext.Log.Info($"OnStartRegister {fr_settings.FiscalNumber.Value}");
			// Without a usable key the register is left in Error and no ping is started;
			// CheckPrroRestriction will also refuse every fiscal operation.
			if (!keyIsOk) {
				PluginContext.Log.Info("Ключ не завантажено, пРРО вимкнено");
				stateReference.state = Api.Data.Device.State.Error;
				stateReference.statusMessage = "Ключ не завантажено";
				return;
			}

			try {
				CheckFirstStart(); // Проверка 

				// The key's public id and expiry date obtained here are compared against the
				// LastKeyInfo row below.
				SignResult signResult = signerWrapper.Initalize(); // Если подгрузка сертификата прошла успешно, заполним и их поля в FR - для отображения в настройках

				using (var db = new Database_Context(pathToDb)) {
					LastKeyInfo oldKeyInfo = db.LastKeyInfo.FirstOrDefault(); // если сертификат раньше подгружался у нас уже бинарник загружен
					// First start with a key: its id, expiry and path are stored so later starts
					// can detect a key change.
					if (oldKeyInfo == null) {
						db.LastKeyInfo.Add(new LastKeyInfo {
							ExpirationDate = signResult.keyInfo.expirationDate,
							KeyId = signResult.keyInfo.publicKeyId,
#pragma warning disable CS0618 // Тип или член устарел
							KeyPath = signResult.keyInfo.keyPath
#pragma warning restore CS0618 // Тип или член устарел
						});
						db.SaveChanges();
						oldKeyInfo = db.LastKeyInfo.FirstOrDefault(); // Проверим на повторяемость, вдруг пользователь сменил ключ, а мы к нему привыкли, и считаем что всё в порядке
					} else if (!string.Equals(oldKeyInfo.KeyId, signResult.keyInfo.publicKeyId)) {
						// A different key than last time is accepted only if no shift is open, and
						// the queue is either empty, starts with a Z report, or was built under a
						// key that has already expired.
						log.Warn("Ключі різні");
						log.Error($"Старий ключ {oldKeyInfo.KeyId}, новий ключ {signResult.keyInfo.publicKeyId}");

						// Documents already queued in the open shift were signed in a chain with
						// the old key, so switching keys here is refused.
						if (db.Sessions.FirstOrDefault().IsOpened) {
							throw new DeviceException("Змінено ключ при відкритій касі, поверніть старий ключ.");
						}

						// Example: queue head is a cheque and the old key expires next month, so
						// the change is refused; if the head is a Z report, or the old key has
						// already expired, the change is allowed.
						if (db.OfflineQueues.Count() != 0) {
							QueueElement firstQueueElement = db.OfflineQueues.FirstOrDefault();
							if (firstQueueElement?.Type != PacketFormat.fmtZReportDoc && oldKeyInfo.ExpirationDate > DateTime.Now) {
								throw new DeviceException("Змінено ключ при непереданих даних, поверніть старий ключ.");
							}
						}

						// The single LastKeyInfo row is replaced rather than edited, so Single()
						// throws if more than one row exists.
						LastKeyInfo upd = db.LastKeyInfo.Single();
						db.LastKeyInfo.Remove(upd);
						db.LastKeyInfo.Add(new LastKeyInfo {
							ExpirationDate = signResult.keyInfo.expirationDate,
							KeyId = signResult.keyInfo.publicKeyId,
#pragma warning disable CS0618 // Тип или член устарел
							KeyPath = signResult.keyInfo.keyPath
#pragma warning restore CS0618 // Тип или член устарел
							});
						db.SaveChanges();
					} else if (oldKeyInfo.ExpirationDate != signResult.keyInfo.expirationDate) {
						// Same key with a new expiry date, for example a renewed certificate: only
						// the date is refreshed, which the expiry checks in CheckPrroRestriction
						// rely on.
						oldKeyInfo.ExpirationDate = signResult.keyInfo.expirationDate;
						db.SaveChanges();
						log.Warn("Оновлено тривалість ключа в бд");
					} else {
						log.Warn("Ключ в базі і у налаштуваннях однакові");
					}
				}
			} catch (Exception e) { // Если ошибка пока не пропала все остальное не имеет смысла
				// Any key or database error here puts the register in Error with the message as
				// status and rethrows it as a DeviceException, so the later steps never run.
				log.Error($"Помилка ключа: {e.Message}");
				log.Error(e.StackTrace);
				stateReference.statusMessage = e.Message;
				stateReference.state = Api.Data.Device.State.Error;
				throw new DeviceException(e.Message, e);
			}

			// The MAC sync runs while the legacy Documents_queue table may still hold rows, then
			// the legacy queue is moved into OfflineQueues, and only afterwards are the legacy
			// tables dropped and old archive rows removed.
			CheckLastHashSumInDb(); // Проверка целостности нашей базы хеширования
			CheckOldQueueAndTransferToNewQueue();
			TrimOldDataFromDatabase();

			try {
				// Blocks the caller until the server status request completes; exceptions from the
				// request are logged and rethrown, so startup fails.
				var task = GetPrroInfoAsync();
				log.Info("rroInfoTask.Result");
				RequestTaxResult rroInfoRequest = task.Result;

				if (rroInfoRequest.isSucces) {
					RroInfoResponse rroInfo = rroInfoRequest.taxResponse.RroInfo;

					if (rroInfo != null) {
						PluginContext.Log.Info($"Online: {rroInfo.Online}");
						PluginContext.Log.Info($"Open shift: {rroInfo.OpenShift}");
						PluginContext.Log.Info($"Status RRO: {rroInfo.StatusRro}");
						log.Info($"Last signer: {rroInfo.LastSigner}");
						// This server answer sets needSessionClose, which blocks cheques until a Z
						// report is made.
						if (rroInfo.LastSigner == "from bd") {
							needSessionClose = true;
						}
					} else {
						PluginContext.Log.Info($"rroInfo null");
					}
				} else {
					log.Info("No RROInfo");
				}
			} catch (Exception e) {
				log.Error(e.Message);
				log.Error(e.StackTrace);
				throw;
			}

			PluginContext.Log.Info($"Initilize timer {fr_settings.FiscalNumber.Value}");
			// StartPing does nothing if the loop already exists, so a repeated OnStartRegister
			// does not start a second loop.
			StartPing();

			// The status text only says online or offline according to PRRO_Info.OfflineIsActive;
			// the device state itself is always set to Online here.
			stateReference.statusMessage = "Працює " + $"{(db_connection.GetEntityFromDb((Database_Context db) => db.PRRO_Info.First().OfflineIsActive) ? "офлайн" : "онлайн")}";
			stateReference.state = Api.Data.Device.State.Online; // Других режимов не существует
			PluginContext.Log.Info($"Done OnStartRegister {fr_settings.FiscalNumber.Value}");
		}

		#endregion

		#region Fiscal operations

		/// <summary>
		/// Возвращает состояние кассы с суммами из базы
		/// </summary>
		public CashRegisterResult getFiscalResult() {
			PluginContext.Log.Info("Return status with sum in register");
			// Builds the register status from the session row. Total income is CashSum + BankSum +
			// PayOut - PayIn, so cash movements are removed from the sales figure. Example: cash
			// 500, bank 300, pay-out 100, pay-in 200 gives 700. Without a session every figure is
			// 0.
			return db_connection.GetEntityFromDb((Database_Context db_context) => {
				Current_session session = db_context.Sessions.FirstOrDefault();
				var result = new CashRegisterResult(
					session == null ? 0m : session.CashSum,
					session == null ? 0m : session.CashSum + session.BankSum + session.PayOut - session.PayIn,
					session == null ? 0 : session.Number,
					fr_settings.FiscalNumber.Value,
					session == null ? 0 : db_context.PRRO_Info.FirstOrDefault().GeneralChequeNumber,
					session == null ? 0 : session.ChequeNumber,
					null,
					XMLCreator.getCurrentDateTime());
				result.Success = true;
				return result;
			});
		}

		/// <summary>
		/// Возвращает состояние кассы для чека, который уже был отправлен ранее
		/// </summary>
		public CashRegisterResult getFakeFiscalResultNew(ChequeTask chequeTask) {
			PluginContext.Log.Info($"Return fake status with sum in register {chequeTask.RoundSum.GetValueOrDefault()}");
			// Used when a cheque was already recorded earlier: it reports counters as if the
			// cheque had been accepted, without touching the database.
			return db_connection.GetEntityFromDb((Database_Context db_context) => {
				Current_session session = db_context.Sessions.FirstOrDefault();
				decimal cardSum = 0.00m;
				foreach (ChequePayment payment in chequeTask.CardPayments) {
					cardSum += payment.Sum;
				}

				// Rounding is counted only for front versions that use the newer rounding scheme;
				// older versions get 0.
				decimal roundSum = PrroPlugin.currentFrontVersion >= PrroPlugin.versionFromRoundNewScheme ? chequeTask.RoundSum.GetValueOrDefault() : 0m;
				// Cash part of the cheque. Example: ResultSum 100, RoundSum 0.5, card payments 40
				// gives 60.5; a refund subtracts it from the session cash instead of adding it.
				decimal cashSum = chequeTask.ResultSum + roundSum - cardSum;

				var result = new CashRegisterResult(
					chequeTask.IsRefund ? session.CashSum - cashSum : session.CashSum + cashSum,
					(chequeTask.IsRefund ? session.CashSum + session.BankSum - chequeTask.ResultSum + roundSum : session.CashSum + session.BankSum + chequeTask.ResultSum + roundSum) + session.PayOut - session.PayIn,
					session == null ? 0 : session.Number,
					fr_settings.FiscalNumber.Value,
					session == null ? 0 : db_context.PRRO_Info.FirstOrDefault().GeneralChequeNumber,
					session == null ? 0 : session.ChequeNumber,
					null,
					XMLCreator.getCurrentDateTime());
				// Both sums are cleared before returning, so callers get only the counters, fiscal
				// number and time, the same shape CreateCheque returns on the normal path.
				result.Success = true;
				result.CashSum = null;
				result.TotalIncomeSum = null;
				return result;
			});
		}

		/// <summary>
		/// Возвращает состояние кассы с учётом округления чека
		/// </summary>
		public CashRegisterResult getFiscalResultWithRound(ChequeTask chequeTask) {
			PluginContext.Log.Info("Return status with sum + round in register");
			return db_connection.GetEntityFromDb((Database_Context db_context) => {
				Current_session session = db_context.Sessions.FirstOrDefault();
				// A refund reverses the rounding sign. Example: session cash 200 and a refund with
				// RoundSum 0.3 gives 199.7. A null RoundSum makes both sums null because of lifted
				// nullable arithmetic.
				decimal? roundSum = chequeTask.IsRefund ? -chequeTask.RoundSum : chequeTask.RoundSum;

				decimal? cashSum = session != null ? session.CashSum + roundSum : 0m;
				decimal? totalIncomeSum = session != null ? session.CashSum + session.BankSum + roundSum + session.PayOut - session.PayIn : 0m;

				var result = new CashRegisterResult(
					cashSum,
					totalIncomeSum,
					session == null ? 0 : session.Number,
					fr_settings.FiscalNumber.Value,
					session == null ? 0 : db_context.PRRO_Info.FirstOrDefault().GeneralChequeNumber,
					session == null ? 0 : session.ChequeNumber,
					null,
					XMLCreator.getCurrentDateTime());
				result.Success = true;
				return result;
			});
		}

		public CashRegisterStatus getFiscalStatus() {
			// Fixed status that does not consult the database or the server.
			return new CashRegisterStatus { ExtendedStatus = "ФР працює", HaveRegisterDateTime = true };
		}

		/// <summary>
		/// Открытие смены
		/// </summary>
		public bool OpenSession(IViewManager viewManager) {
			bool openSuccess = false;
			// The view manager is passed so CheckPrroRestriction can show the key-expiry warning
			// and, when the key expires within 24 hours, block the opening.
			CheckPrroRestriction(OperationType.OpenSession, viewManager);
			db_connection.SetChangesToDb((Database_Context db_context) => {
				Current_session session = db_context.Sessions.FirstOrDefault();
				// Normal path: queue the shift-opening document first, then mark the session open,
				// all inside one database call.
				if (!session.IsOpened) {
					var dt = XMLCreator.getCurrentDateTime();
					var prevHash = GetPreviousHashFromDb();
					// The opening document is chained to the current local head (Last_MAC) and
					// always gets document number 0.
					QueueElement queueElement = new QueueElement(xml_handler.createRQ(XMLCreator.createOpenShiftV2_node, dt, prevHash), PacketFormat.fmtOpenShiftDoc) { Document_number = 0, PreviousHashSum = prevHash };
					offlineQueuer.AcceptDocumentToHandle(queueElement);
					PingTrigger();

					// Session.Number is incremented on every opening, so the Z report of this
					// shift carries the new number.
					session.IsOpened = true;
					session.Number++;
					session.OpenTime = DateTime.Now;
					// A non-zero cash balance left in the register becomes the start cash of the
					// new shift; a zero balance keeps the previous StartCashSum, which
					// CloseSession resets to 0.
					if (session.CashSum != 0) {
						session.StartCashSum = session.CashSum;
					}
					db_context.SaveChanges();
					openSuccess = true;
					return;
				}

				PluginContext.Log.Warn("Session is already opened");
				// Already open: the user may decline, which throws, or continue, which returns
				// false without queuing any document.
				if (!viewManager.ShowYesNoPopup("Увага", "Подальше відкриття зміни може принести проблеми, натисніть ні і зверніться в техпідтримку, продовжити?")) {
					PluginContext.Log.Warn("Session wasn`t opened");
					throw new DeviceException("Зміну не відкрито");
				}
				PluginContext.Log.Warn("Session was opened with error ignore");
				openSuccess = false;
			});
			return openSuccess;
		}

		/// <summary>
		/// Закрытие смены (Z-отчет)
		/// </summary>
		public CashRegisterResult CloseSession(IViewManager viewManager) {
			// Holding pingLocker keeps a Z report from interleaving with CreateCheque, which takes
			// the same lock.
			lock (pingLocker) {
				string fisc_offline_num = null;
				CheckPrroRestriction(OperationType.Zreport);
				var dt = XMLCreator.getCurrentDateTime();
				var prevHash = GetPreviousHashFromDb();
				// The Z-report XML is built before the counters are reset below, so it reflects
				// the shift being closed and is chained to the current Last_MAC.
				var xml = xml_handler.createRQ(xml_handler.createZ_node, dt, prevHash);

				try {
					db_connection.SetChangesToDb((Database_Context db_context) => {
						Current_session session = db_context.Sessions.First();
						// The queue returns the id used as this report's fiscal number, which is
						// printed, stored in the session and in Z_Reports.
						QueueElement queueElement = new QueueElement(xml, PacketFormat.fmtZReportDoc) { Document_number = session.Number, PreviousHashSum = prevHash };
						OperationResult operationResult = offlineQueuer.AcceptDocumentToHandle(queueElement);
						fisc_offline_num = operationResult.id;
						PingTrigger();
					});
				} catch (Exception e) {
					Logger.GetLogger().Error("Error forming z-report");
					Logger.GetLogger().Error(e.Message);
					Logger.GetLogger().Error(e.StackTrace);
					throw;
				}

				bool printed = false;
				// Retries printing until it succeeds or the user answers No; the report is already
				// queued either way, so a print failure never undoes it.
				do {
					var printer = printerHandler.GetPrinter();
					if (!PluginContext.Operations.Print(printer, printTemplateCreator.GetReportForPrint(ReportType.Zreport, fisc_offline_num), false)) {
						if (!viewManager.ShowYesNoPopup("Z-звіт зроблено під номером " + fisc_offline_num + ", але принтер для його друку не доступний", "Спробувати роздрукувати повторно?")) {
							printed = true;
						}
					} else {
						printed = true;
					}
				} while (!printed);

				// Rounding totals are per shift and are cleared once the report is printed.
				ClearRoundingTable();

				// Resets the session counters and sums but keeps CashSum, which becomes the next
				// shift's start cash when non-zero.
				db_connection.SetChangesToDb((Database_Context db_context) => {
					Current_session session = db_context.Sessions.FirstOrDefault();
					session.IsOpened = false;
					session.Last_cheque_id = fisc_offline_num;
					session.PayIn = 0;
					session.PayOut = 0;
					session.BankSum = 0;
					session.StartCashSum = 0;
					session.ChequeCount = 0;
					session.CancelChequeCount = 0;
					session.ChequeNumber = 0;
					session.ReturnedChequeCount = 0;

					Z_Reports zReport = new Z_Reports {
						CreatedDate = DateTime.Now,
						Number = session.Number,
						Report = xml,
						Fiscal_Id = fisc_offline_num
					};
					db_context.ZReports.Add(zReport);
					db_context.PRRO_Info.FirstOrDefault().LastDocumentDate = DateTime.Now;
					db_context.SaveChanges();

					// Per-shift payment-type and tax turnover totals are wiped with raw SQL after
					// the report is stored, so the next shift starts from empty tables.
					db_context.Database.ExecuteSqlCommand("DELETE FROM Payments_Types");
					db_context.Database.ExecuteSqlCommand("DELETE FROM Taxes_Circulation");
					db_context.SaveChanges();
				});

				CashRegisterResult result = null;
				try {
					result = getFiscalResult();
				} catch (Exception e) {
					viewManager.ShowErrorPopup("Біда" + e.Message);
					throw new DeviceException("Error close session");
				}

				// Closing the shift clears needSessionClose, which lets CheckPrroRestriction
				// accept cheques again.
				pingIsPossible = true;
				needSessionClose = false;
				return result;
			}
		}

		/// <summary>
		/// Ищет в базе уже отправленный чек (закрытый или отмены)
		/// </summary>
		public object GetCheckFromDb(ChequeTask chequeTask) {
			// Looks up by operation id first, then by the pair of order id and prepayment id; the
			// result is a Closed_cheques for sales or a Canceled_cheques for refunds, and the
			// caller must cast according to IsRefund.
			return db_connection.GetEntityFromDb((Database_Context db_context) => {
				object cheque = null;
				if (!chequeTask.IsRefund) {
					cheque = db_context.ClosedCheques.Find(chequeTask.Id.ToString());
					// The fallback catches a repeat of the same order and prepayment sent with a
					// new operation id.
					if (cheque == null) {
						string order = chequeTask.OrderId.ToString();
						string prepayments = GetPrepaymentFromCheque(chequeTask);
						cheque = db_context.ClosedCheques.FirstOrDefault(w => w.OrderId == order && w.PrepaymentsId == prepayments);
					}
				} else {
					cheque = db_context.CanceledCheques.Find(chequeTask.Id.ToString());
					if (cheque == null) {
						string order = chequeTask.OrderId.ToString();
						string prepayments = GetPrepaymentFromCheque(chequeTask);
						cheque = db_context.CanceledCheques.FirstOrDefault(w => w.OrderId == order && w.PrepaymentsId == prepayments);
					}
				}
				return cheque;
			});
		}

		/// <summary>
		/// Формирование и отправка чека продажи или возврата
		/// </summary>
		public CashRegisterResult CreateCheque(ChequeTask chequeTask, IViewManager viewManager) {
			// Whole cheque flow under pingLocker: checks, duplicate detection, counters, tax
			// defaults, refund linking, queuing, local totals, then printing. The document is
			// queued before the local totals are written, so a later failure leaves the document
			// queued.
			lock (pingLocker) {
				CheckPrroRestriction(OperationType.Cheque);
				PluginContext.Log.Info("No restriction");
				int currentChequeNumber = 0;

				// For a prepayment cheque only the first sale's TaxId is checked; an empty one
				// stops the cheque before any counter changes.
				if (GetPrepaymentFromCheque(chequeTask) != null && string.IsNullOrEmpty(chequeTask.Sales.First().TaxId)) {
					throw new DeviceException("Не встановлено податкову ставку для страви без податкової категорії");
				}

				PluginContext.Log.Info("Before GetCheckFromDb");
				// A cheque already stored is never sent twice; the user is told its fiscal id and
				// gets status figures built without sending.
				object existingCheque = GetCheckFromDb(chequeTask);
				PluginContext.Log.Info("After GetCheckFromDb");
				if (existingCheque != null) {
					PluginContext.Log.Info("Cheque with id " + chequeTask.OrderId.ToString() + " exist in db, order won`t sent");
					string existingFiscalId = chequeTask.IsRefund ? ((Canceled_cheques)existingCheque).Fiscal_id : ((Closed_cheques)existingCheque).Fiscal_id;
					viewManager.ShowErrorPopup("Такий чек уже існує в базі відправлених чеків з id: " + existingFiscalId + ", щоб уникнути дублювання, він не буде відправлений");
					return getFakeFiscalResultNew(chequeTask);
				}

				decimal cardSum = 0.00m;
				// Card payments that carry a register id are renamed to that register's configured
				// name, and that name becomes their key in Payments_Types and Rounds.
				if (chequeTask.CardPayments != null && chequeTask.CardPayments.Count() > 0) {
					cardSum = chequeTask.CardPayments.Sum(x => x.Sum);
					foreach (ChequePayment payment in chequeTask.CardPayments) {
						if (!string.IsNullOrEmpty(payment.PaymentRegisterId)) {
							payment.Name = PrroCashRegisterFactory.PaymentTypesRegisters.FirstOrDefault(p => p.Id == payment.PaymentRegisterId)?.Name ?? payment.Name;
						}
					}
				}

				// The cash part is ResultSum minus all card payments; if
				// DecimalExtension.HaveRounding reports rounding in it, the cheque is refused
				// before any counter changes.
				bool haveRounding = DecimalExtension.HaveRounding(chequeTask.ResultSum - cardSum);
				if (haveRounding) {
					throw new DeviceException("Увага, у замовленні присутні копійки при оплаті готівкою! Перевірте плагін заокруглення");
				}

				// A missing RoundSum becomes 0 so later sums, comparisons and RoundsWrite work
				// with a value.
				if (!chequeTask.RoundSum.HasValue) {
					chequeTask.RoundSum = 0.00m;
				}

				var dt = XMLCreator.getCurrentDateTime();
				var prevHash = GetPreviousHashFromDb();
				PluginContext.Log.Info("Create Cheque Xml");

				// Counters are incremented before the document is built; currentChequeNumber is
				// the session number after the increment and becomes the document number. A
				// declined refund below decrements both back.
				db_connection.SetChangesToDb((Database_Context db_context) => {
					PrroInfo prroInfo = db_context.PRRO_Info.FirstOrDefault();
					prroInfo.GeneralChequeNumber++;
					Current_session session = db_context.Sessions.FirstOrDefault();
					session.ChequeNumber++;
					currentChequeNumber = db_context.Sessions.FirstOrDefault().ChequeNumber;
					db_context.SaveChanges();

					// Налог по умолчанию для блюд без налоговой категории
					Taxes_List defaultTaxFromList = null;
					// Default tax for sales without a tax category: DefaultTax must be set and
					// non-zero, and not above the highest TaxId other than 100. Example: taxes 1,
					// 2, 3 and 100 with DefaultTax 5 or 100 gives no default; DefaultTax 2 fills
					// every empty TaxId with "2".
					if (fr_settings.DefaultTax.Value.HasValue && fr_settings.DefaultTax.Value != 0) {
						int maxTaxId = db_context.TaxesList.Where(x => x.TaxId != 100).OrderByDescending(x => x.TaxId).FirstOrDefault().TaxId;
						if (fr_settings.DefaultTax.Value > maxTaxId) {
							defaultTaxFromList = null;
						} else {
							defaultTaxFromList = db_context.TaxesList.First(i => i.TaxId == fr_settings.DefaultTax.Value);
						}
					}

					if (defaultTaxFromList != null) {
						foreach (ChequeSale sale in chequeTask.Sales) {
							if (sale.TaxId == null || string.Equals(sale.TaxId, "")) {
								sale.TaxId = defaultTaxFromList.TaxId.ToString();
							}
						}
					}
				});

				// Excise stamps are processed, and sale replacement applied when active, before
				// the XML is built, so both can change the sales that go into it.
				ExciseStampProcessing.ExciseStampProcessor.ProccessExciseStumps(chequeTask, fr_settings.FiscalNumber.Value);
				bool saleReplacementIsWorking = ExciseStampProcessing.SaleReplacement.IsWorkNow(fr_settings.FiscalNumber.Value);
				string replacementTax = ExciseStampProcessing.SaleReplacement.GetDefaultTax(fr_settings.FiscalNumber.Value);
				if (saleReplacementIsWorking) {
					ExciseStampProcessing.SaleReplacement.ReplaceSales(chequeTask, replacementTax);
				}

				string cancel_id = null;
				bool toQueue = false;
				// A refund is linked to the sale cheque with the same order and prepayment id:
				// that cheque is marked canceled and its fiscal id becomes the refund's CancelId.
				if (chequeTask.IsRefund) {
					db_connection.SetChangesToDb((Database_Context db_context) => {
						string order = chequeTask.OrderId.ToString();
						string prepay = GetPrepaymentFromCheque(chequeTask);
						Closed_cheques closedCheque = db_context.ClosedCheques.FirstOrDefault(ch => ch.OrderId == order && ch.PrepaymentsId == prepay);
						db_context.SaveChanges();
						if (closedCheque != null) {
							cancel_id = closedCheque.Fiscal_id;
							closedCheque.IsCanceled = true;
							db_context.SaveChanges();
							return;
						}

						// No matching sale: the user may still send the refund with an empty
						// CancelId, or decline, which restores both counters and throws.
						if (!viewManager.ShowYesNoPopup("Зверніть увагу!", "Такого чеку не знайдено серед закритих у базі даних, все одно відправити у ДФС такий чек відміни?")) {
							db_context.PRRO_Info.First().GeneralChequeNumber--;
							db_context.Sessions.First().ChequeNumber--;
							db_context.SaveChanges();
							throw new DeviceException("Операцію відмінено");
						}
					});
				}

				// The cheque XML is chained to the Last_MAC read earlier, before the counters
				// changed.
				string xml = xml_handler.createRQ_Check(xml_handler.createCheque_node, chequeTask, dt, prevHash);
				// The id returned by the queue is the fiscal number printed on the cheque and
				// stored with it.
				OperationResult operationResult = offlineQueuer.AcceptDocumentToHandle(new QueueElement(xml, PacketFormat.fmtCheckDoc) {
					Document_number = currentChequeNumber,
					CancelId = cancel_id ?? "",
					PreviousHashSum = prevHash
				});
				string fisc_num = operationResult.id;

				// Local bookkeeping after queuing: the cheque record, payment-type and session
				// sums, tax turnover, rounding totals and last document dates.
				try {
					if (!chequeTask.IsRefund) {
						db_connection.SetChangesToDb((Database_Context db_context) => {
							PluginContext.Log.Info("Create closed cheque in db");
							// The stored record keeps the operation id, order id and prepayment
							// id, which GetCheckFromDb uses to detect duplicates.
							Closed_cheques closedCheque = new Closed_cheques();
							closedCheque.OperationId = chequeTask.Id.ToString();
							closedCheque.Xml = xml;
							closedCheque.OrderId = chequeTask.OrderId.ToString();
							closedCheque.Cheque_number = chequeTask.OrderNumber;
							closedCheque.Fiscal_id = fisc_num;
							closedCheque.Queued = toQueue;
							closedCheque.PrepaymentsId = GetPrepaymentFromCheque(chequeTask);
							closedCheque.CreatedDate = DateTime.Now;
							db_context.ClosedCheques.Add(closedCheque);
							db_context.SaveChanges();

							decimal paidByCard = 0.00m;
							if (chequeTask.CardPayments.Count() > 0) {
								foreach (ChequePayment payment in chequeTask.CardPayments) {
									paidByCard += payment.Sum;
									// A new card payment name gets the next Form number. Example:
									// existing Forms 0 and 1 give 2; an empty table gives 1. Cash
									// always uses Form 0.
									DbSet<Payments_Types> paymentsTypes = db_context.PaymentsTypes;
									Payments_Types paymentType = paymentsTypes.Find(payment.Name);
									if (paymentType == null) {
										int form = 1;
										if (paymentsTypes.Count() >= 1) {
											form = paymentsTypes.Max(x => x.Form) + 1;
										}
										paymentsTypes.Add(new Payments_Types { Name = payment.Name, Form = form, SumIn = payment.Sum });
									} else {
										paymentType.SumIn += payment.Sum;
									}
									db_context.SaveChanges();
								}
								db_context.Sessions.FirstOrDefault().BankSum += paidByCard;
								db_context.SaveChanges();
							}

							// Cash is counted as ResultSum minus the card total, passed through
							// DecimalExtension.SumWithOutRounding, and added to both the cash
							// payment type and the session CashSum.
							if (chequeTask.CashPayment != 0) {
								DbSet<Payments_Types> paymentsTypes = db_context.PaymentsTypes;
								Payments_Types cashPaymentType = paymentsTypes.Find(cashPayName);
								if (cashPaymentType == null) {
									paymentsTypes.Add(new Payments_Types { Name = cashPayName, Form = 0, SumIn = DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard) });
									db_context.SaveChanges();
								} else {
									cashPaymentType.SumIn += DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard);
									db_context.SaveChanges();
								}
								db_context.Sessions.FirstOrDefault().CashSum += DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard);
								db_context.SaveChanges();
							}

							Current_session session = db_context.Sessions.FirstOrDefault();
							session.ChequeCount++;
							session.Last_cheque_id = fisc_num;
							db_context.SaveChanges();
						});
					}

					// Refund bookkeeping mirrors the sale path but writes SumOut, subtracts from
					// BankSum and CashSum, and counts both CancelChequeCount and
					// ReturnedChequeCount.
					if (chequeTask.IsRefund) {
						db_connection.SetChangesToDb((Database_Context db_context) => {
							PluginContext.Log.Info("Create cancel cheque in db");
							Canceled_cheques canceledCheque = new Canceled_cheques();
							canceledCheque.OperationId = chequeTask.Id.ToString();
							canceledCheque.Xml = xml;
							canceledCheque.OrderId = chequeTask.OrderId.ToString();
							canceledCheque.Cheque_number = chequeTask.OrderNumber;
							canceledCheque.Fiscal_id = fisc_num;
							canceledCheque.Queued = toQueue;
							canceledCheque.PrepaymentsId = GetPrepaymentFromCheque(chequeTask);
							canceledCheque.CreatedDate = DateTime.Now;
							db_context.CanceledCheques.Add(canceledCheque);

							Current_session session = db_context.Sessions.FirstOrDefault();
							session.CancelChequeCount++;
							db_context.SaveChanges();

							decimal paidByCard = 0.00m;
							if (chequeTask.CardPayments.Count() > 0) {
								foreach (ChequePayment payment in chequeTask.CardPayments) {
									paidByCard += payment.Sum;
									DbSet<Payments_Types> paymentsTypes = db_context.PaymentsTypes;
									Payments_Types paymentType = paymentsTypes.Find(payment.Name);
									if (paymentType == null) {
										int form = 1;
										if (paymentsTypes.Count() >= 1) {
											form = paymentsTypes.Max(x => x.Form) + 1;
										}
										paymentsTypes.Add(new Payments_Types { Name = payment.Name, Form = form, SumOut = payment.Sum });
									} else {
										paymentType.SumOut += payment.Sum;
									}
									db_context.SaveChanges();
								}
								// Card refunds lower the session bank total by the sum of all card
								// payments on the cheque.
								db_context.Sessions.FirstOrDefault().BankSum -= paidByCard;
								db_context.SaveChanges();
							}

							if (chequeTask.CashPayment != 0) {
								DbSet<Payments_Types> paymentsTypes = db_context.PaymentsTypes;
								Payments_Types cashPaymentType = paymentsTypes.Find(cashPayName);
								if (cashPaymentType == null) {
									paymentsTypes.Add(new Payments_Types { Name = cashPayName, Form = 0, SumOut = DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard) });
								} else {
									cashPaymentType.SumOut += DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard);
								}
								db_context.SaveChanges();
								db_context.Sessions.FirstOrDefault().CashSum -= DecimalExtension.SumWithOutRounding(chequeTask.ResultSum - paidByCard);
								db_context.SaveChanges();
							}

							db_context.Sessions.FirstOrDefault().ReturnedChequeCount++;
							db_context.SaveChanges();
						});
					}

					// Tax turnover is recorded per sale, then rounding; both read the sales and
					// RoundSum as changed above.
					taxWriter(chequeTask);
					RoundsWrite(chequeTask);

					db_connection.SetChangesToDb((Database_Context db_context) => {
						PluginContext.Log.Info("Write properties in db");
						PrroInfo prroInfo = db_context.PRRO_Info.FirstOrDefault();
						prroInfo.LastDocumentDate = DateTime.Now;
						prroInfo.LastChequeDate = DateTime.Now;
						db_context.SaveChanges();
					});
				} catch (SQLiteException e) {
					PluginContext.Log.Warn(e.Message);
					throw new SQLiteException("Проблема з доступом до SQLite");
				}

				// Triggered once bookkeeping is written; if a send cycle is already running, this
				// trigger is dropped, but that cycle keeps sending while the queue is non-empty.
				PingTrigger();
				PluginContext.Log.Info("Print document");

				// A print failure after queuing only produces a popup with the fiscal number; the
				// cheque is not rolled back.
				bool printed = false;
				try {
					do {
						var printer = printerHandler.GetPrinter();
						var document = printTemplateCreator.GetCheckForPrint(in chequeTask, fisc_num, true, operationResult.hashSum);
						if (!PluginContext.Operations.Print(printer, document, false)) {
							if (!viewManager.ShowYesNoPopup("Чек закрито під номером " + fisc_num + ", але принтер для його друку не доступний", "Спробувати роздрукувати повторно?")) {
								printed = true;
							}
						} else {
							printed = true;
						}
					} while (!printed);
				} catch (Exception e) {
					viewManager.ShowErrorPopup("Чек закрито але сталась помилка під-час друку квитанції, фіскальний номер чеку " + fisc_num);
					PluginContext.Log.Warn(e.Message);
				}

				// The sums are cleared, so callers get only counters, fiscal number and time.
				CashRegisterResult result = getFiscalResult();
				result.CashSum = null;
				result.TotalIncomeSum = null;
				return result;
			}
		}

		/// <summary>
		/// Служебное внесение / изъятие наличных
		/// </summary>
		public void PayIO(decimal sum, PayType operation_type) {
			// Cash in or out: checks, session cheque counter, queued document, session sums, then
			// one print attempt. Unlike cheques, the general cheque counter is not incremented.
			CheckPrroRestriction(OperationType.PayIO);
			int currentChequeNumber = 0;
			db_connection.SetChangesToDb((Database_Context db_context) => {
				// A pay-out may empty the register but not overdraw it. Example: cash 100 with
				// pay-out 150 throws; pay-out 100 is allowed because 0 is not below 0.
				if (operation_type == PayType.PayOut && db_context.Sessions.FirstOrDefault().CashSum - sum < 0) {
					PluginContext.Log.Warn($"Too little cash in cashregister ({db_context.Sessions.FirstOrDefault().CashSum}) for payout in sum: {sum}");
					throw new DeviceException("У касі недостатньо коштів");
				}

				// Cash movements are only allowed in an open shift; this check comes after the
				// balance check, so a closed shift with too little cash reports the balance error.
				if (!db_context.Sessions.FirstOrDefault().IsOpened) {
					PluginContext.Log.Warn("Session closed");
					throw new Exception("Зміна зараз закрита, внесення вилучення не допукаються");
				}

				Current_session session = db_context.Sessions.FirstOrDefault();
				// The document number is the session cheque counter after the increment.
				session.ChequeNumber++;
				db_context.SaveChanges();
				currentChequeNumber = db_context.Sessions.FirstOrDefault().ChequeNumber;
			});

			var dt = XMLCreator.getCurrentDateTime();
			string xml = null;
			var prevHash = GetPreviousHashFromDb();
			// The XML builder is chosen by operation type; the packet format below is chosen the
			// same way.
			if (operation_type == PayType.PayIn) {
				xml = xml_handler.createRQ_PayIO(XMLCreator.createPayIn_node, sum, dt, prevHash);
			} else if (operation_type == PayType.PayOut) {
				xml = xml_handler.createRQ_PayIO(XMLCreator.createPayOut_node, sum, dt, prevHash);
			}

			QueueElement queueElement = new QueueElement(xml, operation_type == PayType.PayIn ? PacketFormat.fmtPayInDoc : PacketFormat.fmtPayOutDoc) {
				Document_number = currentChequeNumber,
				PreviousHashSum = prevHash
			};
			// The queue's returned id is printed as the document's fiscal id.
			string fiscalId = offlineQueuer.AcceptDocumentToHandle(queueElement).id;
			PingTrigger();

			// Pay-in raises CashSum and PayIn; pay-out lowers CashSum and raises PayOut.
			// getFiscalResult uses both to remove cash movements from total income.
			db_connection.SetChangesToDb((Database_Context db_context) => {
				if (operation_type == PayType.PayIn) {
					db_context.Sessions.FirstOrDefault().CashSum += sum;
					db_context.Sessions.FirstOrDefault().PayIn += sum;
				} else if (operation_type == PayType.PayOut) {
					db_context.Sessions.FirstOrDefault().CashSum -= sum;
					db_context.Sessions.FirstOrDefault().PayOut += sum;
				}
				db_context.SaveChanges();
			});

			// Printed once; a failed print is not retried.
			var printer = printerHandler.GetPrinter();
			PluginContext.Operations.Print(printer, printTemplateCreator.GetPayIOForPrint(operation_type, sum, fiscalId), false);
		}

		/// <summary>
		/// X-отчет
		/// </summary>
		public CashRegisterResult Xreport() {
			// Prints the X report and returns the current status; nothing is queued or sent.
			var printer = printerHandler.GetPrinter();
			PluginContext.Operations.Print(printer, printTemplateCreator.GetReportForPrint(ReportType.Xreport, null), false);
			return getFiscalResult();
		}

		#endregion


		/// <summary>
		/// Метод IObserver, передаёт новое состояние драйвера.
		/// </summary>
		public void UpdateState(State _state, string status_message) {
			// IObserver callback that forwards the new state and message to the shared PrroState.
			stateReference.ChangeState(_state, status_message);
		}

		public void SetStateObject(PrroState _state) {
		}

		/// <summary>
		/// Включает или выключает игнорирование ограничения времени работы в офлайне
		/// </summary>
		public void SetOfflineTimeRestriction(bool value) {
			// IgnoreOfflineTime disables the 36-hour offline limit in CheckPrroRestriction;
			// DocumentQueueTransferCycle resets it to false once the queue has been fully sent.
			db_connection.SetChangesToDb((Database_Context db) => {
				db.PRRO_Info.FirstOrDefault().IgnoreOfflineTime = value;
				db.SaveChanges();
				log.Info($"Enable ignore offline time limit = {value}");
			});
		}

		/// <summary>
		/// Чтение последнего документа из ответа ДФС
		/// </summary>
		public string ReadLastDocumentFromTaxAnswer() {
			// Blocks until the server returns its last document, then returns the signed content
			// decoded as UTF-8 text.
			RequestTaxResult serverLastCheckResult = GetLastCheckFromTaxServerAsync().Result;
			var response = serverLastCheckResult.taxResponse;
			// The server answer is a signature container; the document bytes are extracted from it
			// before decoding.
			var bytesFromServerCheckSign = signerWrapper.GetDataFromSign(response.signData);
			string lastDocXmlFromTaxServer = Encoding.UTF8.GetString(bytesFromServerCheckSign);
			log.Info("Останній документ на сервері: " + lastDocXmlFromTaxServer);
			// The hash of those bytes is what the next local document must carry as its previous
			// hash.
			string lastHashtax= DFSconnector.getHash(bytesFromServerCheckSign);
			log.Info("Last hash in tax server: " + lastHashtax);
			return lastDocXmlFromTaxServer;
		}

		/// <summary>
		/// Изменение формирования времени в XML циклически увеличением время на 1 секунду
		/// </summary>
		public void CycleChangeFormationTimeInXml(DateTime lastChkDateInServer) {
			// Rewrites the formation time of each queued document to one second after the server's
			// last document, counting up. Example: server time 12:00:00 and three queued documents
			// give 12:00:01, 12:00:02 and 12:00:03.
			int elementNumber = 1;
			log.Info("Циклічна зміна дат формування XML");
			db_connection.SetChangesToDb((Database_Context db) => {
				foreach (var element in db.OfflineQueues) {
					
					// Only the XML text changes here; PreviousHashSum and Hash_sum are left as
					// they were.
					element.Xml = XMLCreator.SetXmlFormationTime(element.Xml,
															XMLCreator.getDateTimeStringTS(lastChkDateInServer.AddSeconds(
															elementNumber)));
					elementNumber++;
				}
				db.SaveChanges();
				log.Info($"Циклічна зміна дат формування XML завершена. Змінено {elementNumber}");
			});
		}

		/// <summary>
		/// Получить чеки из базы по дате
		/// </summary>
		public List<Closed_cheques> GetChequesByDate(DateTime dateTime) {
			return db_connection.GetEntityFromDb((Database_Context db) => {
				// Searches a one-minute window: the time is truncated to the minute and both ends
				// are inclusive. Example: 14:35:42 searches from 14:35:00 through 14:36:00.
				var dateTimeStart = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0);
				var toDateTime = dateTimeStart.AddMinutes(1);
				var result = db.ClosedCheques.Where(x => x.CreatedDate >= dateTimeStart && x.CreatedDate <= toDateTime).ToList();
				Logger.GetLogger().Info($"Знайдено: " +
					$"{String.Join("\r\n",result.Select(x=>x.Xml))}");
				return result;
			});
		}

		/// <summary>
		/// Получить чеки из базы за период
		/// </summary>
		public List<Closed_cheques> GetChequesByPeriod(DateTime dateFrom, DateTime dateTo) {
			return db_connection.GetEntityFromDb((Database_Context db) => {
				// Both bounds are inclusive, and the XML of every match is written to the log.
				var result = db.ClosedCheques.Where(x => x.CreatedDate >= dateFrom && x.CreatedDate <= dateTo).ToList();
				Logger.GetLogger().Info($"Знайдено: " +
					$"{String.Join("\r\n", result.Select(x => x.Xml))}");
				return result;
			});
		}

		/// <summary>
		/// Удаление неприемлемых символов из XML документов в очереди
		/// </summary>
		public void CycleChangeBadSymbolsInXml() {
			int elementNumber = 0;
			log.Info("Циклічна зміна неприйнятних символів у XML");
			db_connection.SetChangesToDb((Database_Context db) => {
				foreach (var element in db.OfflineQueues) {
					// Removes numeric character references made of "&#5", four more digits and a
					// semicolon, such as "&#51234;"; only documents containing "&#5" are changed
					// and counted.
					if (element.Xml.Contains("&#5"))
					{
						element.Xml = System.Text.RegularExpressions.Regex.Replace( element.Xml,"&#5\\d\\d\\d\\d;","");
						elementNumber++;
					}
				}
				db.SaveChanges();
				log.Info($"Циклічна зміна неприйнятних символів XML завершена. Змінено {elementNumber}");
			});
		}

		#region Ping

		/// <summary>
		/// Цикл пинга DFS сервера
		/// </summary>
		public void StartPing()
		{
			// Idempotent: only one ping loop task is ever kept, even across repeated starts.
			if (this.pingTask != null)
				return;

			this.pingTask = RunPingAsync(this.pingCancelTokenSource.Token);
		}

		/// <summary>
		/// Останавливает пинг при закрытии
		/// </summary>
		public void StopPing()
		{
			// Cancels the shared token first, so the loop, the send cycle and the synchronizer all
			// stop, then waits for the running send and the loop.
			this.pingCancelTokenSource?.Cancel();

			// Exceptions inside a send run are already caught in RunPingOnceAsync, so this wait
			// only blocks until the run finishes.
			this.pingGarantTask?.GetAwaiter().GetResult();
			// Cancelling the loop's token-aware delay throws a TaskCanceledException, which
			// derives from OperationCanceledException and is swallowed here.
			try { this.pingTask?.GetAwaiter().GetResult(); } catch (OperationCanceledException) { } // the loop ends in its cancelled 2-minute delay
		}

		/// <summary>
		/// Основной цикл пинга
		/// </summary>
		private async Task RunPingAsync(CancellationToken token)
		{
			// The first three-second delay ignores the token, so a StopPing during it waits for
			// the delay to end.
			await Task.Delay(3000);
			while (!token.IsCancellationRequested)
			{
				PingTrigger();
				// One trigger every two minutes; cancelling the token ends this delay with an
				// exception, which ends the loop.
				await Task.Delay(TimeSpan.FromMinutes(2), token);
			}
		}

		/// <summary>
		/// Триггер для цикла пинга
		/// </summary>
		public void PingTrigger(bool internalCall = false)
		{
			// The first caller flips the flag from 0 to 1 and starts a run; concurrent callers see
			// 1 and do not start another.
			if (Interlocked.CompareExchange(ref _pingIsRunning, 1, 0) == 0)
			{
				pingGarantTask = RunPingOnceAsync();
			}
			else
			{
				// During a run only internal triggers are remembered, as a single pending flag;
				// external triggers are dropped because the running cycle already sends until the
				// queue is empty.
				if(internalCall)
					Interlocked.Exchange(ref _pingPendingTrigger, 1);
			}
		}

		/// <summary>
		/// Обработка входящего триггера для цикла
		/// </summary>
		private async Task RunPingOnceAsync()
		{
			try
			{
				// Every exception is logged here, so a failed run never leaves the running flag
				// stuck at 1.
				await CheckPingAndTrySendAsync(pingCancelTokenSource.Token);
			}
			catch (Exception e)
			{
				log.Info($"Exception in CheckPingAndTrySendAsync {fr_settings.FiscalNumber.Value}: {e}");
			}
			finally
			{
				// A pending internal trigger starts the next run directly, keeping the running
				// flag at 1 so no outside trigger slips in between.
				if (Interlocked.Exchange(ref _pingPendingTrigger, 0) == 1)
				{
					log.Info($"Triggered re RunPingOnceAsync");
					pingGarantTask = RunPingOnceAsync();
				}
				else
				{
					// No pending trigger: the chain ends and the next PingTrigger may start a new
					// one.
					Interlocked.Exchange(ref _pingIsRunning, 0);
				}
			}
		}

		/// <summary>
		/// РЕАЛИЗАЦИЯ МЕТОДА ПИНГА и заполнения очереди
		/// </summary>
		public async Task CheckPingAndTrySendAsync(CancellationToken token)
		{
			try
			{
				log.Info($"Ping to DFS server {fr_settings.FiscalNumber.Value}");
				// Only an Online register pings; after any error has set another state, the loop
				// keeps firing but does nothing.
				if (stateReference.state != Api.Data.Device.State.Online)
				{
					log.Info($"Ping {fr_settings.FiscalNumber.Value} canceled: {stateReference.state} {stateReference.statusMessage}");
					return;
				}

				// Повторный пинг, если сервер просит повторить запрос
				RequestTaxResult pingResponse = null;
				// Retries while the server asks for a repeat: with the counter starting at 4 and
				// continuing while it is at least 0, at most five pings are sent. A failure that
				// is not a repeat request ends the run, and a critical one sets Error.
				var tryPingCount = 4;
				do
				{
					pingResponse = await PingAsync();
					tryPingCount--;
					if (!pingResponse.needSecondRequest && !pingResponse.isSucces)
					{
						if (pingResponse.taxResponse != null)
							log.Info(pingResponse.taxResponse.errorMessage);

						if (pingResponse.isCritical)
							stateReference.state = Api.Data.Device.State.Error;

						log.Info($"Пінг {fr_settings.FiscalNumber.Value} пройдено не успішно");
						return;
					}
				} while (pingResponse.needSecondRequest && tryPingCount >= 0);


				// Если ответ от сервера на пинг - success, то обрабатываем очередь
				if (pingResponse.isSucces)
				{
					// These two reads are only used for the log output further down.
					var queueSize = db_connection.GetEntityFromDb(db => db.OfflineQueues.Count());
					var prroIsOffline = db_connection.GetEntityFromDb(db => db.PRRO_Info.First().OfflineIsActive);
					bool queueIsPassed = false;

					// With an empty queue, realigns the local chain head to what the server last
					// accepted before any new document is built.
					CheckPreviousHashInDb();

					log.Info($"Запускаємо цикл перевірки черги документів {fr_settings.FiscalNumber.Value}");
					// Sends the queue; true means it emptied without error and was not cancelled.
					queueIsPassed = await DocumentQueueTransferCycle(cancelTransferQueueToken);

					bool noOfflineIdsRequestInQueue = db_connection.GetEntityFromDb(db => db.OfflineQueues.FirstOrDefault(q => q.Type == PacketFormat.fmtOfflineIdRetailRQ) == null);
					// Online with fewer than 500 offline ids after a full send: a request for new
					// ids is queued and an internal trigger makes the next run send it.
					if (queueIsPassed && !db_connection.GetEntityFromDb(db => db.PRRO_Info.First().OfflineIsActive)) {
						if (db_connection.GetEntityFromDb((Database_Context db) => db.OfflineIds.Count() < 500)) {
							CreateGetOfflineIdsInQueue();
							PingTrigger(true);
							return;
						}
					}

					// Documents queued during the cycle, such as a to-online document, get another
					// run through an internal trigger.
					if (queueIsPassed) {
						if (db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count() != 0)) {
							log.Info($"{fr_settings.FiscalNumber.Value} Triggered re-ping");
							PingTrigger(true);
						}
					}
				}
				else
				{
					// Reached when the server still asked for a repeat after the last attempt.
					log.Info($"Ping {fr_settings.FiscalNumber.Value} not success {pingResponse.resultType}, skip queue check");
				}
			}
			catch (Exception e)
			{
				log.Warn($"FN {fr_settings.FiscalNumber.Value} {e.Message} ");
				log.Warn($"{e.StackTrace}");
				if (e.InnerException != null)
				{
					log.Warn($"InnerException {fr_settings.FiscalNumber.Value}: {e.InnerException.Message}");
					log.Warn($"{e.InnerException.StackTrace ?? String.Empty}");
				}
				// An unexpected exception sets Error, which disables all later pings until the
				// state is reset elsewhere.
				stateReference.state = Api.Data.Device.State.Error;
				stateReference.statusMessage = e.Message;
			}
		}

		#endregion

		#region DB actions

		/// <summary>
		/// Получение информации о последнем документе в локальной базе
		/// </summary>
		public string GetPreviousHashFromDb() {
			// Hash of the last document built locally; new documents are chained to it.
			return db_connection.GetEntityFromDb((Database_Context db) => db.Sessions.FirstOrDefault().Last_MAC);
		}
		/// <summary>
		/// Получение информации о последнем документе в локальной базе
		/// </summary>
		public string GetPreviousHashFromDbForPing() {
			// Hash of the last document the server accepted, written by
			// SendDocumentFromQueueAsync; pings are chained to this value instead of the local
			// head.
			return db_connection.GetEntityFromDb((Database_Context db) => db.PRRO_Info.First().LastMacBeforeOffline);
		}

		/// <summary>
		/// Заполняет db_connection.Database_Context.PRRO_Info при запуске драйвера, обновляет iikoID, если оно поменялось
		/// </summary>
		public void setPrroInfo(string FN, string TN, string iikoID) {
			// Creates the single PRRO_Info row on the first start, stamping the first start and
			// last document dates; later starts only refresh the tax number and device id and
			// never change the stored fiscal number.
			db_connection.SetChangesToDb((Database_Context db) => {
				PrroInfo db_info = null;
				if (db.PRRO_Info.FirstOrDefault() == null) {
					db_info = new PrroInfo();
					db_info.FN = FN;
					db_info.TN = TN;
					db_info.ID = iikoID;
					db_info.LastDocumentDate = DateTime.Now;
					db_info.FirstStartDate = DateTime.Now;
					db.PRRO_Info.Add(db_info);
				} else {
					db_info = db.PRRO_Info.FirstOrDefault();
 					db_info.TN = TN;
					db_info.ID = iikoID;
				}
				db.SaveChanges();
			});
		}

		/// <summary>
		/// Если смена открыта - берем текущий список налогов из базы
		/// Если закрыта - добавляем новые налоги и обновляем изменившиеся
		/// </summary>
 		public void SetOrUpdateTaxesInDB() {
			// Rebuilds taxes_list. With an open shift the stored rates are kept as they are, so
			// every document of the shift is built with the same rates; with a closed shift the
			// configured taxes are inserted or updated first.
			db_connection.SetChangesToDb((Database_Context db) => {
				taxes_list = new List<Taxes_List>();

				// Dereferences the session row, so the constructor's session creation must run
				// first.
				if (db.Sessions.FirstOrDefault().IsOpened) {
					//Если смена открыта берем текущий список для формирования xml

					taxes_list = db.TaxesList.ToList();
					PluginContext.Log.Info("No set or update taxes, session opened");
					return;
				}
				else {
					//Если смена закрыта, обновляем список и берем его
					PluginContext.Log.Info("Set or update taxes");
					// Taxes stored in the database but missing from the configuration stay in the
					// table but are left out of taxes_list.
					var dbTaxesList = db.TaxesList;
					foreach (var tax in JsonConfigs.tax_array) {

						// The configured tax id is converted to Int16 for the key lookup.
						var dbTax = dbTaxesList.Find(Convert.ToInt16(tax.taxId));

						// Inclusion is stored inverted: isIncluded true is stored as 0 and false
						// as 1.
						if (dbTax == null) {
							// Не существует в бд - добавляем с датой
							var newTax = new Taxes_List {
								BasicTaxPercent = tax.basicTax,
								AdditionalFeePercent = tax.additionalFee,
								Inclusion = tax.isIncluded ? 0 : 1,
								TaxId = Convert.ToInt16(tax.taxId),
								TaxAlgorithm = Convert.ToInt16(tax.taxAlgorithm),
								TaxName = tax.taxName,
								CreatedDate = DateTime.Now,
								TaxLetter = tax.taxLetter
							};

							db.TaxesList.Add(newTax);
						}
						else {
							// Если не совпадают - обновляем
							if (!String.Equals(dbTax.TaxName, tax.taxName) ||
								dbTax.BasicTaxPercent != tax.basicTax ||
								dbTax.AdditionalFeePercent != tax.additionalFee ||
								dbTax.Inclusion != (tax.isIncluded ? 0 : 1) ||
								dbTax.TaxAlgorithm != Convert.ToInt16(tax.taxAlgorithm)) {

								// An update refreshes CreatedDate, so the stored date shows when
								// the current rates took effect.
								dbTax.TaxName = tax.taxName;
								dbTax.BasicTaxPercent = tax.basicTax;
								dbTax.AdditionalFeePercent = tax.additionalFee;
								dbTax.Inclusion = tax.isIncluded ? 0 : 1;
								dbTax.TaxAlgorithm = Convert.ToInt16(tax.taxAlgorithm);
								dbTax.CreatedDate = DateTime.Now;
								dbTax.TaxLetter = tax.taxLetter;
							}
						}

						// Saved after each tax so the date read back below is the one just stored.
						db.SaveChanges();
						var taxWithDate = dbTaxesList.Find(Convert.ToInt16(tax.taxId));
						taxes_list.Add(new Taxes_List {
							BasicTaxPercent = tax.basicTax,
							AdditionalFeePercent = tax.additionalFee,
							Inclusion = tax.isIncluded ? 0 : 1,
							TaxId = Convert.ToInt16(tax.taxId),
							TaxAlgorithm = Convert.ToInt16(tax.taxAlgorithm),
							TaxName = tax.taxName,
							CreatedDate = taxWithDate.CreatedDate,
							TaxLetter = tax.taxLetter
						});
					}
				}
			});
		}

		/// <summary>
		/// Отчет за период
		/// </summary>
		public void PeriodReport(DateTime start, DateTime end) {
			// Logs the range and prints the period report once; nothing is queued.
			log.Info("Period report: from " + start.ToString() + " to " + end.ToString() + " for " + fr_settings.FiscalNumber.Value);
			var printer = printerHandler.GetPrinter();
			var document = printTemplateCreator.GetPeriodReportTemplate(start, end);
			PluginContext.Operations.Print(printer, document, false);
		}

		/// <summary>
		/// Запись оборотов по налогам для каждой продажи чека
		/// </summary>
		public void taxWriter(ChequeTask chequeTask) {
			PluginContext.Log.Info("Taw write in db");
			// Adds each sale separately to the shift's turnover row for its TaxId: sales go to the
			// sum columns and refunds to the return columns. Example: two sales of 50 and 30 under
			// tax 1 give SalesSumForTax 80, with the tax computed on each sale and added.
			db_connection.SetChangesToDb((Database_Context db_context) => {
				foreach (ChequeSale sale in chequeTask.Sales) {
					int taxId = Convert.ToInt32(sale.TaxId);
					Taxes_List tax = db_context.TaxesList.Find(taxId);
					if (!chequeTask.IsRefund) {
						// Turnover rows are keyed by the TaxId string, while the rate row is
						// looked up by the integer id.
						Taxes_Circulation circulation = db_context.TaxesCirculation.Find(sale.TaxId);
						if (circulation == null) {
							Taxes_Circulation newCirculation = new Taxes_Circulation {
								TaxId = taxId.ToString(),
								BasicTaxPercent = tax.BasicTaxPercent,
								AdditionalFeePercent = tax.AdditionalFeePercent,
								BasicTaxSum = xml_handler.CalculateBaseTaxesSum(taxId, sale.Sum.Value),
								AdditionalFeeSum = xml_handler.CalculateAdditionalFeeSum(taxId, sale.Sum.Value),
								SalesSumForTax = sale.Sum.Value
							};
							db_context.TaxesCirculation.Add(newCirculation);
							db_context.SaveChanges();
						} else {
							circulation.BasicTaxSum += xml_handler.CalculateBaseTaxesSum(taxId, sale.Sum.Value);
							circulation.AdditionalFeeSum += xml_handler.CalculateAdditionalFeeSum(taxId, sale.Sum.Value);
							circulation.SalesSumForTax += sale.Sum.Value;
							db_context.SaveChanges();
						}
					} else {
						// First refund for a tax in this shift creates the row with only return
						// columns set.
						Taxes_Circulation circulation = db_context.TaxesCirculation.Find(sale.TaxId);
						if (circulation == null) {
							Taxes_Circulation newCirculation = new Taxes_Circulation {
								TaxId = taxId.ToString(),
								BasicTaxPercent = tax.BasicTaxPercent,
								AdditionalFeePercent = tax.AdditionalFeePercent,
								BasicTaxReturnSum = xml_handler.CalculateBaseTaxesSum(taxId, sale.Sum.Value),
								AdditionalFeeReturnSum = xml_handler.CalculateAdditionalFeeSum(taxId, sale.Sum.Value),
								ReturnsSumForTax = sale.Sum.Value
							};
							db_context.TaxesCirculation.Add(newCirculation);
							db_context.SaveChanges();
						} else {
							circulation.BasicTaxReturnSum += xml_handler.CalculateBaseTaxesSum(taxId, sale.Sum.Value);
							circulation.AdditionalFeeReturnSum += xml_handler.CalculateAdditionalFeeSum(taxId, sale.Sum.Value);
							circulation.ReturnsSumForTax += sale.Sum.Value;
							db_context.SaveChanges();
						}
					}
				}
			});
		}

		/// <summary>
		/// Запись оборотов по налогам, суммированных по налоговым категориям
		/// </summary>
		public void TaxWriterSummary(ChequeTask chequeTask) {
			PluginContext.Log.Info("Taw write in db");
			// Groups the cheque's sales by TaxId first, so each tax is computed once on the summed
			// amount instead of per sale. Example: 50 and 30 under tax 1 give one computation on
			// 80.
			Dictionary<string, decimal> listTaxSum = new Dictionary<string, decimal>();
			foreach (ChequeSale sale in chequeTask.Sales) {
				if (!listTaxSum.ContainsKey(sale.TaxId)) {
					listTaxSum.Add(sale.TaxId, sale.Sum.Value);
				} else {
					listTaxSum[sale.TaxId] = listTaxSum[sale.TaxId] + sale.Sum.Value;
				}
			}

			// Writes to the same turnover rows as taxWriter, so a cheque should go through only
			// one of the two.
			db_connection.SetChangesToDb((Database_Context db_context) => {
				foreach (KeyValuePair<string, decimal> taxSum in listTaxSum) {
					int taxId = Convert.ToInt32(taxSum.Key);
					Taxes_List tax = db_context.TaxesList.Find(taxId);
					if (!chequeTask.IsRefund) {
						Taxes_Circulation circulation = db_context.TaxesCirculation.Find(taxSum.Key);
						if (circulation == null) {
							Taxes_Circulation newCirculation = new Taxes_Circulation {
								TaxId = taxId.ToString(),
								BasicTaxPercent = tax.BasicTaxPercent,
								AdditionalFeePercent = tax.AdditionalFeePercent,
								BasicTaxSum = xml_handler.CalculateBaseTaxesSum(taxId, taxSum.Value),
								AdditionalFeeSum = xml_handler.CalculateAdditionalFeeSum(taxId, taxSum.Value),
								SalesSumForTax = taxSum.Value
							};
							db_context.TaxesCirculation.Add(newCirculation);
							db_context.SaveChanges();
						} else {
							circulation.BasicTaxSum += xml_handler.CalculateBaseTaxesSum(taxId, taxSum.Value);
							circulation.AdditionalFeeSum += xml_handler.CalculateAdditionalFeeSum(taxId, taxSum.Value);
							circulation.SalesSumForTax += taxSum.Value;
							db_context.SaveChanges();
						}
					} else {
						Taxes_Circulation circulation = db_context.TaxesCirculation.Find(taxSum.Key);
						if (circulation == null) {
							Taxes_Circulation newCirculation = new Taxes_Circulation {
								TaxId = taxId.ToString(),
								BasicTaxPercent = tax.BasicTaxPercent,
								AdditionalFeePercent = tax.AdditionalFeePercent,
								BasicTaxReturnSum = xml_handler.CalculateBaseTaxesSum(taxId, taxSum.Value),
								AdditionalFeeReturnSum = xml_handler.CalculateAdditionalFeeSum(taxId, taxSum.Value),
								ReturnsSumForTax = taxSum.Value
							};
							db_context.TaxesCirculation.Add(newCirculation);
							db_context.SaveChanges();
						} else {
							circulation.BasicTaxReturnSum += xml_handler.CalculateBaseTaxesSum(taxId, taxSum.Value);
							circulation.AdditionalFeeReturnSum += xml_handler.CalculateAdditionalFeeSum(taxId, taxSum.Value);
							circulation.ReturnsSumForTax += taxSum.Value;
							db_context.SaveChanges();
						}
					}
				}
			});
		}

		/// <summary>
		/// Обороты по налогам для одного чека
		/// </summary>
		public IOrderedEnumerable<Taxes_Circulation> TaxTurnOverForCheck(in ChequeTask chequeTask) {
			// Builds per-tax totals for one cheque in memory only; nothing is saved.
			List<Taxes_Circulation> turnOver = new List<Taxes_Circulation>();
			foreach (ChequeSale sale in chequeTask.Sales) {
				int index = turnOver.FindIndex(x => x.TaxId == sale.TaxId);
				if (index == -1) {
					turnOver.Add(new Taxes_Circulation {
						TaxId = sale.TaxId,
						BasicTaxSum = xml_handler.CalculateBaseTaxesSum(Convert.ToInt32(sale.TaxId), sale.Sum.Value),
						AdditionalFeeSum = xml_handler.CalculateAdditionalFeeSum(Convert.ToInt32(sale.TaxId), sale.Sum.Value)
					});
				} else {
					Taxes_Circulation circulation = turnOver[index];
					circulation.BasicTaxSum += xml_handler.CalculateBaseTaxesSum(Convert.ToInt32(sale.TaxId), sale.Sum.Value);
					circulation.AdditionalFeeSum = circulation.AdditionalFeeSum + xml_handler.CalculateAdditionalFeeSum(Convert.ToInt32(sale.TaxId), sale.Sum.Value);
				}
			}
			// Ordered by TaxId as strings, so "10" sorts before "2".
			return turnOver.OrderBy(t => t.TaxId);
		}

		/// <summary>
		/// Обороты по налогам для одного чека с суммированием продаж по налоговым категориям
		/// </summary>
		public IOrderedEnumerable<Taxes_Circulation> TaxTurnOverForCheckSummary(in ChequeTask chequeTask) {
			// Same result shape as TaxTurnOverForCheck, but the tax is computed once per summed
			// TaxId.
			List<Taxes_Circulation> turnOver = new List<Taxes_Circulation>();
			Dictionary<string, decimal> listTaxSum = new Dictionary<string, decimal>();
			foreach (ChequeSale sale in chequeTask.Sales) {
				if (!listTaxSum.ContainsKey(sale.TaxId)) {
					listTaxSum.Add(sale.TaxId, sale.Sum.Value);
				} else {
					listTaxSum[sale.TaxId] = listTaxSum[sale.TaxId] + sale.Sum.Value;
				}
			}

			// After grouping every key is unique, so each pass adds a new row.
			foreach (KeyValuePair<string, decimal> taxPair in listTaxSum) {
				int index = turnOver.FindIndex(x => x.TaxId == taxPair.Key);
				if (index == -1) {
					turnOver.Add(new Taxes_Circulation {
						TaxId = taxPair.Key,
						BasicTaxSum = xml_handler.CalculateBaseTaxesSum(Convert.ToInt32(taxPair.Key), taxPair.Value),
						AdditionalFeeSum = xml_handler.CalculateAdditionalFeeSum(Convert.ToInt32(taxPair.Key), taxPair.Value)
					});
				} else {
					Taxes_Circulation circulation = turnOver[index];
					circulation.BasicTaxSum = circulation.BasicTaxSum + xml_handler.CalculateBaseTaxesSum(Convert.ToInt32(taxPair.Key), taxPair.Value);
					circulation.AdditionalFeeSum = circulation.AdditionalFeeSum + xml_handler.CalculateAdditionalFeeSum(Convert.ToInt32(taxPair.Key), taxPair.Value);
				}
			}
			return turnOver.OrderBy(t => t.TaxId);
		}

		/// <summary>
		/// Проверка ограничений перед выполнением операции
		/// </summary>
		private void CheckPrroRestriction(OperationType operationType, IViewManager viewManager = null) {
			// Checks run in a fixed order and the first failing one throws; most also set the
			// status message before throwing.
			if (!keyIsOk) {
				PluginContext.Log.Warn("Check key settings!");
				stateReference.statusMessage = "Перевірте налаштування ключа!";
				throw new DeviceException("Налаштування ключа не зчитано");
			}

			// The read is done through SetChangesToDb, which wraps all the following checks in one
			// database call.
			db_connection.SetChangesToDb((Database_Context db_context) => {
				PrroInfo prroInfo = db_context.PRRO_Info.FirstOrDefault();
				// A stored last document time in the future means the clock went back, and every
				// operation is blocked.
				if (prroInfo.LastDocumentDate > DateTime.Now) {
					PluginContext.Log.Warn("Check dateTime!");
					stateReference.statusMessage = "Перевірте дату/час на касі!";
					throw new DeviceException("Дата і час останнього документу пізніші поточного");
				}

				// Offline mode needs more than 5 offline ids left. Example: 5 left while offline
				// blocks the operation; 6 is enough.
				if (db_context.OfflineIds.Count() <= 5 && db_context.PRRO_Info.FirstOrDefault().OfflineIsActive) {
					PluginContext.Log.Warn("No offline Ids");
					stateReference.statusMessage = "Немає offlineId чеків";
					throw new DeviceException("Ми у офлайн режимі роботи, проте немає offlineId чеків, потрібен інтернет");
				}

				// Offline for more than 36 hours blocks work unless IgnoreOfflineTime is set; a
				// minimum-value OfflineEnabledDate skips the check.
				if (prroInfo.OfflineEnabledDate != DateTime.MinValue && prroInfo.OfflineIsActive && DateTime.Now - prroInfo.OfflineEnabledDate > new TimeSpan(36, 0, 0) && !db_context.PRRO_Info.FirstOrDefault().IgnoreOfflineTime) {
					PluginContext.Log.Warn($"OfFline so long! Enabled {prroInfo.OfflineEnabledDate}");
					stateReference.statusMessage = "Офлайн режим триває довше 36 годин";
					throw new DeviceException("Офлайн режим триває довше 36 годин, потрібен зв'язок з ДФС");
				}

				// Online needs more than 8 offline ids, a stricter limit than offline mode, so the
				// ids run low while the ping cycle can still refill them.
				if (db_context.OfflineIds.Count() <= 8 && !db_context.PRRO_Info.FirstOrDefault().OfflineIsActive) {
					PluginContext.Log.Warn("Too little count offlineIds, need wait, for cycle update");
					stateReference.statusMessage = "Залишилось мало офлайн ід";
					throw new DeviceException("Залишилось мало офлайн ід чеків, потрібно зачекати їх оновлення");
				}

				// A critical error flag in PRRO_Info blocks every operation until it is cleared.
				if (db_context.PRRO_Info.FirstOrDefault().CriticalError) {
					PluginContext.Log.Warn("Critical error");
					stateReference.statusMessage = "Аварійний режим";
					throw new DeviceException("Включено аварійний режим, звяжіться з техпідтримкою");
				}

				if (operationType == OperationType.Cheque) {
					// Cheques are refused once the shift has been open for more than 24 hours;
					// other operations, including the Z report, still pass.
					if (DateTime.Now.Subtract(db_context.Sessions.FirstOrDefault().OpenTime) > new TimeSpan(24, 0, 0)) {
						PluginContext.Log.Warn("More 24 hours");
						stateReference.statusMessage = "Зміна відкрита більше 24 годин";
						throw new DeviceException("Зміна відкрита більше 24 годин, час відкриття: " + db_context.Sessions.FirstOrDefault().OpenTime.ToString() + ", зараз: " + DateTime.Now.ToString());
					}
				}

				// Set after the server reported "from bd" in OnStartRegister; only cheques are
				// refused.
				if (operationType == OperationType.Cheque && needSessionClose) {
					PluginContext.Log.Warn("Need close session");
					throw new DeviceException("Необхідно закриття каси");
				}

				// Key expiring within 24 hours: only shift opening is blocked, and only when no
				// one-time override is set.
				if (db_context.LastKeyInfo.FirstOrDefault().ExpirationDate - DateTime.Now < new TimeSpan(24, 0, 0)) {
					PluginContext.Log.Warn("До закінчення терміну дії ключа залишилось менше 24 годин");
					if (operationType == OperationType.OpenSession) {
						if (!ignoreKeyRemainLimit) {
							throw new DeviceException("До закінчення терміну дії ключа залишилось менше 24 годин, зверніться в техпідтримку");
						}
						// The override lets one opening through and is then reset to false.
						ignoreKeyRemainLimit = false;
					}
				}

				// Within 172 hours of expiry, shift opening and the Z report only show a warning
				// popup, and only when a view manager was passed.
				if (db_context.LastKeyInfo.FirstOrDefault().ExpirationDate - DateTime.Now < new TimeSpan(172, 0, 0)) {
					PluginContext.Log.Warn("Попередження, до закінчення терміну дії ключа залишилось менше 172 годин");
					if (operationType == OperationType.OpenSession || operationType == OperationType.Zreport) {
						if (viewManager != null) {
							viewManager.ShowClosePopup("Увага!", "До закінчення терміну дії ключа цифрового підпису залишилось менше 172 годин, попередьте відповідальну особу");
						}
					}
				}
			});
		}

		/// <summary>
		/// Проверка лицензии при запуске
		/// </summary>
		public void checkStartRestriction() {
			// The licence key must decrypt to exactly this register's fiscal number; an empty or
			// different result puts the register in Error and throws.
			string licenseFiscalNumber = StringExtension.Decrypt(fr_settings.LicKey.Value);
			if (string.IsNullOrEmpty(licenseFiscalNumber) || !string.Equals(licenseFiscalNumber, fr_settings.FiscalNumber.Value)) {
				stateReference.statusMessage = "Не вірна ліцензія";
				stateReference.state = Api.Data.Device.State.Error;
				throw new DeviceException("Не вірна ліцензія");
			}
		}

		/// <summary>
		/// Добавляет офлайн id в тег MAC документа
		/// </summary>
		private string SetOfflineIdForXML(string xml, string offlineId) {
			// Adds an ID attribute with the offline id to the first MAC element, then serializes
			// the document again.
			PluginContext.Log.Info("Set new offline id: " + offlineId);
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			XmlNode macNode = document.DocumentElement.GetElementsByTagName("MAC").Item(0);
			XmlAttribute idAttribute = document.CreateAttribute("ID");
			idAttribute.Value = offlineId;
			macNode.Attributes.Append(idAttribute);
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
			document.WriteTo(xmlWriter);
			// The serialized XML is passed through StringExtension.GetPartEncodedString before
			// being returned.
			return StringExtension.GetPartEncodedString(stringWriter.ToString());
		}

		private void CheckFirstStart() {
		}

		public Task DoBackup() {
			return backupHandler.SynchronizeAsync();
		}

		public void DelayBackup() {
			backupHandler.SetTimer(20000000, 500);
		}

		/// <summary>
		/// Получение id предоплаты из чека (свойство зависит от версии Front)
		/// </summary>
		public static string GetPrepaymentFromCheque(ChequeTask chequeTask) {
			// The prepayment property differs by front version, so it is read by reflection. Newer
			// versions return the last id of the list as text, for example "b" for [a, b], or null
			// for an empty list.
			if (PrroPlugin.currentFrontVersion > PrroPlugin.versionFromPrepaymentChange) {
				// The property is read through reflection by name; a missing property would fail
				// here.
				var prepaymentIds = (List<Guid>)chequeTask.GetType().GetProperty("PrepaymentIds").GetValue(chequeTask, BindingFlags.GetProperty, null, null, null);
				if (prepaymentIds != null && prepaymentIds.Count() != 0) {
					return prepaymentIds.Last().ToString();
				}
				return null;
			}

			// Older versions have a single nullable prepayment id.
			Guid? prepaymentId = (Guid?)chequeTask.GetType().GetProperty("PrepaymentId").GetValue(chequeTask, BindingFlags.GetProperty, null, null, null);
			if (prepaymentId.HasValue) {
				return prepaymentId.ToString();
			}
			return null;
		}

		/// <summary>
		/// Запись округлений чека в базу
		/// </summary>
		public void RoundsWrite(ChequeTask chequeTask) {
			// Accumulates the cheque's rounding into one Rounds row per payment name; a zero
			// RoundSum writes nothing.
			if (chequeTask.RoundSum != 0m) {
				Logger.GetLogger().InfoFormat($"Write rounding ({chequeTask.RoundSum}) in db");
				db_connection.SetChangesToDb((Database_Context db) => {
					// Rounding is attributed to cash when there is any cash payment, otherwise to
					// the first card payment's name.
					string paymentName = chequeTask.CashPayment != 0 ? cashPayName : chequeTask.CardPayments.First().Name;
					// The row for a payment name is created the first time it is needed in a shift
					// and deleted by ClearRoundingTable at the Z report.
					Rounds rounds = db.Rounds.FirstOrDefault(x => x.PaymentName == paymentName);
					if (rounds == null) {
						rounds = db.Rounds.Add(new Rounds {
							ClearDateTime = DateTime.Now,
							Id = Guid.NewGuid().ToString(),
							PaymentName = paymentName
						});
						db.SaveChanges();
					}

					// A positive RoundSum counts as rounding down. Example: a sale with RoundSum
					// 0.30 adds 0.30 to RoundingDown; a refund adds it to RefundRoundingDown.
					if (chequeTask.RoundSum > 0) {
						if (chequeTask.IsRefund) {
							rounds.RefundRoundingDown += Math.Abs(chequeTask.RoundSum.Value);
						} else {
							rounds.RoundingDown += Math.Abs(chequeTask.RoundSum.Value);
						}
					}

					// A negative RoundSum counts as rounding up, stored as an absolute value.
					// Example: -0.20 adds 0.20 to RoundingUp.
					if (chequeTask.RoundSum < 0) {
						if (chequeTask.IsRefund) {
							rounds.RefundRoundingUp += Math.Abs(chequeTask.RoundSum.Value);
						} else {
							rounds.RoundingUp += Math.Abs(chequeTask.RoundSum.Value);
						}
					}
					db.SaveChanges();
				});
			}
		}

		private void ClearRoundingTable() {
			// Called from CloseSession after printing, so rounding totals cover exactly one shift.
			db_connection.SetChangesToDb((Database_Context db) => {
				IEnumerable<Rounds> rounds = db.Rounds.AsEnumerable();
				if (rounds != null && rounds.Count() != 0) {
					db.Rounds.RemoveRange(rounds);
					db.SaveChanges();
				}
			});
		}

		#endregion

		#region Request

		/// <summary>
		/// Реализует определение информации о последнем документе
		/// </summary>
		public async Task<RequestTaxResult> GetPrroInfoAsync()
		{
			log.Info($"GetPrroInfoAsync()");
			// Asks the tax server for the register's status. It is used blocking in
			// OnStartRegister and awaited in DocumentQueueTransferCycle.
			var factoryRequest = new TaxRequestFactory(fr_settings.FiscalNumber.Value);

			//Ошибка работы с ЕЦП
			var signResult = await signExceptionHandler.ExceptionHandle(async () => {
				// The fiscal number itself is signed and used as the request payload.
				return await signerWrapper.DoSignAsync(fr_settings.FiscalNumber.Value);
			});

			if (signResult.keyInfo != null)
				log.Info($"Key expire date: {signResult.keyInfo.expirationDate}");

			// A critical signing error stops the register by setting Error; the result is still
			// returned below.
			if (signResult.IsCritical) {
				stateReference.state = Api.Data.Device.State.Error;
				stateReference.statusMessage = "Проблема ЕЦП";
				log.Info($"pRRO stopped in GetPrroInfoAsync");
			}

			// On signing failure no request is sent, and the returned result wraps the signing
			// outcome.
			if (!signResult.IsSucces) {
				log.Info($"Sign not success by GetPrroInfoAsync");
				return new RequestTaxResult(signResult);
			}

			// Server errors are turned into a RequestTaxResult by exceptionHandler instead of
			// being thrown.
			var infoRequest = factoryRequest.CreateTaxRequest(PacketFormat.fmtInfoRequest, signResult.SignData);
			RequestTaxResult requestLastDoc = await exceptionHandler.ExceptionHandle(async () => {
				TaxResponse taxResponse = await taxWrapper.SendDocumentAsync(infoRequest);
				return new RequestTaxResult() {
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.Success,
					responseId = taxResponse.id,
					taxResponse = taxResponse
				};

			}, infoRequest);

			log.Info($"GetPrroInfoAsync success");
			return requestLastDoc;
		}

		/// <summary>
		/// Отправка документа, на выходе - id
		/// </summary>
		public async Task<RequestTaxResult> SendDocumentFromQueueAsync(QueueElement elementFromQueue, int counter)
		{
			// Signs and sends one queued document; on success the server-side chain head moves to
			// this document's hash.
			var factoryRequest = new TaxRequestFactory(fr_settings.FiscalNumber.Value);

			//Ошибка работы с ЕЦП
			var signTask = signExceptionHandler.ExceptionHandle(async () => {
				return await signerWrapper.DoSignAsync(elementFromQueue.Xml);
			});
			// The formation time written in the XML is read back and passed with the request.
			var xmlFormationTime = XMLCreator.GetXmlFormationTime(elementFromQueue.Xml);

			var signResult = await signTask;
			// A signing failure returns without sending, and the document stays at the head of the
			// queue.
			if (!signResult.IsSucces) {
				return new RequestTaxResult(signResult);
			}

			// The request is built from the element's own packet format and the element itself,
			// and is sent as signed.
			var taxRequest = factoryRequest.CreateTaxRequest(elementFromQueue.Type, signResult.SignData, xmlFormationTime, elementFromQueue);
			var requestLastDoc = await exceptionHandler.ExceptionHandle(async () => {
				// The counter is only used in this log line.
				log.Info($"Спроба відправки документа ({counter}): {elementFromQueue.Xml}, hashSum: {elementFromQueue.Hash_sum}");
				TaxResponse taxResponse = await taxWrapper.SendDocumentAsync(taxRequest);
				return new RequestTaxResult {
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.Success,
					responseId = taxResponse.id,
					taxResponse = taxResponse
				};

			}, taxRequest);

			// LastMacBeforeOffline becomes the hash of the last accepted document; later pings and
			// chain checks compare against it.
			if (requestLastDoc.isSucces) {
				db_connection.SetChangesToDb(db => {
					var db_info = db.PRRO_Info.First();
					db_info.LastMacBeforeOffline = elementFromQueue.Hash_sum;
					db.SaveChanges();
				});
			}

			return requestLastDoc;
		}

		/// <summary>
		/// Получение информации о последнем документе
 		/// </summary>
		public async Task<RequestTaxResult> GetLastCheckFromTaxServerAsync()
		{
			// Asks the server for the last document it holds; callers extract its signed content
			// and hash it to resynchronize the chain.
			var factoryRequest = new TaxRequestFactory(fr_settings.FiscalNumber.Value);

			//Ошибка работы с ЕЦП
			Task<SignResult> signTask = signExceptionHandler.ExceptionHandle(async () => {
				return await signerWrapper.DoSignAsync(fr_settings.FiscalNumber.Value);
			});

			var signResult = await signTask;
			if (!signResult.IsSucces) {
				return new RequestTaxResult(signResult);
			}
			// The fiscal number is signed as the payload, as in GetPrroInfoAsync.
			var taxRequest = factoryRequest.CreateTaxRequest(PacketFormat.fmtOutOfflineIdRetailRQ, signResult.SignData);
			return await exceptionHandler.ExceptionHandle(async () => {
				var taxResponse = await taxWrapper.SendDocumentAsync(taxRequest);
				return new RequestTaxResult() {
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.Success,
					responseId = taxResponse.id,
					taxResponse = taxResponse
				};
			}, taxRequest);
		}

		/// <summary>
		/// Пинг с обработкой ошибок
		/// </summary>
		public async Task<RequestTaxResult> PingAsync()
		{
			// Builds a ping document with the current time, signs it and sends it; a hash mismatch
			// or a first-start error is handled before the result is returned.
			var factoryRequest = new TaxRequestFactory(fr_settings.FiscalNumber.Value);

			var dt_ping = XMLCreator.getCurrentDateTime(); // Совпадает с датой в xml
			// The ping is chained to the last hash the server accepted, not to the local head, so
			// it still matches while documents wait in the queue.
			var prevHash = GetPreviousHashFromDbForPing();

			var xml_ping = xml_handler.createRQ(XMLCreator.createPingV2_node, dt_ping, prevHash);
			var signResult = await signExceptionHandler.ExceptionHandle(async () => {
				return await signerWrapper.DoSignAsync(xml_ping);
			});

			// A critical signing error sets Error, which stops all later pings.
			if (signResult.IsCritical) {
				stateReference.state = Api.Data.Device.State.Error;
				stateReference.statusMessage = "Проблема ЕЦП";
			}

			if (!signResult.IsSucces) {
				return new RequestTaxResult(signResult);
			}


			var prroInfoSign = signResult.SignData;

			// The same time used in the XML is passed to the request.
			var pingRequest = factoryRequest.CreateTaxPingRequest(prroInfoSign, dt_ping);
			pingRequest.xml = xml_ping;


			// A successful answer carries only the response id; the ping's own response body is
			// not kept.
			var pingResponse = await exceptionHandler.ExceptionHandle(async () => {
				var taxResponse = await taxWrapper.SendDocumentAsync(pingRequest);
				return new RequestTaxResult {
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.Success,
					responseId = taxResponse.id
				};

			}, pingRequest);

			//Ловим ошибку о несоответствии хеша из ДФС сервера
			if (pingResponse.resultType == ResultTaxType.BadHash)
			{
				// Bad hash: the server's last document is fetched and hashed so the queue can be
				// re-chained onto it.
				var chkFromTaxHashResponse = await GetLastCheckFromTaxServerAsync();
				if (chkFromTaxHashResponse.isSucces)
				{
					var lastXmlDataTaxServer = signerWrapper.GetDataFromSign(chkFromTaxHashResponse.taxResponse.signData);
					var lastXmlAsStringTax = Encoding.UTF8.GetString(lastXmlDataTaxServer);
					log.Info("Last doc in tax server: " + lastXmlAsStringTax);
					var lastHashtax= DFSconnector.getHash(lastXmlDataTaxServer);
					log.Info("Last hash in tax server: " + lastHashtax);


					// Either archives the queued document the server already has or re-chains the
					// whole queue.
					if (!HandleHashDifferenceInQueue(lastXmlAsStringTax, lastHashtax)) {
						throw new Exception("Несходження ланцюжка");
					}
				}
				else
				{
					log.Warn("Помилка отримання останнього чеку з сервера ДФС, передача не можлива");
				}
			}
			else if (pingResponse.resultType == ResultTaxType.ErrorType)
			{
				// An error answer on a register that has never sent anything and has an empty
				// queue is the first start.
				var prroInfo = db_connection.GetEntityFromDb(db => db.PRRO_Info.FirstOrDefault());
				var queueIsEmpty = db_connection.GetEntityFromDb(db => db.OfflineQueues.Count() == 0);
				// On first start a request for offline ids is queued and the ping is treated as
				// successful, so the transfer cycle sends that request.
				if (string.IsNullOrEmpty(prroInfo.LastMacBeforeOffline) && queueIsEmpty)
				{
					// ПРРО открывался первый раз, и документов он ещё не отправлял
					CreateGetOfflineIdsInQueue();
					pingResponse.isSucces = true;
				}
			}

			log.Info($"Ping success: {pingResponse.isSucces}, response id: {pingResponse.responseId}");
			return pingResponse;
		}
		#endregion

		#region QUEUE

		/// <summary>
		/// Сквозной пересчёт хешсумм документов очереди
		/// </summary>
		public void CycleChangeHashSumsInQueue(string taxServerHashSum)
		{
			// Re-chains the queue from the server's hash: each element gets the previous hash and
			// its new hash feeds the next. Example: server hash H0 gives element 1 previous hash
			// H0 and new hash H1, then element 2 previous hash H1.
			List<QueueElement> queue = null;
			var hashSum = taxServerHashSum;
			//Сначала грузим все данные
			db_connection.SetChangesToDb((db) => { queue = db.OfflineQueues.ToList(); });
			
			// Elements are loaded in one database call and saved one by one through
			// ChangeHashSumQueueElement.
			foreach (var element in queue)
			{	
				hashSum = ChangeHashSumQueueElement(element, hashSum);
			}
		}

		public string ChangeHashSumQueueElement(QueueElement entity, string newHash)
		{
			// Replaces the previous hash in both the field and the XML MAC, then hashes the UTF-8
			// bytes of the new XML.
			entity.PreviousHashSum = newHash;
			entity.Xml = XMLCreator.UpdateMacForXML(entity.Xml, newHash);
			entity.Hash_sum = DFSconnector.getHash(System.Text.Encoding.UTF8.GetBytes(entity.Xml));

			db_connection.SetChangesToDb((Database_Context db) =>
			{
				log.Warn($"Change MAC for document");
				// Marking the entity Modified makes the context write all its columns, even though
				// it was changed outside this context.
				db.Entry(entity).State = System.Data.Entity.EntityState.Modified;
				db.SaveChanges();
			});

			return entity.Hash_sum;
		}

		/// <summary>
		/// Обработка когда очередь не прошла проверку хеша
		/// </summary>
		public bool HandleHashDifferenceInQueue(string lastXmlTaxServer, string lastHashtax)
		{
			return db_connection.GetEntityFromDb((Database_Context db) =>
			{
				// If a queued document has the server's last hash, the server already holds it;
				// the one with the highest Id is archived.
				var sameDoc = db.OfflineQueues.Where(x => x.Hash_sum == lastHashtax).OrderByDescending(i => i.Id).FirstOrDefault();
				if (sameDoc!=null)
				{
					log.Warn($"Droped doc from Queue");
					var first = db.OfflineQueues.Where(x => x.Id == sameDoc.Id).FirstOrDefault();
					// Moves the element to the archive through the queue handler instead of
					// deleting it.
					this.offlineQueuer.MoveToArchive(first);
					db.SaveChanges();

					return true;
				}

				// No match: the whole queue is re-chained starting from the server's hash, the
				// same way as CycleChangeHashSumsInQueue but in one context.
				log.Warn($"Циклічно замінюємо хешсуми в черзі");
				var prevHash = lastHashtax;
				foreach (var element in db.OfflineQueues)
				{
					log.Warn($"Зміна MAC {element.PreviousHashSum} на {prevHash}");
					element.Xml = XMLCreator.UpdateMacForXML(element.Xml, prevHash);
					element.PreviousHashSum = prevHash;
					element.Hash_sum = DFSconnector.getHash(System.Text.Encoding.UTF8.GetBytes(element.Xml));
					prevHash = element.Hash_sum;

					// The session's Last_MAC follows the last re-chained document, so new
					// documents are chained after the queue.
					db.Sessions.FirstOrDefault().Last_MAC = prevHash;
				}

				db.SaveChanges();

				return true;
			});
		}
		/// <summary>
		/// Проверяет, есть ли документ с такой хешсуммой среди отправленных
		/// </summary>
		public bool HashIsFindedInSendedDocs(string lastXmlTaxServer, string lastHashtax)
		{
			return db_connection.GetEntityFromDb((Database_Context db) =>
			{
				// True when an archived document has this hash, meaning it was already sent.
				var document = db.ArchivedDocuments.FirstOrDefault(x => x.Hash_sum == lastHashtax);

				if (document!=null)
				{
					log.Warn($"Queue element exist in archived documents and tax server");

					return true;
				}
				else
				{
					return false;
				}
			});
		}

		/// <summary>
		/// Создаёт в очереди документ запроса офлайн кодов
		/// </summary>
		public QueueElement CreateGetOfflineIdsInQueue()
		{
			// The request is chained to the local head and queued like any other document, so it
			// is sent in queue order.
			log.Info($"Створюємо документ отримання офлайн id чеків");

			var dt = XMLCreator.getCurrentDateTime();
			var prevHash = GetPreviousHashFromDb();

			var xml = xml_handler.createRQ(XMLCreator.createGetOfflineIdsV2_node, dt, prevHash);
			// No document number is set for the offline id request.
			QueueElement queueElement = new QueueElement(xml,PacketFormat.fmtOfflineIdRetailRQ){PreviousHashSum = prevHash};


			// The queue handler decides how the element is stored; the same object is returned to
			// the caller.
			offlineQueuer.AcceptDocumentToHandle(queueElement);

			return queueElement;
		}

		public QueueElement CreateToOnlineInQueue()
		{
			// Queues the return-to-online document chained to the local head.
			log.Info($"Створюємо документ переходу в онлайн");

			var dt = XMLCreator.getCurrentDateTime();
			var prevHash = GetPreviousHashFromDb();

			var xml = xml_handler.createRQ(xml_handler.createToOnlineNodeV2, dt, prevHash);
			QueueElement queueElement = new QueueElement(xml,PacketFormat.fmtStartShiftOfflineRetailRQ){PreviousHashSum = prevHash};


			offlineQueuer.AcceptDocumentToHandle(queueElement);

			return queueElement;
		}

		/// <returns>true если документы пройдены, иначе false.</returns>
		private async Task<bool> DocumentQueueTransferCycle(CancellationToken cancellationToken) {
			// Sends the queue to the server head first. It first checks that the queue continues
			// the server's chain, then settles the offline flag, then sends documents one by one
			// until the queue is empty, the run is cancelled, a send fails or a repeat limit is
			// hit.
			bool queueIsNotEmpty = db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count() > 0);

			if (queueIsNotEmpty) {
				log.Info($"Черга не пуста. Перевірка хешсуми попереднього документу у черзі");

				// The first queued document must point to the last hash the server accepted; a
				// mismatch means the chain broke.
				bool PrevHashIsEqual = String.Equals(offlineQueuer.GetFirstQueueElement().PreviousHashSum, db_connection.GetEntityFromDb((Database_Context db) => db.PRRO_Info.First().LastMacBeforeOffline));

				if (!PrevHashIsEqual) {
					log.Warn("MAC першого документу в черзі не відповідає хеш сумі останнього документа в ДФС (по БД)");

					// The server's last document is the source of truth for re-chaining.
					var lastChkResult = await GetLastCheckFromTaxServerAsync();

					if (lastChkResult.isSucces) {
						var lastXmlDataTaxServer = signerWrapper.GetDataFromSign(lastChkResult.taxResponse.signData);

						var lastXmlAsStringTax = Encoding.UTF8.GetString(lastXmlDataTaxServer);
						log.Info("Останній документ на сервері: " + lastXmlAsStringTax);

						var lastHashtax = DFSconnector.getHash(lastXmlDataTaxServer);
						log.Info("Last hash in tax server: " + lastHashtax);

						// Either archives the duplicate head or re-chains the queue onto the
						// server's hash.
						if (!HandleHashDifferenceInQueue(lastXmlAsStringTax, lastHashtax)) {
							throw new Exception("Несходження ланцюжка при передачі");
						}
					} else {
						log.Warn("Помилка отримання останнього чеку з сервера ДФС, передача не можлива");
						// Without the server's last document the queue cannot be safely sent, so
						// this run stops.
						return false;
					}
				}
			} else {
				log.Info($"Черга пуста");
			}

			// Empty queue while still marked offline: the server's status decides whether a
			// to-online document is needed.
			bool isAlreadyOffline = db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count() == 0 && db.PRRO_Info.First().OfflineIsActive);

			if (isAlreadyOffline) {
				log.Info("Черга пуста. Перевірка статусу пРРО в ДФС");
				// If this request fails, no to-online document is queued, but the flag below is
				// still cleared.
				RequestTaxResult rroInfoRequest = await GetPrroInfoAsync();
				if (rroInfoRequest.isSucces)
				{
					TaxResponse taxInfo = rroInfoRequest.taxResponse;

					// The server already sees the register online, so only the local flag is
					// cleared.
					if (taxInfo.RroInfo.Online) {
						log.Warn("пРРО онлайн на сервері, міняємо у базі на онлайн");
						db_connection.SetChangesToDb((Database_Context db) => {
							PrroInfo info = db.PRRO_Info.First();

							info.OfflineIsActive = false;
							db.PRRO_Info.FirstOrDefault().IgnoreOfflineTime = false;
							db.SaveChanges();
						});
					} else {
						// The server still has it offline, so a to-online document is queued and
						// sent by the loop below.
						CreateToOnlineInQueue();
					}
				}

				log.Warn("Виставляємо статус в базі онлайн");
				// Cleared whatever the server answered, together with the offline time override.
				db_connection.SetChangesToDb((Database_Context db) => {
					PrroInfo info = db.PRRO_Info.First();

					info.OfflineIsActive = false;
					db.PRRO_Info.FirstOrDefault().IgnoreOfflineTime = false;
					db.SaveChanges();
				});
			}

			// Counts attempts for the current head document and goes back to 1 after each accepted
			// document.
			var trySendCount = 1;
			// The queue count is read again on every pass, so documents added during the cycle are
			// sent in the same run.
			while (db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count() != 0)) { // Цикл пока в очереди есть элементы

				// Cancellation from StopPing is checked once per document, and the current
				// document stays queued.
				if (cancellationToken.IsCancellationRequested) {
					log.Info($"Відміна передачі, документів в черзі: {db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count())}");
					return false;
				}

				// The queue head is always sent first, which keeps the hash chain in order.
				QueueElement queueEntity = offlineQueuer.GetFirstQueueElement();
				var taskDoc = SendDocumentFromQueueAsync(queueEntity, trySendCount);
				trySendCount++;
				RequestTaxResult responseDocument = await taskDoc;

				// Repeat limit: after the fifth attempt the counter is 6, so the cycle stops and
				// the document waits for the next ping.
				if (responseDocument.needSecondRequest && trySendCount > 5) { // сервер знову і знову просить повторити: до наступного пінгу
					log.Info($"Документ не прийнято після {trySendCount - 1} спроб {responseDocument.resultType}");
					return false;
				}
				// Accepted: the document leaves the queue for the archive and the attempt counter
				// restarts.
				if (!responseDocument.needSecondRequest) {
					if (responseDocument.isSucces) {
						trySendCount = 1;
						offlineQueuer.MoveToArchive(queueEntity);
						// An accepted offline id request carries the new ids in its signed answer.
						if (queueEntity.Type == PacketFormat.fmtOfflineIdRetailRQ) //Handle offlineId answer and write them in db.
						{
							WriteOfflineIds(responseDocument.taxResponse.signData);
						}

						log.Info($"Залишилось документів: {db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count())}");
					}
					else {
						log.Info($"Помилка передачі документу {responseDocument.resultType}");
						// A non-critical failure ends this run and leaves the document queued; a
						// critical one also sets Error, which stops further pings.
						if (responseDocument.isCritical) {
							stateReference.state = Api.Data.Device.State.Error;
							stateReference.statusMessage = responseDocument.taxResponse == null ? "Помилки передачі даних" : responseDocument.taxResponse.errorMessage;
							log.Warn($"pRRO stopped. Critical error offline document sending");
						}

						return false;
					}

					log.Info($"Before lock");
					// RemoveDevice/Setup hold threadLock while Dispose waits for this cycle: stop waiting once cancelled
					while (!Monitor.TryEnter(threadLock, 100))
						if (cancellationToken.IsCancellationRequested) return false;
					try {
						log.Info($"After lock");
						// Если это был последний элемент очереди, а пРРО в офлайне, создаём документ перехода в онлайн
						var sizeQueue = db_connection.GetEntityFromDb((Database_Context db) => db.OfflineQueues.Count());
						var prroInfo = db_connection.GetEntityFromDb((Database_Context db) => db.PRRO_Info.First());

						// The last document was sent while still marked offline, so a to-online
						// document is queued; continue sends it in this same loop, and the finally
						// block still releases the lock.
						if (sizeQueue == 0 && prroInfo.OfflineIsActive) {
							CreateToOnlineInQueue();
							log.Info("Додаємо документ переходу в онлайн, і відзначаємо пРРО як онлайн");
							continue;
						}
					} finally { Monitor.Exit(threadLock); }

				}
			}

			// A completed queue clears the offline time override, resets the status text and
			// returns true.
			SetOfflineTimeRestriction(false); // Сбрасываем ограничение оффлайна потому что панель с ошибкой управляется этим ограничением
			stateReference.statusMessage = "Працює онлайн";
			log.Info($"Чергу документів пройдено");
			return true;
		}

		/// <summary>
		/// Синхронизация последнего MAC сессии с последним отправленным, если очередь пуста
		/// </summary>
		private void CheckPreviousHashInDb() {

			// Runs only with an empty queue, when everything built locally has been accepted, so
			// the local head is set to the server's head.
			db_connection.SetChangesToDb((Database_Context db) => {
				if (db.OfflineQueues.Count() == 0) {
					if (db.PRRO_Info.First().LastMacBeforeOffline != db.Sessions.First().Last_MAC) {
						log.Warn($"Change last MAC id DB");
						db.Sessions.First().Last_MAC = db.PRRO_Info.First().LastMacBeforeOffline;
						db.SaveChanges();
					}
				}
			});
		}

		/// <summary>
		/// Записывает оффлайн id в бд
		/// </summary>
		/// <param name="ids_signed">Подписанный список id</param>
		private void WriteOfflineIds(byte[] ids_signed) {
			// Replaces the stored offline ids with the ones in the server's signed answer, then
			// removes any id a queued document already uses.
			log.Info("Write offline ids");
			var doc = new XmlDocument();
			byte[] verifiedIds = null;
			try
			{
				// Normally the ids are the verified content of the signature container.
				verifiedIds = EDS.EDS_Handler.GetDataFromSign(ids_signed);
				if (verifiedIds == null)
				{
					PluginContext.Log.Info($"VerifiedIds byte array is empty");
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Info($"Exception verify sign in offline ids, {e.Message}");
				// For a format error the raw bytes are read as unsigned XML; for the three
				// certificate messages matched below the ids are pulled out of the signed data by
				// OfflineIdsParser.
				if (e.Message.Contains("Виникла помилка при розборі чи формуванні даних (пошкоджені дані чи невірний формат)")){
					 log.Info($"Try read offline ids as unsigned text");
					 verifiedIds = ids_signed;
				}
				else if (e.Message.Contains("Сертифікат не чинний (при перевірці за протоколом OCSP)"))
				{
					 log.Info($"Get offline ids from signed data as text");
					 // The matches below compare exception message text, so a change in the
					 // library's wording sends errors to the final branch.
					 verifiedIds = global::pRRO.OfflineIdsParser.GetOfflineIdsList(ids_signed);
				}
				else if (e.Message.Contains("Сертифікат не знайдено"))
				{
					 log.Info($"Get offline ids from signed data as text");
					 verifiedIds = global::pRRO.OfflineIdsParser.GetOfflineIdsList(ids_signed);
				}
				else if (e.Message.Contains("Сертифікат OCSP-сервера не знайдено"))
				{
					 log.Info($"Get offline ids from signed data as text");
					 verifiedIds = global::pRRO.OfflineIdsParser.GetOfflineIdsList(ids_signed);
				}
				else
				{
					// Any other verification error is rethrown after the raw data is logged, and
					// the stored ids stay unchanged.
					log.Info($"Unsigned data: {Encoding.UTF8.GetString(ids_signed)}");
					throw;
				}
			}
			
			// The ids document is expected as UTF-8 XML.
			var xml = Encoding.UTF8.GetString(verifiedIds);
			PluginContext.Log.Info($"Ids XML: {xml}");

			log.Info("Записуємо офлайн ід в базу");
			doc.LoadXml(xml);
			var root = doc.DocumentElement;
			// Each child of the root's first child is one id, stored from its inner text.
			var cdata = root.ChildNodes.Item(0);


			var skippedIds = 0; // Коды, уже занятые документами в очереди
			// Locking queueLocker keeps the queue handler from taking an id while the table is
			// being replaced.
			lock (offlineQueuer.queueLocker) // Лочим на чтение/запись очереди на время добавления новых кодов чека.
			{
				db_connection.SetChangesToDb((Database_Context db) => {
					// All old ids are removed before the new ones are added, so the table holds
					// only the latest batch.
					db.OfflineIds.RemoveRange(db.OfflineIds);
					foreach (var node in cdata)
					{
						db.OfflineIds.Add(new Offline_Ids {
							Id = ((XmlNode)node).InnerText,
							Issue_date = DateTime.Now
						});
					}
					db.SaveChanges();

					// Ids already taken by queued documents are removed so they are not handed out
					// twice.
					if (db.OfflineQueues.Count() != 0) {
						foreach (var queueElement in db.OfflineQueues) {
							var duplicates = db.OfflineIds.FirstOrDefault(x => queueElement.OfflineId == x.Id);
							if (duplicates != null) {
								db.OfflineIds.Remove(duplicates);
							}
						}

						// The logged number is the queue size, not the number of ids removed.
						skippedIds = db.OfflineQueues.Count();
					}

					log.Info("Офлайн id успішно записані");
				});
			}

			if(skippedIds != 0) {
				PluginContext.Log.Warn($"Skipped ids = {skippedIds}");
			}
		}


		/// <summary>
		/// Проверка старой очереди и перенос в новую если в старой таблице что-то осталось
		/// </summary>
		private void CheckOldQueueAndTransferToNewQueue()
		{
			// Moves documents left in the legacy Documents_queue table into OfflineQueues, only
			// when that table exists.
			db_connection.SetChangesToDb((Database_Context db) =>
			{
				if (db.Database.SqlQuery<String>("SELECT name FROM sqlite_master WHERE type='table' AND name='Documents_queue'").SingleOrDefault() != null)
				{
					if (db.Queue.Count() != 0)
					{
						// Старая очередь из версии 1.0 не пуста, переносим документы в новую
						log.Info($"Стара черга не пуста, переносимо в нову");

						// The migrated chain starts from the server's head. Example: server head
						// H0, legacy items A and B: A gets previous hash H0, B gets A's hash, and
						// Last_MAC becomes B's hash.
						var prevMac = db.PRRO_Info.First().LastMacBeforeOffline;
						foreach (Documents_queue old_queue_element in db.Queue)
						{
							var newElement = new QueueElement(old_queue_element);
							// Hash_sum comes from the QueueElement built from the legacy row; it
							// is not recomputed here.
							newElement.PreviousHashSum = prevMac;
							db.OfflineQueues.Add(newElement);
							prevMac = newElement.Hash_sum;
							log.Info($"Переносимо документ {prevMac}");
							db.Queue.Remove(old_queue_element);
						}

						// New local documents continue after the last migrated one.
						db.Sessions.First().Last_MAC = prevMac;
						db.SaveChanges();
					}
					else
					{
						log.Info($"Стара черга пуста");
					}
				}
			});
		}

		private void TrimOldDataFromDatabase() {

			// Drops the legacy Documents_queue table when it is empty, drops Sent_queue, and
			// prunes archived documents older than 14 days.
			db_connection.SetChangesToDb((Database_Context db) =>
			{
				//Проверка на существование таблицы в бд, так как может и не быть
				if (db.Database.SqlQuery<String>("SELECT name FROM sqlite_master WHERE type='table' AND name='Documents_queue'").SingleOrDefault() != null && db.Queue.Count() == 0)
				{
						// Only an empty legacy queue is dropped; a non-empty one is left for
						// CheckOldQueueAndTransferToNewQueue.
						log.Info($"Видаляємо таблицю Documents_queue");
						db.Database.ExecuteSqlCommand("DROP TABLE IF EXISTS Documents_queue");
						db.SaveChangesAsync();
				}

				// Также удаляем ненужную старую таблицу Sent_queue
				if (db.Database.SqlQuery<String>("SELECT name FROM sqlite_master WHERE type='table' AND name='Sent_queue'").SingleOrDefault() != null)
				{
					log.Info($"Видаляємо таблицю Sent_queue");

					db.Database.ExecuteSqlCommand("DROP TABLE IF EXISTS Sent_queue");
					db.SaveChangesAsync();
				}

				// Again remove 2 weeks old data from archived table
				log.Info($"Видаляємо старі записи з ArchivedDocuments");
				// Cutoff is exactly 14 days before now. Example: run at 10:00 on the 15th removes
				// rows created up to 10:00 on the 1st.
				var before2Weeks = DateTime.Now.Subtract(new TimeSpan(14, 0, 0, 0));
				var itemsToDelete = db.ArchivedDocuments.Where(x => x.CreatedDate <= before2Weeks);
				db.ArchivedDocuments.RemoveRange(itemsToDelete);
				db.SaveChangesAsync();
			});
		}


		private void CheckLastHashSumInDb() {

			// With an existing but empty legacy queue, everything built was sent, so the server
			// head is set from the session's Last_MAC; OnStartRegister runs this before the
			// migration.
			db_connection.SetChangesToDb((Database_Context db) =>
			{
				// Если старая таблица Documents_queue (версия 1.0) пуста, переносим последний MAC сессии в PrroInfo
				if (db.Database.SqlQuery<String>("SELECT name FROM sqlite_master WHERE type='table' AND name='Documents_queue'").SingleOrDefault() != null)
					if (db.Queue.Count() == 0) {
						// The copy goes from session to PRRO_Info, the opposite direction from
						// CheckPreviousHashInDb.
						var last_mac = db.PRRO_Info.FirstOrDefault().LastMacBeforeOffline;
						var database_mac = db.Sessions.FirstOrDefault().Last_MAC;
						if (!string.Equals(database_mac, last_mac)) {
							log.Info($"Обновляємо MAC в базі PrroInfo");
							db.PRRO_Info.FirstOrDefault().LastMacBeforeOffline = database_mac;
							db.SaveChanges();
						}
					}
			});
		}

		#endregion

		#region Destruct
		/// <summary>
		/// Деструктор
		/// </summary>
		~DocumentHandler() {
			// Finalizer path: stops the backup timer and the ping tasks without disposing the
			// synchronizer.
			PluginContext.Log.Info($"Starting destruct DocHandler {fr_settings?.FiscalNumber.Value}");

			if (backupHandler != null) {
				backupHandler.DeleteTimer();
			}

			PluginContext.Log.Info($"Cancel tax transfer token");
			// StopPing blocks until the running send and the ping loop finish.
			StopPing();

			if (timer != null) {
				timer.Dispose();
			}

			PluginContext.Log.Info($"Destructor DocHandler");

		}

		/// <summary>
		/// Освобождение ресурсов
		/// </summary>
		public void Dispose() {
			// Stops the backup timer, disposes the synchronizer, then cancels and waits for ping
			// work.
			PluginContext.Log.Info($"Starting dispose DocHandler {fr_settings?.FiscalNumber.Value}");

			if (backupHandler != null) {
				backupHandler.DeleteTimer();
			}
			// The synchronizer shares the ping token, and StopPing cancels that token after this
			// call.
			synchronizer?.Dispose();

			PluginContext.Log.Info($"Cancel tax transfer token");
			StopPing();

			if (timer != null) {
				timer.Dispose();
			}

			PluginContext.Log.Info($"DocHandler disposed");
			// The finalizer is suppressed because its work has just been done here.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
