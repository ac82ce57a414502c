/*
 * Queues fiscal documents in the local database for later sending. Each document gets a reserved
 * offline id, a hash of its XML, the previous document's hash, and a counter increment. If a
 * document arrives while offline mode is not active, an offline-begin document is first inserted
 * from the next reserved id and offline is marked active. The incoming document is then re-chained
 * to that begin document's hash and to the new counter. Readers take the head of the queue, and
 * sent items go to the archive; only AcceptDocumentToHandle takes queueLocker.
 */
using pRRO.Database;
using pRRO.Database.Models;
using pRRO.GlobalConfig;
using pRRO.Sync;
using Resto.Front.Api;
using Resto.Front.Api.pRRO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Resto.Front.Api.UI;
using System.Xml.Linq;
using DFS;
using ExceptionsLibrary;
using System.Xml;
using ChequeXmlModel;

namespace Resto.Front.Api.pRRO
{
    public class QueueHandler
    {
        DocumentHandler documentHandler;
        string pathToDb;
        /// <summary>
        /// Public lock serializing AcceptDocumentToHandle; MoveToArchive and the two readers do not
        /// take it.
        /// </summary>
        public object queueLocker = new object();

        public QueueHandler(DocumentHandler _docHandler)
        {
            documentHandler = _docHandler;
            pathToDb = documentHandler.pathToDb;
        }

