/*
 * Builds and edits the XML request documents for a software cash register. Each createRQ variant
 * wraps a body node, supplied by a callback, in an RQ root. The root holds a DAT header with the
 * fiscal number, tax number and DI from the database, then a TS timestamp and a MAC element
 * carrying the previous hash. The body builders produce C nodes for receipts, cash in and out, and
 * service commands, and a Z node for the shift report; they read taxes, sessions and payment
 * totals through the DocumentHandler's database connection. Static helpers later reload a
 * serialized document to read or rewrite its MAC, offline ID, DI, T code or TS. Tax and fee
 * amounts come from CalculateBaseTaxesSum and CalculateAdditionalFeeSum, which look taxes up in
 * the handler's tax list.
 */
namespace Resto.Front.Api.pRRO
{
    using global::pRRO;
    using global::pRRO.Database;
    using global::pRRO.Database.Models;
    using global::pRRO.Helpers;
    using DFS;
    using Resto.Front.Api.Data.Assortment;
    using StringExtensions;
    using StringExtensions.PaymentTransaction;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Instances that build requests, receipts or Z reports must come from the DocumentHandler
    /// constructor, because those members reach the database and the tax list through
    /// DocHandlerRef. The static members need no instance and work only on XML strings or dates.
    /// </summary>
    public class XMLCreator
    {
        /// <summary>
        /// Set only by the DocumentHandler constructor. It supplies db_connection and taxes_list to
        /// the createRQ variants, createCheque_node, createZ_node and both tax calculations, and
        /// each of these dereferences it without a null check.
        /// </summary>
        private DocumentHandler DocHandlerRef;
        /// <summary>
        /// Supplies FiscalNumber and TaxNumber for the DAT header's FN and TN, PnTypeName for the
        /// TN prefix in createRQ, and FiscalNumber again for the receipt's E.FN.
        /// </summary>
        public PrroCashRegisterSettings fiscal_settings;

        /// <summary>
        /// Sent unchanged as the H.SIZE attribute by createGetOfflineIdsV2_node. It is kept as a
        /// string because it goes straight into an attribute value.
        /// </summary>
        private static string offlineIdsCount = "2000";

        /// <summary>
        /// Leaves DocHandlerRef null. An instance made this way can only use members that avoid it,
        /// such as createToOfflineNodeV2 and createToOnlineNodeV2; createRQ, createCheque_node,
        /// createZ_node and the tax calculations would throw NullReferenceException.
        /// </summary>
        public XMLCreator(ref PrroCashRegisterSettings fr_settings)
        {
            fiscal_settings = fr_settings;
        }

        /// <summary>
        /// This is the constructor for anything that builds requests, receipts or reports. It links
        /// the creator to the handler's database connection and tax list and takes the handler's
        /// fr_settings as the fiscal settings.
        /// </summary>
        public XMLCreator(in DocumentHandler docHandlerRef)
        {
            DocHandlerRef = docHandlerRef;
            fiscal_settings = docHandlerRef.fr_settings;
        }

        /// <summary>
        /// The callback receives this same XmlDocument and must return a node created by it,
        /// because AppendChild throws ArgumentException for a node owned by another document.
        /// dateTime goes into the TS element unchanged. It has to be in yyyyMMddHHmmss form, as
        /// getCurrentDateTime produces, because GetFormationDateTimeFromXml parses it back with
        /// that exact layout. prevCheckHash becomes the MAC text.
        /// </summary>
        public string createRQ(Func<XmlDocument, XmlNode> c_node, string dateTime, string prevCheckHash)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            XmlElement root;
            //createRQ
            xmldecl = doc.CreateXmlDeclaration("1.0", "windows-1251", null);  // указываем кодировку XML.. документа
            // The document is still empty here, so root is null. InsertBefore with a null
            // reference node appends, which makes the declaration the first child. This must
            // happen before RQ is appended, or the declaration would follow the root.
            root = doc.DocumentElement;
            xmldecl.Encoding = "windows-1251";  //записываем  в первой строке тэгами .. ? что это ??
            doc.InsertBefore(xmldecl, root); //"вставляем перед ним"
            XmlNode RQ = doc.CreateElement("RQ"); //формируем элемент(узел)
            XmlAttribute RQ_V = doc.CreateAttribute("V"); //запись в "" формируем атрибут для элемента(в узел)
            RQ_V.Value = "1";
            RQ.Attributes.Append(RQ_V); //записываем атрибут в элемент
            doc.AppendChild(RQ);  //добавляем созданное в конец дерева = в конец документа
            XmlNode DAT = doc.CreateElement("DAT");
            XmlAttribute DAT_FN = doc.CreateAttribute("FN");
            DAT_FN.Value = fiscal_settings.FiscalNumber.Value;
            DAT.Attributes.Append(DAT_FN);
            XmlAttribute DAT_TN = doc.CreateAttribute("TN");
            // The TN prefix is PnTypeName when it has text, otherwise the literal "ПН "; a space
            // and TaxNumber follow. With PnTypeName empty and TaxNumber 1234 the value is "ПН
            // 1234". createRQ_PayIO and createRQ_Check always use the literal prefix.
            DAT_TN.Value = !String.IsNullOrEmpty(fiscal_settings.PnTypeName?.Value) 
                ? fiscal_settings.PnTypeName.Value + " " + fiscal_settings.TaxNumber.Value 
                : "ПН " + fiscal_settings.TaxNumber.Value;
            DAT.Attributes.Append(DAT_TN);
            XmlAttribute DAT_ZN = doc.CreateAttribute("ZN");
            DAT_ZN.Value = "";
            DAT.Attributes.Append(DAT_ZN);
            XmlAttribute DAT_DI = doc.CreateAttribute("DI");
            string DI_number = null;
            // The callback copies DI from the first PRRO_Info row into DI_number, which the next
            // lines read. If the table has no row, FirstOrDefault returns null and the .DI access
            // throws, so building any request needs that row.
            DocHandlerRef.db_connection.SetChangesToDb(db =>
            {
                DI_number = db.PRRO_Info.FirstOrDefault().DI.ToString();
            });
            DAT_DI.Value = DI_number;
            DAT.Attributes.Append(DAT_DI);
            XmlAttribute DAT_V = doc.CreateAttribute("V");
            DAT_V.Value = "1";
            DAT.Attributes.Append(DAT_V);
            XmlAttribute DAT_DT = doc.CreateAttribute("DT");
            DAT_DT.Value = "0";
            DAT.Attributes.Append(DAT_DT);
            RQ.AppendChild(DAT);

            // The body lands after DAT's attributes and before TS, so TS is always DAT's last
            // child. GetXmlFormationTime relies on TS being the first TS element in document
            // order, which holds while no body builder adds a TS element of its own.
            DAT.AppendChild(c_node(doc));
            
            XmlNode TS = doc.CreateElement("TS");
            TS.InnerText = dateTime;
            DAT.AppendChild(TS);
            XmlNode MAC = doc.CreateElement("MAC");
            // MAC is a child of RQ next to DAT, not inside DAT. UpdateMacForXML,
            // GetCurrentMacForXML, SetOfflineIdForXML and DeleteOfflineIdFromXML find it later by
            // tag name.
            MAC.InnerText = prevCheckHash;
            RQ.AppendChild(MAC);

