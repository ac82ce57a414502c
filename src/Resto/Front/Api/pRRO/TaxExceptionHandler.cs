/*
 * Runs a tax request and turns its exceptions into RequestTaxResult values; their isSucces,
 * needSecondRequest and isCritical flags tell the caller whether to accept, retry or stop. Some
 * handlers change local state before answering: they delete or archive queued documents, swap
 * offline ids, store a new hash, or call the document handler to adjust queued XML. Several paths
 * give Ping requests a successful or non-critical result where other formats would fail or throw.
 * criticalErrorCounter persists across calls until ResetErrorCounter is called, and prroState
 * changes when the signer is rejected.
 */
namespace Resto.Front.Api.pRRO;

using DFS;
using System;
using System.Linq;
using System.Threading.Tasks;

using Resto.Front.Api.Data.Device;

using ExceptionsLibrary;

public class TaxExceptionHandler : ExceptionHandlerBase
{
	/// <summary>
	/// Counts ErrorTypeException failures on Ping requests, and only ResetErrorCounter clears it.
	/// The result turns critical once the count exceeds critcalErrorsLimit: at the 50th failure 50
	/// &gt; 50 is false, at the 51st it is true.
	/// </summary>
	private int criticalErrorCounter;
	private const int critcalErrorsLimit = 50;

	private PrroState prroState;

	public void ResetErrorCounter() => criticalErrorCounter = 0;

	/// <summary>
	/// The base constructor stores nothing, so the fields are set here; docContext must not be null
	/// because its db_connection is read.
	/// </summary>
	public TaxExceptionHandler(DocumentHandler docContext, PrroState prroStatus)
		: base(docContext)
	{
		db_connection = docContext.db_connection;
		prroState = prroStatus;
		documentHandlerRef = docContext;
	}

	/// <summary>
	/// ExceptionHandle calls this only for Ping requests. If the first queued document already
	/// carries the new hash, it is passed to offlineQueuer.MoveToArchive. The new hash is then
	/// stored as LastMacBeforeOffline on the first PRRO_Info row, and a retry is requested.
	/// </summary>
	protected RequestTaxResult HandleBadHashException(BadHashException ex, TaxRequestData taxRequestData)
	{
		var newHashSum = ex.newHash;

		if (db_connection.GetEntityFromDb(db => db.OfflineQueues.Count() != 0))
		{
			db_connection.SetChangesToDb(db =>
			{
				var dbHash = db.OfflineQueues.First();
				if (string.Equals(dbHash.Hash_sum, ex.newHash))
				{
					log.Warn($"Previous hashSum {ex.newHash} equal hashSum in db, drop queue document {dbHash.Xml}");
					documentHandlerRef.offlineQueuer.MoveToArchive(dbHash);
				}
			});
		}

		db_connection.SetChangesToDb(db =>
		{
			var pri = db.PRRO_Info.First();
			pri.LastMacBeforeOffline = newHashSum;
			db.SaveChanges();
		});

		// Only callers other than ExceptionHandle reach this rethrow, and by then the hash has
		// already been saved.
		if (taxRequestData.format != PacketFormat.Ping)
		{
			throw ex;
		}

		return new RequestTaxResult()
		{
			isSucces = false,
			needSecondRequest = true,
			resultType = ResultTaxType.BadHash
		};
	}

		protected RequestTaxResult HandleErrorOfflineIdException(ErrorOfflineIdException ex, TaxRequestData taxRequestData)
		{
			// For a Ping request, a wrong offline id is treated as success and the queue is left
			// alone.
			if (taxRequestData.format == PacketFormat.Ping)
			{
				return new RequestTaxResult()
				{
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.BadOfflineId
				};
			}

			// With no spare ids left nothing can be swapped in, so the result is critical; this
			// check also ensures newOfflineId below is not null.
			if (db_connection.GetEntityFromDb(db => db.OfflineIds.Count() == 0))
			{
				PluginContext.Log.Error("Не залишилось офлайн ід для заміни, зупиняємо пРРО");
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.BadOfflineId,
					isCritical = true
				};
			}

