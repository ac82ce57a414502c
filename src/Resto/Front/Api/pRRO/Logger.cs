/*
 * A single shared logger, created on the first call to GetLogger. Info, Warn, Error and
 * one-argument InfoFormat messages go to PluginContext.Log, and LogBytes can dump a byte array as
 * hex.
 */
namespace Resto.Front.Api.pRRO;

using System.Text;

public class Logger
{
	private static Logger logger;

	private Logger() { }

	public static Logger GetLogger()
	{
		if (logger == null)
		{
			logger = new Logger();
		}
		return logger;
	}

	public void LogBytes(byte[] data, bool isWrite)
	{
		var str = new StringBuilder();
		foreach (var dataByte in data)
		{
			// Each byte is written as upper-case hex without padding, followed by a space, so 10
			// and 255 become "0xA 0xFF ".
			str.AppendFormat("0x{0:X} ", dataByte);
		}

		PluginContext.Log.Info((isWrite ? "Write: " : "Read: ") + str.ToString());
	}

	public void Info(string message)
	{
		PluginContext.Log.Info(message);
	}

	public void InfoFormat(string message, object arg)
	{
		PluginContext.Log.InfoFormat(message, arg);
	}

	public void InfoFormat(string format, object arg0, object arg1)
	{
	}

	public void InfoFormat(string format, object arg0, object arg1, object arg2)
	{
	}

	public void InfoFormat(string format, params object[] args)
	{
	}

	public void Error(string message)
	{
		PluginContext.Log.Error(message);
	}

	public void Warn(string message)
	{
		PluginContext.Log.Warn(message);
	}
}