            // Serialization goes through StringWriter and XmlTextWriter, then
            // GetPartEncodedString. Every helper below that rewrites a document ends the same way,
            // so all strings this class returns pass through that extension.
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Same layout as createRQ, but the decimal sum is forwarded to the callback. That matches
        /// the signatures of createPayIn_node and createPayOut_node, so either can be passed
        /// directly.
        /// </summary>
        public string createRQ_PayIO(Func<XmlDocument, decimal, XmlNode> c_node, decimal sum, string dateTime, string prevCheckHash)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            XmlElement root;
            //createRQ
            xmldecl = doc.CreateXmlDeclaration("1.0", "windows-1251", null);  // указываем кодировку XML.. документа
            root = doc.DocumentElement;
            xmldecl.Encoding = "windows-1251";  //записываем  в первой строке тэгами .. ? что это ??
            doc.InsertBefore(xmldecl, root); //"вставляем перед ним"
            XmlNode RQ = doc.CreateElement("RQ"); //формируем элемент(узел)
            XmlAttribute RQ_V = doc.CreateAttribute("V"); //запись в "" формируем атрибут для элемента(в узел)
            RQ_V.Value = "1";
            RQ.Attributes.Append(RQ_V); //записываем атрибут в элемент
            doc.AppendChild(RQ);  //добавляем созданное в конец дерева = в конец документа
            XmlNode DAT = doc.CreateElement("DAT");
            XmlAttribute DAT_FN = doc.CreateAttribute("FN");
            DAT_FN.Value = fiscal_settings.FiscalNumber.Value;
            DAT.Attributes.Append(DAT_FN);
            XmlAttribute DAT_TN = doc.CreateAttribute("TN");
            // Unlike createRQ, TN always starts with the literal prefix and ignores PnTypeName.
            DAT_TN.Value = "ПН " + fiscal_settings.TaxNumber.Value;
            DAT.Attributes.Append(DAT_TN);
            XmlAttribute DAT_ZN = doc.CreateAttribute("ZN");
            DAT_ZN.Value = "";
            DAT.Attributes.Append(DAT_ZN);
            XmlAttribute DAT_DI = doc.CreateAttribute("DI");
            string DI_number = null;
            // Same DI lookup as in createRQ; it needs a PRRO_Info row.
            DocHandlerRef.db_connection.SetChangesToDb(db =>
            {
                DI_number = db.PRRO_Info.FirstOrDefault().DI.ToString();
            });
            DAT_DI.Value = DI_number;
            DAT.Attributes.Append(DAT_DI);
            XmlAttribute DAT_V = doc.CreateAttribute("V");
            DAT_V.Value = "1";
            DAT.Attributes.Append(DAT_V);
            XmlAttribute DAT_DT = doc.CreateAttribute("DT");
            DAT_DT.Value = "0";
            DAT.Attributes.Append(DAT_DT);
            RQ.AppendChild(DAT);

            // The sum is passed through unformatted; the body builder rounds and formats it.
            DAT.AppendChild(c_node(doc, sum));
            
            XmlNode TS = doc.CreateElement("TS");
            TS.InnerText = dateTime;
            DAT.AppendChild(TS);
            XmlNode MAC = doc.CreateElement("MAC");
            MAC.InnerText = prevCheckHash;
            RQ.AppendChild(MAC);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// The cheque task and dateTime are forwarded to the callback, matching createCheque_node.
        /// As a result the same timestamp appears twice: as the E.TS attribute inside the body and
        /// as the TS element appended after it.
        /// </summary>
        public string createRQ_Check(Func<XmlDocument, Resto.Front.Api.Data.Device.Tasks.ChequeTask, string, XmlNode> c_node, Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, string dateTime, string prevCheckHash)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            XmlElement root;
            //createRQ
            xmldecl = doc.CreateXmlDeclaration("1.0", "windows-1251", null);  // указываем кодировку XML.. документа
            root = doc.DocumentElement;
            xmldecl.Encoding = "windows-1251";  //записываем  в первой строке тэгами .. ? что это ??
            doc.InsertBefore(xmldecl, root); //"вставляем перед ним"
            XmlNode RQ = doc.CreateElement("RQ"); //формируем элемент(узел)
            XmlAttribute RQ_V = doc.CreateAttribute("V"); //запись в "" формируем атрибут для элемента(в узел)
            RQ_V.Value = "1";
            RQ.Attributes.Append(RQ_V); //записываем атрибут в элемент
            doc.AppendChild(RQ);  //добавляем созданное в конец дерева = в конец документа
            XmlNode DAT = doc.CreateElement("DAT");
            XmlAttribute DAT_FN = doc.CreateAttribute("FN");
            DAT_FN.Value = fiscal_settings.FiscalNumber.Value;
            DAT.Attributes.Append(DAT_FN);
            XmlAttribute DAT_TN = doc.CreateAttribute("TN");
            // TN again uses the fixed prefix and ignores PnTypeName.
            DAT_TN.Value = "ПН " + fiscal_settings.TaxNumber.Value;
            DAT.Attributes.Append(DAT_TN);
            XmlAttribute DAT_ZN = doc.CreateAttribute("ZN");
            DAT_ZN.Value = "";
            DAT.Attributes.Append(DAT_ZN);
            XmlAttribute DAT_DI = doc.CreateAttribute("DI");
            string DI_number = null;
            // Same DI lookup as the other builders; a missing PRRO_Info row makes it throw.
            DocHandlerRef.db_connection.SetChangesToDb(db =>
            {
                DI_number = db.PRRO_Info.FirstOrDefault().DI.ToString();
            });
            DAT_DI.Value = DI_number;
            DAT.Attributes.Append(DAT_DI);
            XmlAttribute DAT_V = doc.CreateAttribute("V");
            DAT_V.Value = "1";
            DAT.Attributes.Append(DAT_V);
            XmlAttribute DAT_DT = doc.CreateAttribute("DT");
            DAT_DT.Value = "0";
            DAT.Attributes.Append(DAT_DT);
            RQ.AppendChild(DAT);

            // Any DeviceException that the receipt builder throws for bad tax or product data
            // leaves this method before serialization, so no string is returned.
            DAT.AppendChild(c_node(doc, chequeTask, dateTime));
            
