/*
 * Periodically pushes the locally archived fiscal documents to a backup server over TLS and stores
 * the revision the server reports back. The constructor makes sure a synchronization row exists,
 * then starts a timer that runs SynchronizeAsync 30 seconds later and then every hour, skipping a
 * tick while the previous exchange is still running. Each exchange connects, wraps the socket in
 * an SslStream and sends a hello message built from the stored row. It then compares the server's
 * reply with that row; when documents are needed it sends the full list, reads a final message and
 * saves its revision data. The client and connectionId fields are overwritten by each exchange and
 * used for closing the connection and for log lines.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.pRRO;
using SerializeModels;
using SerializeModels.CommonBackup.Model;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;


namespace pRRO.Sync
{
    class Synchronizer : IDisposable
    {

        static int port = 8877;
        static string address = "backup.example";

        static string syncTypeIdentifier = "DocumentsBackup";

        Task exchangeTask;
        CancellationToken _token;
        /// <summary>
        /// Timer period in milliseconds: 3600000 ms is one hour between exchanges, and timerStart
        /// of 30000 ms delays the first exchange by 30 seconds after construction.
        /// </summary>
        const int timerDelay = 3600000;
        const int timerStart = 30000;
        System.Threading.Timer timer;
        string dbPath;
        string fNumber;

        TcpClient client;

        public void NeedUpdate()
        {
        }
        /// <summary>
        /// A new Guid is set for each connection in GetConnectionClient; it only tags log lines so
        /// that one exchange can be followed through the log.
        /// </summary>
        Guid connectionId = Guid.Empty;

        public Synchronizer(string fn, string dbPath, CancellationToken token)
        {
            _token = token;
            fNumber = fn;
            this.dbPath = dbPath;
            using (var db = new Database_Context(dbPath))
            {
                // On first run this creates the row with revision 1 and new random database and
                // revision ids, so that SynchronizeAsync, which reads the first Synchronization
                // row, finds one.
                var syncInfo = db.Synchronization.FirstOrDefault(x => x.SyncType.Equals(syncTypeIdentifier));
                if (syncInfo == null)
                {
                    Logger.GetLogger().Info("Add sync information row in table");
                    db.Synchronization.Add(new Database.Models.Synchronization
                    {
                        SyncType = syncTypeIdentifier,
                        DatabaseId = Guid.NewGuid().ToString(),
                        Revision = 1,
                        RevisionId = Guid.NewGuid().ToString(),
                    });
                    db.SaveChanges();
                }
            }
            // exchangeTask?.IsCompleted != false is true when no exchange has run yet (null !=
            // false) or the last one has finished, and false while one is running, so timer ticks
            // do not start overlapping exchanges.
            timer = new System.Threading.Timer(_ => { if (exchangeTask?.IsCompleted != false) exchangeTask = SynchronizeAsync(); }, null, timerStart, timerDelay);
        }

        public async System.Threading.Tasks.Task SynchronizeAsync()
        {
            Logger.GetLogger().Info("Start exchange with backup server: " + fNumber);
            try
            {
                // Устанавливаем соединение с сервером
                client = await GetConnectionClient();

                // Устанавливаем SSL-соединение
                Stream stream = await GetConnectionStream(client);

                Logger.GetLogger().Info(string.Format("Connection established for {0} with id {1}", fNumber, connectionId));

                using (var db = new Database_Context(dbPath))
                {
                    var syncInformationInDb = db.Synchronization.FirstOrDefault();
                    var helloMessage = new ExchangeMessage
                    {
                        databaseId = syncInformationInDb.DatabaseId,
                        FN = fNumber,
                        lastDocumentId = syncInformationInDb.LastDocumentNumber,
                        revision = syncInformationInDb.Revision,
                        revisionId = syncInformationInDb.RevisionId
                    };

                    // Отправляем данные о синхронищации серверу
                    var serverMessage = await SendHandshakeAsync(stream, helloMessage);

                    // Documents are sent only when the server knows this database identity; for
                    // any other identity the connection is closed without a reply.
                    if (serverMessage.databaseId == syncInformationInDb.DatabaseId) // базы синхронизированы
                    {
                        // Up to date when the server holds this revision and no archived document
                        // is newer than its last one; the exchange ends here.
                        if (serverMessage.revision == syncInformationInDb.Revision && !db.ArchivedDocuments.Any(x => x.Id > serverMessage.lastDocumentId))
                        {
                            EndConnection(client);
                            return;
                        }

                        // Every archived document is projected, not only those newer than the
                        // server's last id, and each is tagged with this register's fiscal number;
                        // ToList runs the query before sending.
                        var dataForServer = db.ArchivedDocuments.Select(x => new Document
                        {
                            Xml = x.Xml,
                            Id = x.Id,
                            documentNumber = x.Document_number,
                            documentHashsum = x.Hash_sum,
                            createdDate = x.CreatedDate,
                            documentType = (int)x.Type,
                            fiscalNumber = fNumber
                        });
                        await SendDocumentslistAsync(stream, dataForServer.ToList());

                        var serverFinalMessage = await GetServerFinalMessage(stream);
                        // The local state is replaced by whatever the server returns, so the next
                        // hello message and the up-to-date check both use the server's latest
                        // revision and last document id.
                        syncInformationInDb.Revision = serverFinalMessage.revision;
                        syncInformationInDb.RevisionId = serverFinalMessage.revisionId;
                        syncInformationInDb.LastExchange = DateTime.Now;
                        syncInformationInDb.LastDocumentNumber = serverFinalMessage.lastDocumentId;
                        await db.SaveChangesAsync();
                    }
                }
                EndConnection(client);
            }
            catch (AuthenticationException e)
            {   // Ошибка аунтефикации - какой-то глобальный сбой
                // Authentication failures, such as a rejected server certificate during the TLS
                // handshake, are logged at info level, with the inner exception's message when
                // there is one.
                PluginContext.Log.InfoFormat("Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    PluginContext.Log.InfoFormat("Inner exception: {0}", e.InnerException.Message);
                }
                // В любом случае закрываем клиента
                client?.Close();
            }
            catch (Exception e)
            {   // Некоторые ошибки связи - надо залогиниь
                // This is an exact type comparison: a plain SocketException, such as an
                // unreachable server, is not logged, but subclasses of it and all other errors are
                // logged as warnings.
                if (e.GetType() != typeof(SocketException))
                {
                    PluginContext.Log.Warn("Error connection to backup server " + e.Message);
                }
                EndConnection(client);
            }
        }

        async Task<TcpClient> GetConnectionClient()
        {
            TcpClient client = new TcpClient();
            await client.ConnectAsync(address, port);
            connectionId = Guid.NewGuid();
            return client;
        }

        void EndConnection(TcpClient client)
        {
            if (client != null)
            {

                client.Close();
            }
        }

        async Task<Stream> GetConnectionStream(TcpClient client)
        {
            NetworkStream stream = client.GetStream();

            // With leaveInnerStreamOpen set to false, closing the SslStream also closes the
            // network stream; the server certificate goes to
            // BackupClient.ValidateServerCertificate, and address is the expected host name.
            SslStream sslStream = new SslStream(stream, false, BackupClient.ValidateServerCertificate, null);
            await sslStream.AuthenticateAsClientAsync(address);
            return sslStream;
        }

        async Task<ExchangeMessage> SendHandshakeAsync(Stream stream, ExchangeMessage message)
        {
            // The blocking serializer calls run on a pool thread. The reply is read from the same
            // stream right after the hello is written, so the server must answer before anything
            // else is sent.
            return await Task.Run(() =>
            {
                SerializeHelpers.SerializeAndSend<ExchangeMessage>(stream, message);

                Logger.GetLogger().Info(string.Format("Send handshake to server {0}", connectionId));

                return SerializeHelpers.DeserializeFromStream<ExchangeMessage>(stream);
            });
        }


        async Task SendDocumentslistAsync(Stream stream, IList<Document> documents)
        {

            Task t = Task.Run(() =>
            {
                SerializeHelpers.SerializeArrayAndSend(stream, documents);
            });
            // This is logged as soon as the send starts, so the line does not mean the documents
            // were delivered.
            Logger.GetLogger().Info(string.Format("Send documents count {0}, {1}", documents.Count(), connectionId));
            await t;
        }

        Task<ExchangeMessage> GetServerFinalMessage(Stream stream)
        {
            // Starts the read and returns the task without awaiting it, so the log line below is
            // written before the final message arrives.
            Task<ExchangeMessage> t = Task.Run(() =>
            {
                return SerializeHelpers.DeserializeFromStream<ExchangeMessage>(stream);
            });
            Logger.GetLogger().Info(string.Format("Get server final handshake {0}", connectionId));
            return t;

        }

        public void Dispose()
        {
            // Stops further timer ticks only; an exchange that is already running keeps going
            // until it ends.
            timer?.Dispose();
        }
    }
}