        //Record data to database and actualize document for receipt and duplicate
        public OperationResult AcceptDocumentToHandle(QueueElement offlineEntity)
        {
            // The lock spans two separate database transactions, so concurrent calls cannot
            // interleave taking ids, incrementing DI or reading the previous hash.
            lock (queueLocker)
            {
                // Set in the first transaction and read after it commits, so the previous hash is
                // re-read only once the begin document is saved.
                bool prevHashNeedChange = false;
                string returnOfflineId = null;

                documentHandler.db_connection.SetChangesToDb(db =>
                {
                    // ToOffline and OfflineZRep documents get no offline id and never trigger an
                    // offline-begin document.
                    if (offlineEntity.Type != PacketFormat.ToOffline
                    && offlineEntity.Type != PacketFormat.OfflineZRep)
                    {
                        // если следующим документом в очереди не является "неввезение в офлайн"
                        // то создаем и присваиваем id офлайн документам

                        bool canGoOffline = db.OfflineQueues.Count() != 0
                            && db.OfflineQueues.FirstOrDefault(q => q.Type == PacketFormat.ToOffline) == null
                            ? !db.PRRO_Info.FirstOrDefault().OfflineIsActive
                            : true;

                        // canGoOffline is true for an empty queue or one holding a ToOffline
                        // document, and otherwise equals !OfflineIsActive. In every case this
                        // condition reduces to offline not being active yet.
                        if (!db.PRRO_Info.First().OfflineIsActive & canGoOffline)
                        {
                            // document offline id has to be rewritten

                            Offline_Ids offlineId = db.OfflineIds.First();
                            // The first reserved id is taken and removed so no later document
                            // reuses it.
                            string offrewrite_id = offlineId.Id;

                            db.OfflineIds.Remove(offlineId);

                            string offrewrite_xml = XMLCreator.SetOfflineIdForXML(documentHandler.xml_handler.createRQ(
                                documentHandler.xml_handler.createToOfflineNodeV2,
                                XMLCreator.getCurrentDateTime(),
                                documentHandler.GetPreviousHashFromDb()), offrewrite_id);

                            // The begin document is queued as OfflineBegin and hashed over its
                            // final XML, including the offline id.
                            QueueElement offRewriteQueueElem = new QueueElement
                                (offrewrite_xml, PacketFormat.OfflineBegin)
                            {
                                OfflineId = offrewrite_id,
                                PreviousHashSum = documentHandler.GetPreviousHashFromDb(),
                                Hash_sum = DFSconnector.getHash(Encoding.UTF8.GetBytes(offrewrite_xml))
                            };

                            Logger.GetLogger().Info($"Create 'to offline' document in db: {offrewrite_xml}, and hashSum {offRewriteQueueElem.Hash_sum}");

                            // save MAC of document bufferice to session
                            db.Sessions.First().Last_MAC = offRewriteQueueElem.Hash_sum;
                            db.PRRO_Info.FirstOrDefault().DI++;
                            db.PRRO_Info.FirstOrDefault().LastDocumentDate = DateTime.Now;
                            db.OfflineQueues.Add(offRewriteQueueElem);

                            db.OfflineTimer.FirstOrDefault().OfflineCount += 1;
                            db.OfflineTimer.FirstOrDefault().LastOfflineStart = DateTime.Now;

                            db.PRRO_Info.First().OfflineIsActive = true;
                            db.PRRO_Info.First().OfflineEnabledDate = DateTime.Now;

                            // Committed here so the previous-hash reads after this transaction see
                            // the begin document's state.
                            db.SaveChanges();

                            prevHashNeedChange = true;
                            offlineEntity.Xml = XMLCreator.UpdateDIForXML(offlineEntity.Xml, db.PRRO_Info.FirstOrDefault().DI);
                        }
                    }
                });

                // Re-chains the incoming document after the begin document by replacing its stored
                // previous hash and the MAC inside its XML.
                if (prevHashNeedChange)
                {
                    offlineEntity.PreviousHashSum = documentHandler.GetPreviousHashFromDb();
                    offlineEntity.Xml = XMLCreator.UpdateMacForXML(offlineEntity.Xml, documentHandler.GetPreviousHashFromDb());
                }

                documentHandler.db_connection.SetChangesToDb(db =>
                {
                    if (offlineEntity.Type != PacketFormat.ToOffline
                    && offlineEntity.Type != PacketFormat.OfflineZRep)
                    {
                        //Job with offline ids
                        Offline_Ids offlineId = db.OfflineIds.First();
                        // returnOfflineId stays null for ToOffline and OfflineZRep, and that null
                        // is what the result carries.
                        returnOfflineId = offlineId.Id;
                        offlineEntity.OfflineId = returnOfflineId;

                        db.OfflineIds.Remove(offlineId);

                        // The id is written into the XML before hashing, because the hash must
                        // cover the final XML; changing the XML afterwards would break the hash
                        // chain.
                        offlineEntity.Xml = XMLCreator.SetOfflineIdForXML(offlineEntity.Xml, returnOfflineId);
                    }

                    var hashSum = DFSconnector.getHash(Encoding.UTF8.GetBytes(offlineEntity.Xml));

                    offlineEntity.Hash_sum = hashSum;
                    offlineEntity.PreviousHashSum = documentHandler.GetPreviousHashFromDb();
                    Logger.GetLogger().Info($"Create document in db: {offlineEntity.Xml}, and hashSum: {hashSum}");
                    //Save actual document (create, validate or refund)
                    db.OfflineQueues.Add(offlineEntity);

                    db.PRRO_Info.FirstOrDefault().DI += 1;

                    db.Sessions.First().Last_MAC = hashSum;
                    db.PRRO_Info.FirstOrDefault().LastDocumentDate = DateTime.Now;

                    // A ToOffline document closes offline mode. The elapsed offline time is added
                    // in seconds: a start at 10:00:00 and a now of 10:05:30 adds 330 to
                    // MonthlyToOfflineTimer.
                    if (offlineEntity.Type == PacketFormat.ToOffline)
                    {
                        db.PRRO_Info.First().OfflineIsActive = false;
                        db.PRRO_Info.First().IgnoreOfflineTime = false;
                        db.PRRO_Info.First().OfflineEnabledDate = DateTime.MinValue;

                        Logger.GetLogger().Info("Відмічаємо у базі пРРО як онлайн");

                        db.OfflineTimer.FirstOrDefault().MonthlyToOfflineTimer += (int)(DateTime.Now
                            - db.OfflineTimer.FirstOrDefault().LastOfflineStart).TotalSeconds;
                        db.OfflineTimer.FirstOrDefault().LastOnlineStart = DateTime.Now;
                    }
                    db.SaveChanges();

                    // A file copy is written only when the setting is present and true.
                    if (ConfigHandler.GetSettings().SaveChequesAsFiles.HasValue)
                    {
                        if (ConfigHandler.GetSettings().SaveChequesAsFiles.Value)
                        {
                            ToFileSaver.WriteInFile(offlineEntity.Xml, offlineEntity.OfflineId, (int)offlineEntity.Type);
                        }
                    }
                });

                return new OperationResult
                {
                    id = returnOfflineId,
                    isSuccess = true,
                    hashSum = offlineEntity.Hash_sum
                };
            }
        }

        /// <summary>
        /// Removes the element from the queue and adds an archived copy in one SaveChanges, so both
        /// happen or neither does.
        /// </summary>
        public void MoveToArchive(QueueElement offlineCheque)
        {
            documentHandler.db_connection.SetChangesToDb(db =>
            {
                db.Entry(offlineCheque).State = System.Data.Entity.EntityState.Deleted;
                db.ArchivedDocuments.Add(new ArchivedQueueElement(offlineCheque));
                db.SaveChanges();
            });
        }

        /// <summary>
        /// Returns the head of the queue, or null when it is empty.
        /// </summary>
        public QueueElement GetFirstQueueElement()
        {
            return documentHandler.db_connection.GetEntityFromDb(db => db.OfflineQueues.FirstOrDefault());
        }

        /// <summary>
        /// Same result as GetFirstQueueElement, reached through an explicit count check before
        /// First.
        /// </summary>
        public QueueElement GetNextDocumentFromQueue()
        {
            return documentHandler.db_connection.GetEntityFromDb(db =>
            {
                if (db.OfflineQueues.Count() != 0)
                {
                    return db.OfflineQueues.First();
                }

                return null;
            });
        }
    }
}
