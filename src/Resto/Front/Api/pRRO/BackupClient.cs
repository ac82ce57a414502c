/*
 * Periodically uploads the locally stored Z-reports for one fiscal number to a backup server over
 * TLS. The constructor stores the database connector and the number, then arms a timer, and each
 * tick runs SynchronizeAsync on a pool thread. The exchange sends the number and the current DI,
 * reads the server's last report, picks the newer local Z_Reports and sends them. A successful
 * exchange deletes the timer, while a failure other than authentication re-arms it with the
 * defaults. SetTimer, DeleteTimer and Dispose all share the single timer field.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BackupServer.Model;
using pRRO.Database;
using pRRO.Database.Models;
using SerializeModels;

namespace Resto.Front.Api.pRRO
{
	public class BackupClient : IDisposable
	{
		private Timer timer;
		
		/// <summary>
		/// The repeat period is 3600000 ms, which is one hour.
		/// </summary>
		private const int timerDelay = 3600000;
		/// <summary>
		/// The first tick comes 30000 ms, or 30 seconds, after the timer is armed.
		/// </summary>
		private const int timerStart = 30000;
		private static int port = 8877;
		private static string address  = "backup-server.example";

		private SqlConnector db_connector;
		
		private string fNumber;
		public BackupClient(string fn, SqlConnector db_context)
		{
			db_connector = db_context;
			fNumber = fn;
			PluginContext.Log.Info("Create backup client " + fNumber);
			SetTimer(timerDelay, timerStart);
		}

		public void SetTimer(int period = timerDelay, int firstStart = timerStart)
		{
			// The first call creates the timer; later calls only reschedule it, so callbacks never
			// stack on a second timer.
			if (timer == null)
			{
				PluginContext.Log.Info("Set backup timer: start " + firstStart / 1000 +
				                       " sec, repeat " + period /1000 + " sec, " + fNumber);
				timer = new Timer(async (state) => {
					await SynchronizeAsync();
				}, this, firstStart, period);
			}
			else
			{
				timer.Change(firstStart, period);
				PluginContext.Log.Info("Change backup timer: " + timer.Change(firstStart, period));
			}
		}

		public void DeleteTimer()
		{
			PluginContext.Log.Info("Delete backup timer " + fNumber);
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
		}

		/// <summary>
		/// The whole exchange uses synchronous socket calls inside Task.Run, so the timer thread is
		/// not blocked.
		/// </summary>
		public Task SynchronizeAsync()
		{
			return Task.Run(() =>
			{
				TcpClient client = new TcpClient();
				NetworkStream stream = null;
				PluginContext.Log.Info("Start exchange with backup server: " + fNumber);
				try
				{
					client.Connect(address, port);
					stream = client.GetStream();
					SslStream sslStream =
						new SslStream(stream, false, ValidateServerCertificate, null);
					sslStream.AuthenticateAsClient(address);
					var requestExchange = new RequestExchange();
					// The exchange runs inside the callback passed to SetChangesToDb, which
					// supplies the context db that the report queries use.
					db_connector.SetChangesToDb(db =>
					{
						requestExchange.FN = fNumber;
						requestExchange.currentDI = db.PRRO_Info.FirstOrDefault().DI;
						SerializeHelpers.SerializeAndSend(sslStream, requestExchange);
						var answer = SerializeHelpers.DeserializeFromStream<RequestAnswer>(sslStream);
						PluginContext.Log.Info("Last report on server: " + answer.lastReportId + ", " + fNumber);

						List<Z_Reports> zReports;
						// The newest local report is chosen by CreatedDate. If its Fiscal_Id
						// equals the server's last id, only reports numbered above the server's
						// lastReportNumber are sent.
						if (answer.lastReportId == db.ZReports.OrderByDescending(x => x.CreatedDate).FirstOrDefault()?.Fiscal_Id)
						{
							zReports = db.ZReports.Where(x => x.Number > answer.lastReportNumber).ToList();
						}
						else
						{
							PluginContext.Log.Info("Last report on server inconsistent to local report");
							// If the server's last id matches an older local report created at
							// time T, every report created after T is sent. If it matches none,
							// every local report is sent.
							var findedReport = db.ZReports.FirstOrDefault(y => y.Fiscal_Id == answer.lastReportId);
							if (findedReport != null)
							{
								zReports = db.ZReports.Where(i => i.CreatedDate > findedReport.CreatedDate).ToList();
							}
							else
							{
								zReports = db.ZReports.ToList();
							}
						}
						var reports = new List<Report>();
						for (int i = 0; i < zReports.Count; i++)
						{
							reports.Add(new Report(fNumber, zReports[i].Report, zReports[i].CreatedDate, zReports[i].Fiscal_Id, zReports[i].Number));
						}
						PluginContext.Log.Info("Prepare reports for sending: " + reports.Count() + ", " + fNumber);
						SerializeHelpers.SerializeArrayAndSend(sslStream, reports);
						sslStream.Close();
						stream.Close();
						client.Close();
						// After a successful upload, further periodic exchanges stop.
						DeleteTimer();
					});
				}
				catch (AuthenticationException authException)
				{
					PluginContext.Log.InfoFormat("Exception: {0}", authException.Message);
					if (authException.InnerException != null)
					{
						PluginContext.Log.InfoFormat("Inner exception: {0}", authException.InnerException.Message);
					}
					client.Close();
				}
				catch (Exception e)
				{
					// A SocketException, such as an unreachable server, is not logged. Other
					// exceptions are logged along with their whole inner-exception chain.
					if (e.GetType() != typeof(SocketException))
					{
						while (e != null)
						{
							PluginContext.Log.Warn(e.Message);
							PluginContext.Log.Warn(e.StackTrace);
							e = e.InnerException;
						}
					}
					client.Close();
					// Re-arming with the defaults retries after 30 seconds and then hourly.
					SetTimer();
				}
			});
		}

		/// <summary>
		/// The certificate is accepted only when there are no policy errors. Otherwise
		/// AuthenticateAsClient fails with the AuthenticationException that is caught above.
		/// </summary>
		public static bool ValidateServerCertificate(
			object sender,
			X509Certificate certificate,
			X509Chain chain,
			SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors == SslPolicyErrors.None)
				return true;

			PluginContext.Log.Info($"Certificate error: {sslPolicyErrors}");

			// Do not allow this client to communicate with unauthenticated servers.
			return false;
		}

		/// <summary>
		/// No connection is held between exchanges, so stopping the timer is all the cleanup
		/// needed.
		/// </summary>
		public void Dispose()
		{
			DeleteTimer();
		}
	}
}