			// Takes the first spare id and gives it to the queued document that was sent with the
			// rejected id. The id is written into that document's XML and removed from the pool,
			// all in one save. That queued document must exist, or the assignment fails.
			db_connection.SetChangesToDb(db =>
			{
				var newOfflineId = db.OfflineIds.FirstOrDefault();
				var queueElementForReplace = db.OfflineQueues.FirstOrDefault(x => x.OfflineId == taxRequestData.id_offline);
				queueElementForReplace.OfflineId = newOfflineId.Id;
				PluginContext.Log.Info("Замінюємо на новий offline id " + newOfflineId.Id);
				queueElementForReplace.Xml = XMLCreator.SetOfflineIdForXML(queueElementForReplace.Xml, queueElementForReplace.OfflineId);
				db.OfflineIds.Remove(newOfflineId);
				db.SaveChanges();
			});
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = true,
				resultType = ResultTaxType.BadOfflineId
			};
		}

	/// <summary>
	/// For Ping, an empty MAC counts as success; any other Ping failure increments the counter and
	/// returns. Every non-Ping request ends in a rethrow. Before that, if the message is "go
	/// offline in offline mode" and the first queued document is a GoingOffline packet, that
	/// document is deleted.
	/// </summary>
	protected RequestTaxResult HandleErrorTypeException(ErrorTypeException ex, TaxRequestData taxRequestData)
	{
		if (taxRequestData != null)
		{
			log.Error("Проблемний пакет");
			log.Error(ex.Message);

			log.Error(taxRequestData.xml ?? "xml пустий");
			log.Error(taxRequestData.MAC ?? "MAC пустий");

			if (string.IsNullOrEmpty(taxRequestData.MAC) && taxRequestData.format == PacketFormat.Ping)
			{
				return new RequestTaxResult()
				{
					isSucces = true,
					needSecondRequest = false,
					resultType = ResultTaxType.ErrorType,
					isCritical = false
				};
			}
		}
		else
		{
			log.Error("Проблемний TaxRequestData відсутній");
		}

		// A null taxRequestData makes this comparison false, so execution falls through to the
		// message checks.
		if (taxRequestData?.format == PacketFormat.Ping)
		{
			criticalErrorCounter++;
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorType,
				isCritical = criticalErrorCounter > critcalErrorsLimit
			};
		}

		if (ex.Message.Contains("go offline in offline mode"))
		{
			log.Warn("Спроба переходу в офлайн у офлайн режимі");
			db_connection.SetChangesToDb(db =>
			{
				// First() throws on an empty queue.
				var doc = db.OfflineQueues.First();
				if (doc.Type == PacketFormat.GoingOffline)
				{
					db.OfflineQueues.Remove(doc);
					db.SaveChanges();
					log.Warn("Видалено файл переходу в офлайн з черги документів");
				}
			});
		}
		else if (ex.Message.Contains("offline id in online mode"))
		{
			log.Warn($"Відбулась спроба відправки документу з OfflineId у онлайн режимі");
			throw ex;
		}

		throw ex;
	}

	/// <summary>
	/// From ExceptionHandle this is reached only after the single-signatory message has been
	/// handled. The two listed messages give a critical result, and the second also carries the
	/// exception; any other message gives a plain non-critical failure.
	/// </summary>
	protected RequestTaxResult HandleErrorCheckException(ErrorCheckException ex, TaxRequestData taxRequestData)
	{
		if (ex.Message.Contains("shift is already open"))
		{
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorCheck,
				isCritical = true
			};
		}

		if(ex.Message.Contains("this key opens a shift on another device fn"))
		{
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorCheck,
				isCritical = true,
				operationException = ex
			};
		}

		return new RequestTaxResult()
		{
			isSucces = false,
			needSecondRequest = false,
			resultType = ResultTaxType.ErrorCheck,
		};
	}

	/// <summary>
	/// Catch clauses are tried in order, so a type listed earlier wins over a base type listed
	/// later. The last clause turns any remaining exception into a non-critical OtherError without
	/// a retry. Several clauses read taxRequestData without a null check, so callers must supply
	/// it.
	/// </summary>
	public async Task<RequestTaxResult> ExceptionHandle(
		Func<Task<RequestTaxResult>> action, TaxRequestData taxRequestData)
	{
		try
		{
			return await action.Invoke();
		}
		catch (BadHashException e)
		{
			log.Warn("Не вірний хеш попереднього документу");
			log.Warn(e.GetDescription);
			log.Warn(e.Message);
			// A Ping request goes to HandleBadHashException. For other formats,
			// HandleHashDifferenceInQueue is called with the new hash and the request is marked
			// for a second attempt.
			if (taxRequestData.format == PacketFormat.Ping)
			{
				return HandleBadHashException(e, taxRequestData);
			}
			else
			{
				log.Warn("Обробка ланцюжка повідомлень після BadHash");
				this.documentHandlerRef.HandleHashDifferenceInQueue(null, e.newHash);

				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = true,
					resultType = ResultTaxType.BadHash
				};
			}
		}
		catch (ErrorVerefyException)
		{
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorVerefy,
			};
		}
		catch (ErrorTypeException e)
		{
			return HandleErrorTypeException(e, taxRequestData);
		}
		catch (ErrorOfflineIdException e)
		{
			if (taxRequestData.format != PacketFormat.Ping)
			{
				log.Warn("Не вірний офлайн ід");
			}
			else
			{
				log.Info("Не вірний офлайн ід при пінгу, вважається нормою у офлайн режимі");
			}
			log.Warn(e.GetDescription);
			return HandleErrorOfflineIdException(e, taxRequestData);
		}
		catch (ErrorNotOpenShiftException e)
		{
			// The handler's result is discarded; only its queue cleanup matters, and the exception
			// still reaches the caller.
			HandleErrorNotOpenShiftException(e, taxRequestData);
			throw e;
		}
		catch (ErrorNotRegisteredSignerException e)
		{
			// While DateTime.Now is before ignoreSignerErrorLine, the error is tolerated as
			// non-critical and prroState becomes IgnoreError. After that moment prroState becomes
			// Blocked and the result is critical, with the exception attached.
			if (this.documentHandlerRef.ignoreSignerErrorLine < DateTime.Now)
			{
				prroState.state = PrroStateConstants.Blocked;
				prroState.statusMessage = e.GetDescription;

				return new RequestTaxResult
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.NotRegisteredSigner,
					isCritical = true,
					operationException = e
				};
			}
			else
			{
				prroState.state = PrroStateConstants.IgnoreError;
				prroState.statusMessage = "Ігнорування помилки касира";

				return new RequestTaxResult
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.NotRegisteredSigner,
					isCritical = false
				};
			}
		}
		catch (ErrorXmlZreportException)
		{
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorXmlZreport,
				isCritical = true
			};
		}
		catch (ErrorSaveException e)
		{
			log.Warn(e.Message + " " + e.GetType()?.ToString());
			// Only a message containing "incorrect hash" goes to the formation-time repair.
			if (e.Message.Contains("incorrect hash"))
			{
				return HandleErrorSaveBadTimeFormationException(e, taxRequestData);
			}
			else
			{
				//Exc says, that document already saved, we can die this xml and go next.
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.ErrorSave,
					isCritical = false
				};
			}
		}
		catch(ErrorXmlChkException e)
		{
			// Both branches rethrow with the original stack; the message check only adds a log
			// line.
			if (e.Message.Contains("not correct MAC ID"))
			{
				log.Warn(e.Message);
				throw;
			}
			throw;
		}
		catch (ErrorCheckException e)
		{
			log.Info(e.Message);

			// This message counts as success for Ping but is critical for any other format.
			if(e.Message.Contains("there can be only one signatory within a shift"))
			{
				if(taxRequestData.format == PacketFormat.Ping)
				{
					return new RequestTaxResult()
					{
						isSucces = true,
						needSecondRequest = false,
						resultType = ResultTaxType.ErrorCheck,
					};							
				}
				else
				{
					return new RequestTaxResult()
					{
						isSucces = false,
						needSecondRequest = false,
						resultType = ResultTaxType.ErrorCheck,
						isCritical = true
					};
				}
			} 

			return HandleErrorCheckException(e, taxRequestData);
		}
		catch (ErrorUnknownException e)
		{
			// Only this message makes an unknown error critical; neither branch asks for a retry.
			if (e.Message.Contains("Exceeded number of errors"))
			{
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.OtherError,
					isCritical = true
				};
			}
			else
			{
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.OtherError,
				};
			}
		}
		catch (ErrorXmlDateException e)
		{
			log.Warn(e.Message + " " + e.GetType()?.ToString());

			///"date should be before sysdate" - dfs bag
			///If user sets wrong time on pc, and time on hospital server - will be after this time,
			///xml will be rejected, because time can`t be after actual time.
			if (e.Message.Contains("after sysdate"))
			{
				return HandleErrorXmlDateException(e, taxRequestData);
			}

			//Exc says, that document already saved, we can die this xml and go next.
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorSave,
				isCritical = false
			};
		}
		catch (ErrorXmlException e)
		{
			log.Info($"Помилка запиту {taxRequestData.format}: {e.Message}");
			// Only XML containing the text "&#5" gets the symbol repair and a retry; any other XML
			// error is critical.
			if (taxRequestData.xml.Contains("&#5"))
			{
				return HandleErrorXmlException(e, taxRequestData);
			}
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorSave,
				isCritical = true
			};
		}
		catch (Exception e)
		{
			log.Info($"Помилка запиту {taxRequestData.format}: {e.Message}");

			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.OtherError,
			};
		}

	}

	/// <summary>
	/// Compares the formation time from ReadLastDocumentFromTaxAnswer with CreatedDate of the first
	/// queued document. If the server's time is later, for example five minutes after,
	/// CycleChangeFormationTimeInXml gets it and a retry is requested; otherwise the result is
	/// critical but still marked for a retry. Any exception while reading gives a non-critical
	/// failure without a retry.
	/// </summary>
	protected RequestTaxResult HandleErrorSaveBadTimeFormationException(Exception ex, TaxRequestData taxRequestData)
	{
		try
		{
			var requestedDateime = XMLCreator.GetFormationDateTimeFromXml(documentHandlerRef.ReadLastDocumentFromTaxAnswer());
			if (requestedDateime > db_connection.GetEntityFromDb(db => db.OfflineQueues.First().CreatedDate))
			{
				documentHandlerRef.CycleChangeFormationTimeInXml(requestedDateime);
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = true,
					resultType = ResultTaxType.OtherError
				};
			}
			else
			{
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = true,
					resultType = ResultTaxType.OtherError,
					isCritical = true
				};
			}
		}
		catch (Exception e)
		{
			log.Info($"Помилка читання дати з останнього чеку на сервері {taxRequestData.format}: {e.Message}");

			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.OtherError,
			};
		}
	}

	/// <summary>
	/// Unlike the incorrect-hash path, nothing is compared: the server's last formation time always
	/// goes to CycleChangeFormationTimeInXml and a retry is requested, unless reading it throws.
	/// </summary>
	protected RequestTaxResult HandleErrorXmlDateException(ErrorXmlDateException ex, TaxRequestData taxRequestData)
	{
		try
		{
			var requestedDateime = XMLCreator.GetFormationDateTimeFromXml(documentHandlerRef.ReadLastDocumentFromTaxAnswer());
			documentHandlerRef.CycleChangeFormationTimeInXml(requestedDateime);
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = true,
				resultType = ResultTaxType.OtherError
			};
		}
		catch (Exception e)
		{
			log.Info($"Помилка читання дати з останнього чеку на сервері {taxRequestData.format}: {e.Message}");

			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.OtherError,
			};
		}
	}

	protected RequestTaxResult HandleErrorNotOpenShiftException(ErrorNotOpenShiftException ex, TaxRequestData taxRequestData)
	{
		// Every branch returns the same non-critical OtherError without a retry; the branches
		// differ only in their side effect.
		if (ex.Message.Contains("ErrorNotOpenShift"))
		{
			// True only when the first queued document exists and is a Z report; in that case the
			// first queued Z report is removed from the queue.
			if (db_connection.GetEntityFromDb(db =>
				{
					var firstDocinQueue = db.OfflineQueues.FirstOrDefault();
					if (firstDocinQueue == null)
					{
						return false;
					}
					if (firstDocinQueue.Type != PacketFormat.Z)
					{
						return false;
					}

					var zreportInArchived = db.ArchivedDocuments
						.FirstOrDefault(z => z.Document_number == firstDocinQueue.Document_number);

					if (firstDocinQueue.Type == PacketFormat.Z)
					{
						return true;
					}

					return false;
				}))
			{
				db_connection.SetChangesToDb(db =>
				{
					var queuedZReport = db.OfflineQueues.FirstOrDefault(z => z.Type == PacketFormat.Z);
					if (queuedZReport == null)
					{
						return;
					}
					var zreportInArchived = db.ArchivedDocuments
						.FirstOrDefault(item => item.Type == PacketFormat.Z);

					if (queuedZReport.Type == PacketFormat.Z)
					{
						db.OfflineQueues.Remove(queuedZReport);
						db.SaveChanges();
						log.Warn("Видалено Z-звіт з черги документів");
					}
				});
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.OtherError
				};
			}
			else
			{
				return new RequestTaxResult()
				{
					isSucces = false,
					needSecondRequest = false,
					resultType = ResultTaxType.OtherError,
				};
			}
		}
		else
		{
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.OtherError,
			};
		}
	}

	protected RequestTaxResult HandleErrorXmlException(ErrorXmlException ex, TaxRequestData taxRequestData)
	{
		try
		{
			// Calls CycleChangeBadSymbolsInXml and asks for a retry; if that call throws, the
			// result is critical.
			documentHandlerRef.CycleChangeBadSymbolsInXml();
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = true,
				resultType = ResultTaxType.ErrorXml
			};
		}
		catch (Exception e)
		{
			log.Info($"Помилка правки xml {taxRequestData.format}: {e.Message}");
			return new RequestTaxResult()
			{
				isSucces = false,
				needSecondRequest = false,
				resultType = ResultTaxType.ErrorXml,
				isCritical = true
			};
		}
	}
}