            XmlNode TS = doc.CreateElement("TS");
            TS.InnerText = dateTime;
            DAT.AppendChild(TS);
            XmlNode MAC = doc.CreateElement("MAC");
            MAC.InnerText = prevCheckHash;
            RQ.AppendChild(MAC);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Runs inside GetEntityFromDb, so all db reads use one callback and the returned C is that
        /// call's result. Rows are added in a fixed order: a P per sale with optional D and S rows,
        /// an M per card payment, one M for cash, the E totals row and an optional L line. The
        /// counter n numbers these rows consecutively from 1.
        /// </summary>
        public XmlNode createCheque_node(XmlDocument doc, Resto.Front.Api.Data.Device.Tasks.ChequeTask cheque, string currentDate)
        {
            return DocHandlerRef.db_connection.GetEntityFromDb(db =>
            {
                XmlNode C = doc.CreateElement("C");
                XmlAttribute CT = doc.CreateAttribute("T");
                // T is "1" for a refund and "0" for a sale.
                if (cheque.IsRefund)
                    CT.Value = "1";
                else
                    CT.Value = "0";
                C.Attributes.Append(CT);
                // Running row number shared by every row type below. Each row reads n and then
                // advances it, so numbers never repeat within the receipt.
                int n = 1;
                List<Resto.Front.Api.Data.Device.Tasks.ChequeSale> Sales = cheque.Sales;
                // Maps each sale's TaxId to the sum of sale.Sum for that tax, and decides between
                // the single-tax and multi-tax layouts of E. For example, sales of 50.00 and 30.00
                // on tax "1" and 20.00 on tax "2" give {"1": 80.00, "2": 20.00}, a count of 2, and
                // therefore TX child rows.
                Dictionary<string, decimal> tax_Sums = new Dictionary<string, decimal>();

                foreach (var sale in Sales)
                {
                    // A sale with no TaxId aborts the whole receipt with a DeviceException naming
                    // the dish, before any XML is returned. The abort is logged first.
                    if (sale.TaxId == "" || sale.TaxId == null)
                    {
                        PluginContext.Log.Info("Abort. Check taxes for " + sale.Name);
                        throw new Resto.Front.Api.Exceptions.DeviceException($"Перевірте налаштування податків страви {sale.Name}");
                    }
                    // sale.Sum must have a value here and in the SM line below; a null Sum makes
                    // .Value throw InvalidOperationException.
                    if (!tax_Sums.ContainsKey(sale.TaxId))
                        tax_Sums.Add(sale.TaxId, sale.Sum.Value);
                    else
                        tax_Sums[sale.TaxId] += sale.Sum.Value;

                    XmlNode P = doc.CreateElement("P");
                    XmlAttribute N = doc.CreateAttribute("N");
                    N.Value = n.ToString();
                    P.Attributes.Append(N);
                    XmlAttribute C_att = doc.CreateAttribute("C");
                    C_att.Value = sale.Code;
                    P.Attributes.Append(C_att);
                    // NM is created here but appended only after CZD and any CD attributes, so in
                    // the output NM follows them.
                    XmlAttribute NM = doc.CreateAttribute("NM");
                    if (!string.IsNullOrEmpty(sale.CommodityMark))
                    {
                        // Marks are split on ';' and each non-blank piece becomes its own CA child
                        // of P. "A;;B" gives two CA children, because the empty middle piece is
                        // skipped.
                        foreach (string commodityMark in sale.CommodityMark.Split(';'))
                        {
                            if (!string.IsNullOrWhiteSpace(commodityMark))
                            {
                                XmlNode childNode = doc.CreateElement("CA");
                                XmlAttribute attribute = doc.CreateAttribute("CA");
                                attribute.Value = commodityMark;
                                childNode.Attributes.Append(attribute);

                                P.AppendChild(childNode);
                            }
                        }

                        // CD is considered only when marks exist. XmlAttributeCollection.Append
                        // replaces an attribute of the same name, so when several codes are listed
                        // only the last non-blank one remains on P.
                        if (!string.IsNullOrEmpty(sale.CommodityCode))
                        {
                            foreach (string comCode in sale.CommodityCode.Split(';'))
                            {
                                if (!string.IsNullOrWhiteSpace(comCode))
                                {
                                    XmlAttribute attribute = doc.CreateAttribute("CD");
                                    attribute.Value = comCode;
                                    P.Attributes.Append(attribute);
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(sale.Comment) && sale.Comment.IsExciseStamp())
                    {
                        XmlNode childNode = doc.CreateElement("CA");
                        XmlAttribute attribute = doc.CreateAttribute("CA");
                        attribute.Value = sale.Comment;
                        childNode.Attributes.Append(attribute);

                        P.AppendChild(childNode);
                    }

                    // product may be null. Only the third branch of the code search below uses it,
                    // and that branch checks for null first.
                    IProduct product = PluginContext.Operations.TryGetProductById(sale.ProductId);

                    string name_no_code = null;
                    bool includeCodeUktzed = false;
                    string codeUKTZED = null;

                    // The code search tries TaricCode, then the sale name, then the product's
                    // DescriptionForeign, and the first source that contains a code wins. When
                    // none does, the name is used unchanged and no CZD is written.
                    if (!string.IsNullOrWhiteSpace(sale.TaricCode) && sale.TaricCode.IsCodeInString())
                    {
                        includeCodeUktzed = true;
                        codeUKTZED = sale.TaricCode.FindCodeInString();
                    }
                    else if (sale.Name.IsCodeInName())
                    {
                        includeCodeUktzed = true;
                        codeUKTZED = sale.Name.FindCodeInString();
                    }
                    else if (product != null && product.DescriptionForeign.IsCodeInString())
                    {
                        includeCodeUktzed = true;
                        codeUKTZED = product.DescriptionForeign.FindCodeInString();
                    }
                    else
                    {
                        name_no_code = sale.Name;
                    }

                    if (includeCodeUktzed)
                    {
                        // The name is stripped of the code only when the name itself contains one,
                        // even when the code came from TaricCode or the product.
                        name_no_code = sale.Name.IsCodeInName() ? sale.Name.DeleteCodeFromName() : sale.Name;

                        // Any code length other than exactly 10 aborts the receipt with a
                        // DeviceException that shows the code found.
                        if (codeUKTZED.Length != 10)
                        {
                            throw new Resto.Front.Api.Exceptions.DeviceException($"Перевірте на коректність кода УКТЗЕД {codeUKTZED} (зокрема наявність спецсимволів).");
                        }

                        //перевірка чи коректність коду УКТЗЕД, чи наповнений він цифровими значеннями
                        includeCodeUktzed = Int32.TryParse(codeUKTZED, out int _);

                        // CZD is written whenever a code was found, with the text that
                        // FindCodeInString returned.
                        XmlAttribute CZD = doc.CreateAttribute("CZD");
                        CZD.Value = codeUKTZED;
                        P.Attributes.Append(CZD);
                    }

                    NM.Value = name_no_code;
                    P.Attributes.Append(NM);
                    XmlAttribute PRC = doc.CreateAttribute("PRC");
                    // Price and Amount must have values; the extension methods format the unit
                    // price for PRC and the quantity for Q.
                    PRC.Value = sale.Price.Value.getRoundSumFromDecimal();
                    P.Attributes.Append(PRC);
                    XmlAttribute Q = doc.CreateAttribute("Q");
                    Q.Value = sale.Amount.Value.getRoundQuantity();
                    P.Attributes.Append(Q);
                    XmlAttribute SM = doc.CreateAttribute("SM");
                    // SM is the line amount before adjustments: Sum plus DiscountSum minus
                    // IncreaseSum, with missing adjustments counted as 0. For example, Sum 90.00
                    // with DiscountSum 10.00 gives SM "100.00", and the D row below then carries
                    // the 10.00.
                    SM.Value = (sale.Sum.Value + sale.DiscountSum.GetValueOrDefault() - sale.IncreaseSum.GetValueOrDefault()).getRoundSumFromDecimal();
                    P.Attributes.Append(SM);
                    XmlAttribute TX = doc.CreateAttribute("TX");
                    TX.Value = sale.TaxId;
                    P.Attributes.Append(TX);
                    C.AppendChild(P);
                    // n is advanced right after P, so a following D or S row can point back with n
                    // - 1.
                    n += 1;

                    // A discount row is added only for a non-zero DiscountSum. With P at N=1, D
                    // gets N=2 and NI=1, and n ends at 3.
                    if (sale.DiscountSum.GetValueOrDefault() != 0)
                    {
                        XmlNode DS = doc.CreateElement("D");

                        XmlAttribute DS_N = doc.CreateAttribute("N");
                        DS_N.Value = n.ToString();
                        DS.Attributes.Append(DS_N);

                        XmlAttribute DS_NI = doc.CreateAttribute("NI");
                        DS_NI.Value = (n - 1).ToString();
                        DS.Attributes.Append(DS_NI);

                        XmlAttribute DS_SM = doc.CreateAttribute("SM");
                        // The discount amount is written as DiscountSum holds it; the row carries
                        // the sale's TaxId so the discount stays under the same tax.
                        DS_SM.Value = sale.DiscountSum.Value.getRoundSumFromDecimal();
                        DS.Attributes.Append(DS_SM);

                        //DS_TY = knda obov"ateln0
                        XmlAttribute DS_TY = doc.CreateAttribute("TY");
                        DS_TY.Value = "0";
                        DS.Attributes.Append(DS_TY);

                        //DS_TR = no tax includes
                        XmlAttribute DS_TR = doc.CreateAttribute("TR");
                        DS_TR.Value = "0";
                        DS.Attributes.Append(DS_TR);

                        XmlAttribute DS_TX = doc.CreateAttribute("TX");
                        DS_TX.Value = sale.TaxId;
                        DS.Attributes.Append(DS_TX);

                        C.AppendChild(DS);
                        n += 1;
                    }

                    // A markup row is added only for a non-zero IncreaseSum. NI is n - 1, the row
                    // just before it: P's number when there is no discount, or D's number when
                    // both exist. For example, P is 1, D is 2 and S is 3 with NI=2.
                    if (sale.IncreaseSum.GetValueOrDefault() != 0)
                    {
                        XmlNode SS = doc.CreateElement("S");

                        XmlAttribute SS_N = doc.CreateAttribute("N");
                        SS_N.Value = n.ToString();
                        SS.Attributes.Append(SS_N);

                        XmlAttribute SS_NI = doc.CreateAttribute("NI");
                        SS_NI.Value = (n - 1).ToString();
                        SS.Attributes.Append(SS_NI);

                        XmlAttribute SS_SM = doc.CreateAttribute("SM");
                        // The markup amount is written as IncreaseSum holds it; TY, TR and TX are
                        // set the same way as in the discount row.
                        SS_SM.Value = sale.IncreaseSum.Value.getRoundSumFromDecimal();
                        SS.Attributes.Append(SS_SM);

                        //DS_TY = knda obov"ateln0
                        XmlAttribute SS_TY = doc.CreateAttribute("TY");
                        SS_TY.Value = "0";
                        SS.Attributes.Append(SS_TY);

                        //DS_TR = no tax includes
                        XmlAttribute SS_TR = doc.CreateAttribute("TR");
                        SS_TR.Value = "0";
                        SS.Attributes.Append(SS_TR);

                        XmlAttribute SS_TX = doc.CreateAttribute("TX");
                        SS_TX.Value = sale.TaxId;
                        SS.Attributes.Append(SS_TX);

                        C.AppendChild(SS);
                        n += 1;
                    }
                }

                var cardPayments = cheque.CardPayments;
                // When the after-cheque text contains an RRN, that one text supplies the bank
                // details for every card payment. Otherwise each payment's own transaction data is
                // fetched inside the loop.
                string fromAfterChequeText = TransactionDataHelper.GetTransactionDataFromAfterChequeText(cheque);
                bool afterChequeText_containRRN = fromAfterChequeText.ContainRRN();


                // Sum of all card payments, used by the cash row to work out change.
                decimal cardPaymentSum = 0.00m;
                string cut_transaction_dataString = fromAfterChequeText;

                if (cardPayments.Count != 0)
                {
                    foreach (var pay in cardPayments)
                    {
                        if(!afterChequeText_containRRN)
                        {
                            // Replaced on every pass when the after-cheque text has no RRN, so
                            // each card row reads only its own payment's data.
                            cut_transaction_dataString = TransactionDataHelper.GetTransactionDataFromPayment(cheque, pay);
                        }
                        
                        cardPaymentSum += pay.Sum;
                        XmlNode M = doc.CreateElement("M");

                        XmlAttribute N_M = doc.CreateAttribute("N");
                        N_M.Value = n.ToString();
                        M.Attributes.Append(N_M);
                        XmlAttribute T_M = doc.CreateAttribute("T");
                        // Card rows use T "1"; the cash row below uses "0".
                        T_M.Value = "1";
                        M.Attributes.Append(T_M);
                        XmlAttribute NM = doc.CreateAttribute("NM");
                        NM.Value = pay.Name;
                        M.Attributes.Append(NM);
                        XmlAttribute SM = doc.CreateAttribute("SM");
                        SM.Value = pay.Sum.getRoundSumFromDecimal();
                        M.Attributes.Append(SM);

                        // Bank attributes are added only when the chosen transaction text contains
                        // an RRN. Each extracted value is added only if it is not null, so a
                        // partial text yields a partial set of attributes.
                        if (cut_transaction_dataString.ContainRRN())
                        {
                            string rrn = cut_transaction_dataString.GetRRN();
                            if(rrn != null)
                            {
                                XmlAttribute RRN_M = doc.CreateAttribute("RRN");
                                RRN_M.Value = rrn;
                                M.Attributes.Append(RRN_M);

                                // PC is added only for sales, never for refunds, and only together
                                // with an RRN.
                                if (!cheque.IsRefund)
                                {
                                    XmlAttribute PC_M = doc.CreateAttribute("PC");
                                    PC_M.Value = "ОПЛАТА";
                                    M.Attributes.Append(PC_M);
                                }

                            }
                            
                            string ps_name = cut_transaction_dataString.PaymentSystemName();
                            if (ps_name != null)
                            {
                                XmlAttribute PSNM_M = doc.CreateAttribute("PSNM");
                                PSNM_M.Value = ps_name;
                                M.Attributes.Append(PSNM_M);
                            }

                            string bank_Id = cut_transaction_dataString.BankId();
                            if (bank_Id != null)
                            {
                                XmlAttribute PA_M = doc.CreateAttribute("PA");
                                PA_M.Value = bank_Id;
                                M.Attributes.Append(PA_M);
                            }

                            string terminal_id = cut_transaction_dataString.PaymentTerminalId();
                            if (terminal_id != null)
                            {
                                XmlAttribute PB_M = doc.CreateAttribute("PB");
                                PB_M.Value = terminal_id;
                                M.Attributes.Append(PB_M);
                            }

                            string creditCard_num = cut_transaction_dataString.CreditCardNUmber();

                            if (creditCard_num != null)
                            {
                                XmlAttribute PD_M = doc.CreateAttribute("PD");
                                PD_M.Value = creditCard_num;
                                M.Attributes.Append(PD_M);
                            }

                            string confirm_code = cut_transaction_dataString.ConfirmationCode();
                            if (confirm_code != null)
                            {
                                XmlAttribute PE_M = doc.CreateAttribute("PE");
                                PE_M.Value = confirm_code;
                                M.Attributes.Append(PE_M);
                            }

                            string commission = cut_transaction_dataString.Commission();

                            if (commission != null)
                            {
                                XmlAttribute PF_M = doc.CreateAttribute("PF");
                                // Decimal.Parse uses the current culture and throws
                                // FormatException when the commission text does not parse, which
                                // aborts the receipt.
                                PF_M.Value = Decimal.Parse(commission).getRoundSumFromDecimal();
                                M.Attributes.Append(PF_M);
                            }
                        }

                        // A non-zero RoundSum adds SMM when positive or SMP when negative, holding
                        // its absolute value, plus SMB with the absolute rounded total. ResultSum
                        // 99.97 with RoundSum 0.03 gives SMM "0.03" and SMB "100.00". These
                        // attributes go on every card row and on the cash row alike.
                        if (cheque.RoundSum.HasValue && cheque.RoundSum != 0.00m)
                        {
                            XmlAttribute pmmsm = doc.CreateAttribute(cheque.RoundSum > 0.00m ? "SMM" : "SMP");
                            pmmsm.Value = (Math.Abs(cheque.RoundSum.Value).getRoundSumFromDecimal());
                            M.Attributes.Append(pmmsm);
                            XmlAttribute pmmsmb = doc.CreateAttribute("SMB");
                            pmmsmb.Value = (Math.Abs(cheque.ResultSum + cheque.RoundSum.Value).getRoundSumFromDecimal());
                            M.Attributes.Append(pmmsmb);

                        }

                        C.AppendChild(M);
                        n += 1;
                    }
                }
                
                //Cash payments

                if (cheque.CashPayment != 0.00m)
                {
                    // The cash row is written only when CashPayment is non-zero; a receipt paid
                    // only by card has no cash M row.
                    XmlNode M = doc.CreateElement("M");

                    XmlAttribute N_M = doc.CreateAttribute("N");
                    N_M.Value = n.ToString();
                    M.Attributes.Append(N_M);
                    XmlAttribute T_M = doc.CreateAttribute("T");
                    T_M.Value = "0";
                    M.Attributes.Append(T_M);
                    XmlAttribute NM = doc.CreateAttribute("NM");
                    // The cash row's name is the shared constant from PrintTemplateCreator rather
                    // than a payment type name.
                    NM.Value = PrintTemplateCreator.cashPaymentName;
                    M.Attributes.Append(NM);
                    XmlAttribute SM = doc.CreateAttribute("SM");

                    // cardPaymentSum is subtracted on both sides, so the test reduces to ResultSum
                    // < CashPayment. For example, ResultSum 95.00 and CashPayment 100.00 with no
                    // card payment make it true.
                    bool isRestOfmoneySumInPayment = (cheque.ResultSum - cardPaymentSum) < (cheque.CashPayment - cardPaymentSum);

                    SM.Value = cheque.CashPayment.getRoundSumFromDecimal();
                    M.Attributes.Append(SM);
                    if(isRestOfmoneySumInPayment)
                    {
                        XmlAttribute RM_M = doc.CreateAttribute("RM");
                        // RM is CashPayment minus the part of ResultSum left after card payments.
                        // The example above gives 100.00 - (95.00 - 0) = RM "5.00".
                        RM_M.Value = (cheque.CashPayment - (cheque.ResultSum - cardPaymentSum)).getRoundSumFromDecimal();
                        M.Attributes.Append(RM_M);
                    }
                    

                    // Same rounding attributes as on the card rows, computed from the same
                    // RoundSum.
                    if(cheque.RoundSum.HasValue && cheque.RoundSum != 0.00m)
                    {
                        XmlAttribute pmmsm = doc.CreateAttribute(cheque.RoundSum > 0.00m ? "SMM" : "SMP");
                        pmmsm.Value = (Math.Abs(cheque.RoundSum.Value).getRoundSumFromDecimal());
                        M.Attributes.Append(pmmsm);
                        XmlAttribute pmmsmb = doc.CreateAttribute("SMB");
                        pmmsmb.Value = (Math.Abs(cheque.ResultSum + cheque.RoundSum.Value).getRoundSumFromDecimal()); 
                        M.Attributes.Append(pmmsmb);
                    }

                    C.AppendChild(M);
                    n += 1;
                }

                // E takes the next row number after all sales and payment rows. Its NO comes from
                // the first PRRO_Info row, which must exist.
                XmlNode E = doc.CreateElement("E");
                XmlAttribute E_N = doc.CreateAttribute("N");
                E_N.Value = n.ToString();
                E.Attributes.Append(E_N);
                XmlAttribute NO = doc.CreateAttribute("NO");
                NO.Value = db.PRRO_Info.FirstOrDefault().GeneralChequeNumber.ToString();
                E.Attributes.Append(NO);
                XmlAttribute E_SM = doc.CreateAttribute("SM");
                // E.SM adds RoundSum to ResultSum, so the receipt total is the rounded amount.
                // Example: ResultSum 99.97 and RoundSum 0.03 give "100.00". A null RoundSum counts
                // as no rounding, as in the payment blocks above.
                E_SM.Value = (cheque.ResultSum + cheque.RoundSum.GetValueOrDefault()).getRoundSumFromDecimal();
                E.Attributes.Append(E_SM);
                XmlAttribute FN = doc.CreateAttribute("FN");
                FN.Value = fiscal_settings.FiscalNumber.Value;
                E.Attributes.Append(FN);
                // This TS is an attribute holding the currentDate argument. GetXmlFormationTime
                // looks only for TS elements, so it never reads this value.
                XmlAttribute TS = doc.CreateAttribute("TS");
                TS.Value = currentDate;
                E.Attributes.Append(TS);

                // With more than one tax id, each tax gets its own TX child under E. With one tax,
                // or none, the tax attributes go directly on E.
                if (tax_Sums.Count > 1)
                {
                    //multiple taxes Node
                    foreach (KeyValuePair<string, decimal> tax_Sum in tax_Sums)
                    {
                        // TaxesList.Find looks the tax up by primary key. An id that is missing
                        // from the table leaves tax null, and the attribute reads below then
                        // throw.
                        Taxes_List tax = db.TaxesList.Find(System.Convert.ToInt32(tax_Sum.Key));

                        XmlNode TX = doc.CreateElement("TX");

                        XmlAttribute TX_TX = doc.CreateAttribute("TX");
                        TX_TX.Value = tax_Sum.Key;
                        TX.Attributes.Append(TX_TX);
                        XmlAttribute TX_TXPR = doc.CreateAttribute("TXPR");
                        // Percentages are rounded to whole numbers. Math.Round on a decimal rounds
                        // halves to even, so 7.5 gives "8" and 6.5 gives "6".
                        TX_TXPR.Value = Math.Round(tax.BasicTaxPercent).ToString();
                        TX.Attributes.Append(TX_TXPR);
                        XmlAttribute TX_TXSM = doc.CreateAttribute("TXSM");
                        // The base tax is computed on the accumulated sale sum for this tax. The
                        // key is rebuilt from the table's TaxId, so a sale TaxId such as "01"
                        // finds row 1 but misses the "1" key and throws KeyNotFoundException.
                        TX_TXSM.Value = CalculateBaseTaxesSumXmlFormat(tax_Sum.Key, tax_Sums[tax.TaxId.ToString()]);
                        TX.Attributes.Append(TX_TXSM);
                        XmlAttribute TX_TXTY = doc.CreateAttribute("TXTY");
                        TX_TXTY.Value = tax.Inclusion.ToString();
                        TX.Attributes.Append(TX_TXTY);
                        XmlAttribute TX_TXAL = doc.CreateAttribute("TXAL");
                        TX_TXAL.Value = tax.TaxAlgorithm.ToString();
                        TX.Attributes.Append(TX_TXAL);
                        XmlAttribute TX_DTPR = doc.CreateAttribute("DTPR");
                        TX_DTPR.Value = Math.Round(tax.AdditionalFeePercent).ToString();
                        TX.Attributes.Append(TX_DTPR);
                        XmlAttribute TX_DTSM = doc.CreateAttribute("DTSM");
                        // The fee uses the same accumulated sum and the same rebuilt key.
                        TX_DTSM.Value = CalculateAdditionalFeeSumXmlFormat(tax.TaxId.ToString(), tax_Sums[tax.TaxId.ToString()]);
                        TX.Attributes.Append(TX_DTSM);

                        E.AppendChild(TX);
                    }
                }
                else
                {
                    // Single-tax layout. It is also reached when tax_Sums is empty, and then
                    // Sales.FirstOrDefault() is null, so at least one sale is required. An id that
                    // is missing from TaxesList leaves tax null, and the reads below throw.
                    Taxes_List tax = db.TaxesList.Find(System.Convert.ToInt32(Sales.FirstOrDefault().TaxId));
                    string taxID = tax.TaxId.ToString();
                    XmlAttribute E_TX = doc.CreateAttribute("TX");
                    E_TX.Value = taxID;
                    E.Attributes.Append(E_TX);
                    XmlAttribute E_TXPR = doc.CreateAttribute("TXPR");
                    E_TXPR.Value = Math.Round(tax.BasicTaxPercent).ToString();
                    E.Attributes.Append(E_TXPR);
                    XmlAttribute E_TXSM = doc.CreateAttribute("TXSM");
                    // In this layout the base tax is taken over the cheque's ResultSum, while the
                    // fee below uses the tax_Sums entry, the sum of the sale amounts.
                    E_TXSM.Value = CalculateBaseTaxesSumXmlFormat(taxID, cheque.ResultSum);
                    E.Attributes.Append(E_TXSM);
                    XmlAttribute E_TXTY = doc.CreateAttribute("TXTY");
                    E_TXTY.Value = tax.Inclusion.ToString();
                    E.Attributes.Append(E_TXTY);
                    XmlAttribute E_TXAL = doc.CreateAttribute("TXAL");
                    E_TXAL.Value = tax.TaxAlgorithm.ToString();
                    E.Attributes.Append(E_TXAL);
                    XmlAttribute E_DTPR = doc.CreateAttribute("DTPR");
                    E_DTPR.Value = Math.Round(tax.AdditionalFeePercent).ToString();
                    E.Attributes.Append(E_DTPR);
                    XmlAttribute E_DTSM = doc.CreateAttribute("DTSM");
                    E_DTSM.Value = CalculateAdditionalFeeSumXmlFormat(tax.TaxId.ToString(), tax_Sums[tax.TaxId.ToString()]);
                    E.Attributes.Append(E_DTSM);
                }
                // E is appended after the payment rows, and n advances so the optional order line
                // gets the next number.
                C.AppendChild(E);
                n += 1;

                // The order line appears only for a non-zero OrderNumber; its text is a Ukrainian
                // label followed by the number.
                if (cheque.OrderNumber != 0)
                {
                    XmlNode L = doc.CreateElement("L");
                    XmlAttribute L_N = doc.CreateAttribute("N");
                    L_N.Value = n.ToString();
                    L.Attributes.Append(L_N);
                    L.InnerText = $"Замовлення: {cheque.OrderNumber}";
                    C.AppendChild(L);
                    n += 1;
                }


                return C;
            });
        }

        public static XmlNode createPayIn_node(XmlDocument doc, decimal sum)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute C_T = doc.CreateAttribute("T");
            C_T.Value = "2";
            C.Attributes.Append(C_T);

            XmlNode I = doc.CreateElement("I");
            XmlAttribute I_N = doc.CreateAttribute("N");
            I_N.Value = "1";
            I.Attributes.Append(I_N);
            XmlAttribute T_I = doc.CreateAttribute("T");
            T_I.Value = "0";
            I.Attributes.Append(T_I);
            XmlAttribute I_NM = doc.CreateAttribute("NM");
            I_NM.Value = "Готівка";
            I.Attributes.Append(I_NM);
            XmlAttribute I_SM = doc.CreateAttribute("SM");
            // The amount is rounded and formatted by the same extension that the receipt rows use.
            I_SM.Value = sum.getRoundSumFromDecimal();
            I.Attributes.Append(I_SM);

            XmlNode E = doc.CreateElement("E");
            XmlAttribute E_N = doc.CreateAttribute("N");
            E_N.Value = "2";
            E.Attributes.Append(E_N);

            C.AppendChild(I);
            C.AppendChild(E);

            return C;
        }

        /// <summary>
        /// Same shape as createPayIn_node, but C has type "7" and the row element is O instead of
        /// I.
        /// </summary>
        public static XmlNode createPayOut_node(XmlDocument doc, decimal sum)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute C_T = doc.CreateAttribute("T");
            C_T.Value = "7";
            C.Attributes.Append(C_T);

            XmlNode O = doc.CreateElement("O");
            XmlAttribute O_N = doc.CreateAttribute("N");
            O_N.Value = "1";
            O.Attributes.Append(O_N);
            XmlAttribute T_O = doc.CreateAttribute("T");
            T_O.Value = "0";
            O.Attributes.Append(T_O);
            XmlAttribute O_NM = doc.CreateAttribute("NM");
            O_NM.Value = "Готівка";
            O.Attributes.Append(O_NM);
            XmlAttribute O_SM = doc.CreateAttribute("SM");
            O_SM.Value = sum.getRoundSumFromDecimal();
            O.Attributes.Append(O_SM);

            XmlNode E = doc.CreateElement("E");
            XmlAttribute E_N = doc.CreateAttribute("N");
            E_N.Value = "2";
            E.Attributes.Append(E_N);

            C.AppendChild(O);
            C.AppendChild(E);

            return C;
        }

        /// <summary>
        /// Body with C type "112" and one H child whose SIZE is offlineIdsCount. Like the other
        /// static bodies it fits the callback of createRQ.
        /// </summary>
        public static XmlNode createGetOfflineIdsV2_node(XmlDocument doc)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute T = doc.CreateAttribute("T");
            T.Value = "112";
            C.Attributes.Append(T);

            XmlNode H = doc.CreateElement("H");
            XmlAttribute H_SIZE = doc.CreateAttribute("SIZE");
            H_SIZE.Value = offlineIdsCount;
            H.Attributes.Append(H_SIZE);

            C.AppendChild(H);

            return C;
        }
        /// <summary>
        /// The type code is chosen on every call by DFSconnector.DateConditionAfter(): "111" when
        /// it returns true, otherwise "11". createOpenShiftV2_node, createToOfflineNodeV2 and
        /// createToOnlineNodeV2 follow the same pattern with their own pairs of codes.
        /// </summary>
        public static XmlNode createPingV2_node(XmlDocument doc)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute T = doc.CreateAttribute("T");
            T.Value = DFSconnector.DateConditionAfter() ? "111" : "11";
            C.Attributes.Append(T);
            return C;
        }
        /// <summary>
        /// Returns "108" or "8" depending on the same DFSconnector check.
        /// </summary>
        public static XmlNode createOpenShiftV2_node(XmlDocument doc)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute T = doc.CreateAttribute("T");
            T.Value = DFSconnector.DateConditionAfter() ? "108" : "8";
            C.Attributes.Append(T);
            return C;
        }
        /// <summary>
        /// Z report body, built inside GetEntityFromDb. It holds the shift number, one TXS per tax
        /// circulation row, one M per payment type, an optional IO row for cash in and out, and the
        /// NC receipt counts. The first Sessions row must exist, because it is read without a null
        /// check.
        /// </summary>
        public XmlNode createZ_node(XmlDocument doc)
        {
            return DocHandlerRef.db_connection.GetEntityFromDb(db =>
            {
                XmlNode Z = doc.CreateElement("Z");
                XmlAttribute Z_NO = doc.CreateAttribute("NO");
                Z_NO.Value = db.Sessions.FirstOrDefault().Number.ToString();
                Z.Attributes.Append(Z_NO);

                // Each circulation row's tax is found in the handler's in-memory taxes_list by the
                // integer form of its TaxId. An id that is not in the list leaves tax null, and
                // the TS line below throws.
                foreach (Taxes_Circulation taxCirc in db.TaxesCirculation)
                {
                    Taxes_List tax = DocHandlerRef.taxes_list.Find(t => t.TaxId == System.Convert.ToInt32(taxCirc.TaxId));

                    XmlNode TXS = doc.CreateElement("TXS");
                    XmlAttribute TXS_TX = doc.CreateAttribute("TX");
                    TXS_TX.Value = taxCirc.TaxId;
                    TXS.Attributes.Append(TXS_TX);
                    XmlAttribute TXS_Amount = doc.CreateAttribute("SMI");
                    // SMI is always written, even when zero. SMO, DTI, DTO, TXI and TXO are
                    // written only when non-zero.
                    TXS_Amount.Value = taxCirc.SalesSumForTax.getRoundSumFromDecimal();
                    TXS.Attributes.Append(TXS_Amount);
                    if (taxCirc.ReturnsSumForTax != 0)
                    {
                        XmlAttribute TXS_RefAmount = doc.CreateAttribute("SMO");
                        TXS_RefAmount.Value = taxCirc.ReturnsSumForTax.getRoundSumFromDecimal();
                        TXS.Attributes.Append(TXS_RefAmount);
                    }
                    XmlAttribute TXS_TXPR = doc.CreateAttribute("TXPR");
                    // Percentages are rounded to whole numbers with half-to-even rounding, as in
                    // the receipt.
                    TXS_TXPR.Value = Math.Round(taxCirc.BasicTaxPercent).ToString();
                    TXS.Attributes.Append(TXS_TXPR);
                    XmlAttribute TXS_DTPR = doc.CreateAttribute("DTPR");
                    TXS_DTPR.Value = Math.Round(taxCirc.AdditionalFeePercent).ToString();
                    TXS.Attributes.Append(TXS_DTPR);
                    if (taxCirc.AdditionalFeeSum != 0)
                    {
                        XmlAttribute TXS_DTI = doc.CreateAttribute("DTI");
                        TXS_DTI.Value = taxCirc.AdditionalFeeSum.getRoundSumFromDecimal();
                        TXS.Attributes.Append(TXS_DTI);
                    }
                    if (taxCirc.AdditionalFeeReturnSum != 0)
                    {
                        XmlAttribute TXS_DTO = doc.CreateAttribute("DTO");
                        TXS_DTO.Value = taxCirc.AdditionalFeeReturnSum.getRoundSumFromDecimal();
                        TXS.Attributes.Append(TXS_DTO);
                    }
                    if (taxCirc.BasicTaxSum != 0)
                    {
                        XmlAttribute TXS_TXI = doc.CreateAttribute("TXI");
                        TXS_TXI.Value = taxCirc.BasicTaxSum.getRoundSumFromDecimal();
                        TXS.Attributes.Append(TXS_TXI);
                    }
                    if (taxCirc.BasicTaxReturnSum != 0)
                    {
                        XmlAttribute TXS_TXO = doc.CreateAttribute("TXO");
                        TXS_TXO.Value = taxCirc.BasicTaxReturnSum.getRoundSumFromDecimal();
                        TXS.Attributes.Append(TXS_TXO);
                    }
                    XmlAttribute TFirstDate = doc.CreateAttribute("TS");
                    // The tax's creation date is written as an 8-digit yyyyMMdd value, unlike the
                    // 14-digit timestamps used elsewhere.
                    TFirstDate.Value = tax.CreatedDate.ToString("yyyyMMdd");
                    TXS.Attributes.Append(TFirstDate);

                    XmlAttribute TInclusion = doc.CreateAttribute("TXTY");
                    TInclusion.Value = tax.Inclusion.ToString();
                    TXS.Attributes.Append(TInclusion);

                    XmlAttribute TTaxAlgorithm = doc.CreateAttribute("TXAL");
                    TTaxAlgorithm.Value = tax.TaxAlgorithm.ToString();
                    TXS.Attributes.Append(TTaxAlgorithm);

                    Z.AppendChild(TXS);
                }
                // Iterates a list snapshot taken by ToList; the Rounds lookup inside the loop
                // queries db separately for each payment type.
                foreach (Payments_Types paymentsType in db.PaymentsTypes.ToList())
                {
                    XmlNode M = doc.CreateElement("M");

                    XmlAttribute T_M = doc.CreateAttribute("T");
                    // T is "1" for a positive Form and "0" for zero or negative.
                    T_M.Value = paymentsType.Form > 0 ? "1" : "0";
                    M.Attributes.Append(T_M);
                    XmlAttribute M_NM = doc.CreateAttribute("NM");
                    M_NM.Value = paymentsType.Name;
                    M.Attributes.Append(M_NM);
                    XmlAttribute M_SMI = doc.CreateAttribute("SMI");
                    M_SMI.Value = paymentsType.SumIn.getRoundSumFromDecimal();
                    M.Attributes.Append(M_SMI);
                    if (paymentsType.SumOut != 0)
                    {
                        XmlAttribute M_SMO = doc.CreateAttribute("SMO");
                        M_SMO.Value = paymentsType.SumOut.getRoundSumFromDecimal();
                        M.Attributes.Append(M_SMO);
                    }

                    // Rounding totals are matched to the payment type by name. With no matching
                    // row, or with all four values zero, no rounding attributes are written.
                    Rounds rounds = db.Rounds.FirstOrDefault(x => x.PaymentName == paymentsType.Name);

                    if (rounds!=null)
                    {
                        if(rounds.RoundingDown != 0)
                        {
                            XmlAttribute M_SMIM = doc.CreateAttribute("SMIM");
                            M_SMIM.Value = rounds.RoundingDown.getRoundSumFromDecimal();
                            M.Attributes.Append(M_SMIM);
                        }
                        if (rounds.RoundingUp != 0)
                        {
                            XmlAttribute M_SMIP = doc.CreateAttribute("SMIP");
                            M_SMIP.Value = rounds.RoundingUp.getRoundSumFromDecimal();
                            M.Attributes.Append(M_SMIP);
                        }
                        if (rounds.RefundRoundingDown != 0)
                        {
                            XmlAttribute M_SMOM = doc.CreateAttribute("SMOM");
                            M_SMOM.Value = rounds.RefundRoundingDown.getRoundSumFromDecimal();
                            M.Attributes.Append(M_SMOM);
                        }
                        if (rounds.RefundRoundingUp != 0)
                        {
                            XmlAttribute M_SMOP = doc.CreateAttribute("SMOP");
                            M_SMOP.Value = rounds.RefundRoundingUp.getRoundSumFromDecimal();
                            M.Attributes.Append(M_SMOP);
                        }

                    }
                    
                    Z.AppendChild(M);
                }

                Current_session session = db.Sessions.FirstOrDefault();
                // The IO row is written only when there was a cash in or a cash out during the
                // shift.
                if (session.PayOut != 0 || session.PayIn != 0)
                {
                    XmlNode IO = doc.CreateElement("IO");

                    // Both blocks append an attribute named T. When both sums are non-zero, the
                    // second Append replaces the first, leaving a single T="0" beside SMI and SMO.
                    if (session.PayIn != 0)
                    {
                        XmlAttribute SMI = doc.CreateAttribute("SMI");
                        SMI.Value = session.PayIn.getRoundSumFromDecimal();
                        IO.Attributes.Append(SMI);
                        XmlAttribute SMI_T = doc.CreateAttribute("T");
                        SMI_T.Value = "0";
                        IO.Attributes.Append(SMI_T);
                    }

                    if (session.PayOut != 0)
                    {
                        XmlAttribute SMO = doc.CreateAttribute("SMO");
                        SMO.Value = session.PayOut.getRoundSumFromDecimal();
                        IO.Attributes.Append(SMO);
                        XmlAttribute SMO_T = doc.CreateAttribute("T");
                        SMO_T.Value = "0";
                        IO.Attributes.Append(SMO_T);
                    }

                    Z.AppendChild(IO);
                }

                // The receipt and refund counts are read from the first Sessions row, which is
                // queried again for each value.
                XmlNode NC = doc.CreateElement("NC");
                XmlAttribute NC_NI = doc.CreateAttribute("NI");
                NC_NI.Value = db.Sessions.FirstOrDefault().ChequeCount.ToString();
                NC.Attributes.Append(NC_NI);
                XmlAttribute NC_NO = doc.CreateAttribute("NO");
                NC_NO.Value = db.Sessions.FirstOrDefault().ReturnedChequeCount.ToString();
                NC.Attributes.Append(NC_NO);
                Z.AppendChild(NC);
                return Z;
            });
        }
        /// <summary>
        /// Returns "109" or "110"… for this method "109" when DFSconnector.DateConditionAfter() is
        /// true, otherwise "9". It uses no instance state even though it is an instance method.
        /// </summary>
        public XmlNode createToOfflineNodeV2(XmlDocument doc)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute T = doc.CreateAttribute("T");
            T.Value = DFSconnector.DateConditionAfter() ? "109" : "9";
            C.Attributes.Append(T);
            return C;
        }

        /// <summary>
        /// Returns "110" when DFSconnector.DateConditionAfter() is true, otherwise "10"; it uses no
        /// instance state.
        /// </summary>
        public XmlNode createToOnlineNodeV2(XmlDocument doc)
        {
            XmlElement C = doc.CreateElement("C");
            XmlAttribute T = doc.CreateAttribute("T");
            T.Value = DFSconnector.DateConditionAfter() ? "110" : "10";
            C.Attributes.Append(T);
            return C;
        }

        /// <summary>
        /// Adds an ID attribute to the first MAC element. Append replaces an existing ID, so
        /// calling this again swaps the id instead of duplicating it. A document without MAC throws
        /// NullReferenceException.
        /// </summary>
        public static string SetOfflineIdForXML(string xml, string offlineId)
        {
            PluginContext.Log.Info("Set new offline id: " + offlineId);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            XmlNode MAC = root.GetElementsByTagName("MAC").Item(0);
            XmlAttribute ID = doc.CreateAttribute("ID");
            ID.Value = offlineId;
            MAC.Attributes.Append(ID);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);

            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Local time as 14 digits in yyyyMMddHHmmss form, the layout that getDateTimeFromTSstring
        /// parses.
        /// </summary>
        public static string getCurrentDateTime()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        /// <summary>
        /// Same 14-digit layout for a given time. Fractions of a second are dropped, so a round
        /// trip through getDateTimeFromTSstring keeps whole seconds only.
        /// </summary>
        public static string getDateTimeStringTS(DateTime dt)
        {
            return dt.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Parses with the invariant culture and an exact layout. Any other shape, such as the
        /// 8-digit date in a Z report's TXS.TS, throws FormatException; the result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime getDateTimeFromTSstring(string TS)
        {
            return DateTime.ParseExact(TS, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an empty string instead of throwing when there is no MAC element or it has no ID
        /// attribute. Malformed XML still throws in LoadXml.
        /// </summary>
        public static string GetOfflineIdFromXML(string xml)
        {
            PluginContext.Log.Info("Get offline id from xml");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            XmlNode MAC = root.GetElementsByTagName("MAC").Item(0);
            return MAC?.Attributes?["ID"]?.Value ?? string.Empty;
        }

        /// <summary>
        /// Removes whichever attribute comes first on MAC. Documents built here carry no attribute
        /// on MAC until SetOfflineIdForXML adds ID, so for them that attribute is the offline id.
        /// </summary>
        public static string DeleteOfflineIdFromXML(string xml)
        {
            PluginContext.Log.Info("Delete offline id:");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            XmlNode MAC = root.GetElementsByTagName("MAC").Item(0);
            MAC.Attributes.RemoveAt(0);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);

            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Replaces only the text of the first MAC element; attributes such as ID stay in place. A
        /// document without MAC throws NullReferenceException.
        /// </summary>
        public static string UpdateMacForXML(string xml, string newHash)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode MAC = doc.DocumentElement.GetElementsByTagName("MAC").Item(0);
            MAC.InnerText = newHash;

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);

            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Reads the hash text of the first MAC element, the value that createRQ wrote from
        /// prevCheckHash or that UpdateMacForXML set later.
        /// </summary>
        public static string GetCurrentMacForXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement.GetElementsByTagName("MAC").Item(0).InnerText;
        }

        /// <summary>
        /// Append replaces the DI attribute already on the first DAT element, so the document keeps
        /// a single DI holding the new number.
        /// </summary>
        public static string UpdateDIForXML(string xml, int newDI)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode DAT = doc.DocumentElement.GetElementsByTagName("DAT").Item(0);
            XmlAttribute DI = doc.CreateAttribute("DI");
            DI.Value = newDI.ToString();
            DAT.Attributes.Append(DI);
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Looks at the first C element. When there is none but a Z element exists, the document is
        /// a Z report. Otherwise C's T is parsed: a non-numeric T yields 0, and any number is cast
        /// to PacketFormat even if no member matches, so a ping body with T "111" returns
        /// (PacketFormat)111. With neither C nor Z present, C is null and the T lookup throws.
        /// </summary>
        public static PacketFormat getTypeFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            XmlNode C = root.GetElementsByTagName("C").Item(0);
            if (C == null && root.GetElementsByTagName("Z").Item(0) != null)
            {
                return PacketFormat.fmtZReportDoc;
            }
            int.TryParse(C.Attributes.GetNamedItem("T").InnerText, out int T);
            return (PacketFormat)T;
        }
        /// <summary>
        /// Overwrites the T attribute of the first C element in place. A document without C, or a C
        /// without T, throws NullReferenceException.
        /// </summary>
        public static string UpdateTTagForXML(string xml, string newTag)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode C = doc.DocumentElement.GetElementsByTagName("C").Item(0);
            C.Attributes.GetNamedItem("T").InnerText = newTag;
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Returns the first TS element in document order, which is the one createRQ appends to
        /// DAT. E.TS in receipts is an attribute and is not matched.
        /// </summary>
        public static string GetXmlFormationTime(string xml_doc)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml_doc);
            return doc.DocumentElement.GetElementsByTagName("TS").Item(0).InnerText;
        }

        /// <summary>
        /// Chains GetXmlFormationTime and getDateTimeFromTSstring, so a TS of any form other than
        /// 14 digits throws FormatException.
        /// </summary>
        public static DateTime GetFormationDateTimeFromXml(string lastChkInServer)
        {
            return getDateTimeFromTSstring(GetXmlFormationTime(lastChkInServer));
        }

        /// <summary>
        /// Replaces the first TS element's text. newTS needs the 14-digit layout if the result is
        /// later read with GetFormationDateTimeFromXml.
        /// </summary>
        public static string SetXmlFormationTime(string xml_doc, string newTS)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml_doc);
            doc.DocumentElement.GetElementsByTagName("TS").Item(0).InnerText = newTS;
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            doc.WriteTo(xw);
            return StringExtension.GetPartEncodedString(sw.ToString());
        }

        /// <summary>
        /// Returns the base tax contained in sum, rounded to two places. Unsupported combinations
        /// of algorithm and inclusion throw NotSupportedException, and that exception propagates
        /// out of createCheque_node.
        /// </summary>
        public decimal CalculateBaseTaxesSum(int taxId, decimal sum)
        {
            // A zero sum returns before the tax lookup, so an unknown tax id with a zero sum still
            // yields 0.
            if (sum == 0)
                return 0.00M;

            // List.Find returns null for an id that is not in taxes_list, and the percent check on
            // the next line then throws.
            var tax = DocHandlerRef.taxes_list.Find(t => t.TaxId == taxId);
            decimal taxSumm = 0.00M;

            // A zero percent or algorithm 3 yields no base tax.
            if (tax.BasicTaxPercent == 0)
                return taxSumm;

            if (tax.TaxAlgorithm == 3)
                return taxSumm;

            if (tax.TaxAlgorithm == 1)
            {
                if (tax.Inclusion == 0)
                {
                    // The fee part sum/(100+fee)*fee is taken out first, and the base tax is then
                    // extracted from the rest. For example, sum 126.00 with a 5 percent fee and 20
                    // percent base gives 126/105*5 = 6.00, then 120/120*20 = 20.00.
                    var amountWithoutAdditionalFee = (sum / (100.00M + tax.AdditionalFeePercent) * tax.AdditionalFeePercent);
                    taxSumm += ((sum - amountWithoutAdditionalFee) / (100.00M + tax.BasicTaxPercent) * tax.BasicTaxPercent);
                }
                else
                {
                    // Algorithm 1 supports only Inclusion 0; any other value throws.
                    throw new NotSupportedException();
                }
            }
            else if (tax.TaxAlgorithm == 0)
            {
                if (tax.Inclusion == 0)
                {
                    // Algorithm 0 uses the same extraction as algorithm 1 and has the same
                    // restriction to Inclusion 0.
                    var amountWithoutAdditionalFee = (sum / (100.00M + tax.AdditionalFeePercent) * tax.AdditionalFeePercent);
                    taxSumm += ((sum - amountWithoutAdditionalFee) / (100.00M + tax.BasicTaxPercent) * tax.BasicTaxPercent);
                }
                else
                {
                    // невірно! даний алгоритм не можливий
                    throw new NotSupportedException();
                }
            }
            else if (tax.TaxAlgorithm == 2)
            {
                // невірно! даний алгоритм не можливий
                throw new NotSupportedException();
            }

            // Math.Round on a decimal rounds halves to even, so 0.125 gives 0.12 and 0.135 gives
            // 0.14. Algorithm values other than 0 to 3 fall through and return 0.
            return Math.Round(taxSumm,2);
        }

        /// <summary>
        /// Returns the additional fee in sum, rounded to two places. There is no zero-sum shortcut,
        /// so the tax lookup always runs, and an unknown id throws at the percent check.
        /// </summary>
        public decimal CalculateAdditionalFeeSum(int taxId, decimal sum)
        {
            var tax = DocHandlerRef.taxes_list.Find(t => t.TaxId == taxId);
            decimal taxSumm = 0.00M;

            // A zero fee percent returns 0 for every algorithm.
            if (tax.AdditionalFeePercent == 0)
                return taxSumm;

            if (tax.TaxAlgorithm == 3)
            {
                if (tax.Inclusion == 0)
                {
                    // Inclusion 0 takes the fee out of a total that already contains it: 105.00 at
                    // 5 percent gives 5.00. Any other inclusion adds the fee on top: 100.00 at 5
                    // percent gives 5.00.
                    taxSumm += (sum / (100.00M + tax.AdditionalFeePercent) * tax.AdditionalFeePercent);
                }
                else
                {
                    taxSumm += (sum / 100.00M * tax.AdditionalFeePercent);
                }
            }
            else if (tax.TaxAlgorithm == 0)
            {
                // Algorithm 0 always treats the fee as included and ignores Inclusion.
                taxSumm += (sum / (100.00M + tax.AdditionalFeePercent) * tax.AdditionalFeePercent);
            }
            else if (tax.TaxAlgorithm == 1)
            {
                if (tax.Inclusion == 0)
                {
                    taxSumm += (sum / (100.00M + tax.AdditionalFeePercent) * tax.AdditionalFeePercent);
                }
                else
                {
                    taxSumm += (sum / 100.00M * tax.AdditionalFeePercent);
                }
            }
            else if (tax.TaxAlgorithm == 2)
            {
                if (tax.Inclusion == 0)
                {
                    taxSumm += (sum + sum / (100.00M + tax.BasicTaxPercent) * tax.BasicTaxPercent * tax.AdditionalFeePercent);
                }
                else
                {
                    // For algorithm 2 with a non-zero Inclusion, the fee is added on top of sum,
                    // as in algorithms 1 and 3.
                    taxSumm += (sum / 100.00M * tax.AdditionalFeePercent);
                }
            }

            // Rounded half to even to two places. Algorithm values outside 0 to 3 return 0.
            return Math.Round(taxSumm, 2);
        }


        /// <summary>
        /// Convert.ToInt32 throws FormatException for a non-numeric tax id string. The result is
        /// formatted by the same extension that the amount attributes use.
        /// </summary>
        private string CalculateBaseTaxesSumXmlFormat(string taxId, decimal sum)
        {
            return CalculateBaseTaxesSum(Convert.ToInt32(taxId), sum).getRoundSumFromDecimal();
        }

        /// <summary>
        /// Same conversion and formatting as the base tax wrapper; it is used for the DTSM
        /// attributes of the receipt.
        /// </summary>
        private string CalculateAdditionalFeeSumXmlFormat(string taxId, decimal sum)
        {
            return CalculateAdditionalFeeSum(Convert.ToInt32(taxId), sum).getRoundSumFromDecimal();
        }
    }
}
