/*
 * Base class that holds a document handler, a database connection and the shared logger for
 * exception handlers. The signing handler runs an action and turns time-stamp failures into a
 * non-critical, unsuccessful SignResult.
 */
namespace Resto.Front.Api.pRRO;

using System;
using System.Threading.Tasks;

using EDS;

using ExceptionsLibrary;

public abstract class ExceptionHandlerBase
{
	protected DocumentHandler documentHandlerRef;
	protected SqlConnector db_connection;
	protected Logger log = Logger.GetLogger();

	/// <summary>
	/// The constructor ignores docContext, so each subclass must set documentHandlerRef itself, and
	/// db_connection too if it uses it.
	/// </summary>
	public ExceptionHandlerBase(DocumentHandler docContext)
	{
	}
}


public class SignExceptionHandler : ExceptionHandlerBase
{
	public SignExceptionHandler(DocumentHandler docContext)
 : base(docContext)
		=> documentHandlerRef = docContext;

	public async Task<SignResult> ExceptionHandle(Func<Task<SignResult>> action)
	{
		try
		{
			return await action.Invoke();
		}
		catch (SignTimeStampException e)
		{
			log.Warn("Помилка підпису: " + e.Message);
			log.Warn(e.StackTrace);
			return new SignResult { IsSucces = false, IsCritical = false };
		}
		catch (SignTimeStampBrokenException e)
		{
			log.Warn("Помилка підпису: " + e.Message);
			log.Warn(e.StackTrace);
			return new SignResult { IsSucces = false, IsCritical = false };
		}
		catch (Exception ex)
		{
			log.Warn("Помилка підпису: " + ex.Message);
			log.Warn(ex.StackTrace);
			// A bare throw rethrows with the original stack trace, so callers see where the
			// failure really happened.
			throw;
		}
	}
}
