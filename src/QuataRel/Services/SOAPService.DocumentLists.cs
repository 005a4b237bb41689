/*
 * Serves document lists, sales orders and customer account history to SOAP callers, reading data
 * through the atom field and shaping it either as XML text or as ADocument objects.
 * GetSalesInvoiceList and GetReceiptsList both delegate to GetDocumentList, which builds one XML
 * Documents tree per call. GetSalesOrderList2 instead rebuilds typed documents by grouping rows
 * that share a DocumentId. GetCustomerHistory and GetCustomerHistoryWithBalance share
 * GetCustomerHistory_Balance. Each path checks UserAndPasswordIsOk before touching data. String
 * methods report failure as return codes, while GetSalesOrderList2 returns null on a failed login
 * and throws FaultException on other errors.
 */
using EvraTo_AtomStore;
using Logger.WCFRequestListner.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Custom_Objects = EvraTo_AtomStore.Custom_Objects;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// The method name string is both the log label and an argument to atom.GetDocumentsList,
        /// so changing it changes what that call receives, not only the logs; withItems is true, so
        /// each document gets an Items element.
        /// </summary>
        public string GetSalesInvoiceList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetSalesInvoiceList", true);
        }

        /// <summary>
        /// Same path as GetSalesInvoiceList; only the method name passed to GetDocumentList and to
        /// atom.GetDocumentsList differs.
        /// </summary>
        public string GetReceiptsList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetReceiptsList", true);
        }

        /// <summary>
        /// Returns one ADocument per distinct DocumentId, each with its items and, when
        /// withAttribute is set, its attributes; null means the login failed, an empty list means
        /// no rows.
        /// </summary>
        public List<Custom_Objects.ADocument> GetSalesOrderList2(string user, string password, int? top, bool excludeAtomStore, DateTime? dateFrom, bool withAttribute)
        {
            Console.WriteLine("GetSalesOrderList2");

            // A failed login returns null rather than an empty list or a fault, so callers must
            // check for null before enumerating.
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetSalesOrderList2", "błąd logowania");
                return null;
            }

            // Stays empty when the query yields no rows, so that case returns an empty list, not
            // null.
            List<Custom_Objects.ADocument> ret = new List<Custom_Objects.ADocument>();

            try
            {
                // Header columns are read only from the first row of each DocumentId group and
                // item columns from every row, so the table is expected to repeat header data on
                // each item row.
                DataTable orders = atom.GetSalesOrderDocument(dateFrom, top, excludeAtomStore);

                if (orders != null && orders.Rows.Count > 0)
                {
                    // Enumerable grouping keeps groups in order of each key's first appearance, so
                    // documents come out in the table's row order; rows with a null DocumentId all
                    // fall into one group.
                    foreach (var doc in (from x in orders.AsEnumerable() group x by x.Field<int?>("DocumentId") into res select res))
                    {
                        // Header and both customer blocks come from this row alone; differing
                        // header values in later rows of the same document are ignored.
                        DataRow dr = doc.First();
                        // Non-nullable Field calls (DocumentFromNet, CustomerBusinessEntity) throw
                        // on DBNull, which the catch turns into a FaultException; AttributeList
                        // starts empty so it is never null when attributes are skipped.
                        Custom_Objects.ADocument document = new Custom_Objects.ADocument()
                        {
                            DocumentId = dr.Field<int?>("DocumentId"),
                            DocumentTypeId = dr.Field<int?>("DocumentTypeId"),
                            DocumentNumber = dr.Field<string>("DocumentNumber"),
                            ForeignNumber = dr.Field<string>("ForeignNumber"),
                            DateIssue = dr.Field<DateTime?>("DateIssue"),
                            Description = dr.Field<string>("Description"),
                            DeliveryType = dr.Field<string>("DeliveryType"),
                            PaymentType = dr.Field<string>("PaymentType"),
                            DocumentFromNet = dr.Field<bool>("DocumentFromNet"),
                            DocumentSerial = dr.Field<string>("DocumentSerial"),

                            Customer = new Custom_Objects.ACustomer()
                            {
                                CustomerCode = dr.Field<string>("CustomerCode"),
                                CustomerName1 = dr.Field<string>("CustomerName1"),
                                CustomerName2 = dr.Field<string>("CustomerName2"),
                                CustomerName3 = dr.Field<string>("CustomerName3"),
                                CustomerNIP = dr.Field<string>("CustomerNIP"),
                                CustomerNIPPrefix = dr.Field<string>("CustomerNIPPrefix"),
                                City = dr.Field<string>("CustomerCity"),
                                ZipCode = dr.Field<string>("CustomerZipCode"),
                                Street = dr.Field<string>("CustomerStreet"),
                                Address2 = dr.Field<string>("CustomerAddress2"),
                                Fax = dr.Field<string>("CustomerFax"),
                                PhoneNumber1 = dr.Field<string>("CustomerPhoneNumber1"),
                                PhoneNumber2 = dr.Field<string>("CustomerPhoneNumber2"),
                                GSM = dr.Field<string>("CustomerGSM"),
                                Email = dr.Field<string>("CustomerEmail"),
                                BusinessEntity = dr.Field<bool>("CustomerBusinessEntity"),
                                Country = dr.Field<string>("CustomerCountry")
                            },

                            CustomerRecipient = new Custom_Objects.ACustomer()
                            {
                                CustomerCode = dr.Field<string>("CustomerRecipientCode"),
                                CustomerName1 = dr.Field<string>("CustomerRecipientName1"),
                                CustomerName2 = dr.Field<string>("CustomerRecipientName2"),
                                CustomerName3 = dr.Field<string>("CustomerRecipientName3"),
                                CustomerNIP = dr.Field<string>("CustomerRecipientNIP"),
                                CustomerNIPPrefix = dr.Field<string>("CustomerRecipientNIPPrefix"),
                                City = dr.Field<string>("CustomerRecipientCity"),
                                ZipCode = dr.Field<string>("CustomerRecipientZipCode"),
                                Street = dr.Field<string>("CustomerRecipientStreet"),
                                Address2 = dr.Field<string>("CustomerRecipientAddress2"),
                                Fax = dr.Field<string>("CustomerRecipientFax"),
                                PhoneNumber1 = dr.Field<string>("CustomerRecipientPhoneNumber1"),
                                PhoneNumber2 = dr.Field<string>("CustomerRecipientPhoneNumber2"),
                                GSM = dr.Field<string>("CustomerRecipientGSM"),
                                Email = dr.Field<string>("CustomerRecipientEmail"),
                                Country = dr.Field<string>("CustomerRecipientCountry")
                            },

                            DocumentItems = new List<Custom_Objects.ADocumentItem>(),

                            AttributeList = new List<Custom_Objects.AAttribute>()
                        };
                        //atrybuty
                        if (withAttribute)
                        {
                            // DocumentId.Value needs a non-null id; this is one extra query per
                            // document whenever withAttribute is set.
                            DataTable attrs = atom.GetDocumentAttributeList(document.DocumentId.Value);
                            // A null or empty attribute table leaves the empty list from the
                            // initializer in place.
                            if (attrs != null && attrs.Rows.Count > 0)
                                document.AttributeList = (from x in attrs.AsEnumerable()
                                                          select new Custom_Objects.AAttribute()
                                                          {
                                                              // Attribute rows are read by the column names Code
                                                              // and Value.
                                                              AttributeCode = x.Field<string>("Code"),
                                                              AttributeValue = x.Field<string>("Value")
                                                          }).ToList();
                        }
                        //pozycje
                        foreach (DataRow d in doc)
                        {
                            // Rows without an article code are skipped, so a group of three rows
                            // where one has a blank ArticleCode yields two items, and a
                            // header-only group yields an empty DocumentItems list.
                            if (d["ArticleCode"] != DBNull.Value && string.IsNullOrWhiteSpace(d.Field<string>("ArticleCode")) == false)
                                document.DocumentItems.Add(new Custom_Objects.ADocumentItem()
                                {
                                    ArticleCode = d.Field<string>("ArticleCode"),
                                    ArticleEan = d.Field<string>("ArticleEan"),
                                    ArticleId = d.Field<int?>("ArticleId"),
                                    ArticleName = d.Field<string>("ArticleName"),
                                    Quantity = d.Field<decimal?>("Quantity"),
                                    Unit = d.Field<string>("Unit"),
                                    VatGroup = d.Field<string>("VatGroup"),
                                    VatValue = d.Field<decimal?>("VatValue"),
                                    VatType = d.Field<byte>("VatType"),
                                    CurrencyCode = d.Field<string>("CurrencyCode"),
                                    Price = d.Field<decimal?>("Price"),
                                    ItemDescription = d.Field<string>("ItemDescription")
                                });
                        }

                        // Added only after all its items are collected, so a failure mid-document
                        // adds nothing partial before the fault.
                        ret.Add(document);
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                // Logged first so the details are kept before only the message is sent back.
                sayException(user, "GetSalesOrderList2", ex);
                // Only ex.Message reaches the client; the exception type and stack stay in the
                // log.
                throw new FaultException(ex.Message);
            }

        }
        #region GetDocList
        /// <summary>
        /// Builds the XML text for the list methods; results are the XML document, the plain string
        /// -3 for no rows, or getReturnXML_XDocument output with -2 for a failed login and -1 for
        /// any exception.
        /// </summary>
        private string GetDocumentList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc, string methodName, bool withItems = false)
        {
            say(sayTpyes.odbieram, user, methodName);
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, methodName, "błąd logowania");
                // Login failure is the -2 result; no query is made.
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }

            // The password is never printed: the literal * is passed in its place, and methodName
            // sits at index 7 but is printed first.
            Console.WriteLine(string.Format("Parametry {7} - user '{0}', password '{1}', top '{2}', customerId '{3}', date '{4}', sortBy '{5}', desc '{6}'", user, "*", top, customerId, date, sortBy, desc, methodName));

            try
            {
                DataTable tableForeign;
                // The out table lists foreign documents linked to the listed ones and is read
                // below by Id.
                DataTable table = atom.GetDocumentsList(top, customerId, date, sortBy, desc, methodName, out tableForeign);

                // -3 is a bare string, not XML, so callers must test for it before parsing.
                if (table == null || table.Rows.Count == 0)
                {
                    say(sayTpyes.zwracam, user, methodName, "-3 Brak danych");
                    return "-3";
                }

                // Deferred query: it is re-run for each document at the OrderNo and OrderNoList
                // lines, so cost grows with documents times foreign rows; a DBNull in Id or
                // DocumentType throws there and ends in the -1 result.
                var ForeignDocs = from roDR in tableForeign.AsEnumerable() select new { Id = roDR.Field<int>("Id"), DocumentType = roDR.Field<int>("DocumentType"), DocNo = roDR.Field<string>("NumberString") };

                // XDocument.ToString leaves out the declaration, so it is added back by hand on
                // return.
                XDocument retDoc = new XDocument(new XDeclaration("1.0", "utf-8", null));
                XElement documents = new XElement("Documents");
                retDoc.Add(documents);

                foreach (DataRow dr in table.Rows)
                {
                    XElement document = new XElement("Document");
                    // Raw column values are turned to text with ToString, so dates and numbers
                    // follow the process culture and DBNull becomes an empty element.
                    document.Add(new XElement("DocumentId", dr["Id"].ToString()));
                    document.Add(new XElement("Guid", dr["Guid"].ToString()));
                    document.Add(new XElement("DocumentType", dr["DocumentType"].ToString()));
                    document.Add(new XElement("DocumentNumber", dr["NumberString"].ToString()));
                    document.Add(new XElement("Date", dr["Date"].ToString()));
                    document.Add(new XElement("TotalAmount", dr["TotalAmount"].ToString()));
                    document.Add(new XElement("ToPay", dr["ToPay"] == DBNull.Value ? "" : dr["ToPay"].ToString()));
                    // Both DBNull and the one placeholder string compared here give an empty
                    // SettlementDate; any other value is written as its ToString text.
                    document.Add(new XElement("SettlementDate", dr["SettlementDate"] == DBNull.Value || dr["SettlementDate"].ToString() == "1900-01-01 00:00:00.000" ? "" : dr["SettlementDate"].ToString()));
                    document.Add(new XElement("Currency", dr["Currency"].ToString()));
                    document.Add(new XElement("PaymentDate", dr["PaymentDate"].ToString()));
                    // Only the payment form name is trimmed; other text columns keep any padding.
                    document.Add(new XElement("PaymentFormName", dr["PaymentFormName"].ToString().Trim()));
                    document.Add(new XElement("AfterDeadline", dr["AfterDeadline"].ToString()));
                    document.Add(new XElement("Waybill", dr["Waybill"].ToString()));
                    document.Add(new XElement("ForeignNumber", dr["ForeignNumber"].ToString()));
                    document.Add(new XElement("State", dr["State"].ToString()));
                    document.Add(new XElement("StateId", dr["StateId"].ToString()));
                    document.Add(new XElement("LastModification", dr["LastModification"].ToString()));
                    document.Add(new XElement("CustomerId", dr["CustomerId"].ToString()));
                    document.Add(new XElement("CustomerCode", dr["CustomerCode"].ToString()));
                    document.Add(new XElement("CustomerName", dr["CustomerName"].ToString()));
                    // First matching foreign number, or an empty OrderNo element when none match;
                    // for Id 15 with foreign rows A and B, OrderNo is A and OrderNoList holds
                    // both.
                    document.Add(new XElement("OrderNo", ForeignDocs.Where(d => d.Id == dr.Field<int>("Id")).Select(d => d.DocNo).FirstOrDefault()));
                    document.Add(new XElement("OrderNoList", ForeignDocs.Where(d => d.Id == dr.Field<int>("Id")).Select(d => new XElement("OrderNo", d.DocNo))));

                    // A null result adds no Attributes element, while an empty collection adds an
                    // empty one, so clients may see either form.
                    var attrs = atom.GetAttributes(dr.Field<int>("Id"));
                    if (attrs != null)
                    {
                        XElement attributes = new XElement("Attributes");
                        document.Add(attributes);
                        foreach (KeyValuePair<string, string> attr in attrs)
                        {
                            attributes.Add(new XElement("Attribute",
                                new XElement("Code", attr.Key),
                                new XElement("Value", attr.Value)));
                        }
                    }

                    //pozycje
                    if (withItems)
                    {
                        // One query per document, plus one attribute query per item below, so
                        // large lists make many calls.
                        DataTable items = atom.GetDocumentItems(dr.Field<int>("Id"));
                        if (items != null && items.Rows.Count > 0)
                        {
                            XElement itemsXML = new XElement("Items");
                            document.Add(itemsXML);

                            foreach (DataRow it in items.Rows)
                            {
                                // Quantity uses up to four decimals and swaps a dot for a comma,
                                // so 2.50000 becomes 2,5 and 3 becomes 3; TrN_TypNB equal to 1
                                // selects the net value column and sets IsNet to 1, otherwise
                                // gross and 0.
                                XElement item = new XElement("Item",
                                    new XElement("Id", it.Field<int>("TrE_TrNId")),
                                    new XElement("ArticleCode", it.Field<string>("TrE_TwrKod")),
                                    new XElement("Quantity", it.Field<decimal>("TrE_IloscJM").ToString("0.####").Replace(".", ",")),
                                    new XElement("Unit", it.Field<string>("TrE_Jm")),
                                    new XElement("Price", it.Field<byte>("TrN_TypNB") == 1 ? it["TrE_WartoscNettoWal"].ToString() : it["TrE_WartoscBruttoWal"].ToString()),
                                    new XElement("IsNet", it.Field<byte>("TrN_TypNB") == 1 ? "1" : "0"),
                                    new XElement("VatGroup", ""),
                                    new XElement("Vat", it["TrE_Stawka"].ToString())
                                    );


                                //atrybuty pozycji zamówienia
                                var attrsi = atom.GetDocumentItemsAtr(it.Field<int>("TrE_TrEID"));
                                // Same null versus empty rule as document attributes; lookup is
                                // keyed by TrE_TrEID, a different column from the TrE_TrNId
                                // written as the item Id.
                                if (attrsi != null)
                                {
                                    XElement attributes = new XElement("Attributes");
                                    item.Add(attributes);
                                    foreach (KeyValuePair<string, string> attr in attrsi)
                                    {
                                        attributes.Add(new XElement("Attribute",
                                            new XElement("Code", attr.Key),
                                            new XElement("Value", attr.Value)));
                                    }
                                }
                                // The item is attached after its attributes, so each appears
                                // complete.
                                itemsXML.Add(item);
                            }
                        }
                    }

                    // A document is attached only after all its parts are built; an exception
                    // anywhere discards the whole response in favour of -1.
                    documents.Add(document);
                }

                // Logs the number of documents returned.
                say(sayTpyes.zwracam, user, methodName, table.Rows.Count.ToString());
                // Declaration and body are joined with a newline to form the returned text.
                return retDoc.Declaration.ToString() + Environment.NewLine + retDoc.ToString();
            }
            catch (Exception Exc)
            {
                // The exception is logged and swallowed; control falls through to the -1 result.
                sayException(user, methodName, Exc);
            }

            // Reached only after an exception; successful calls return earlier.
            return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
        }
        #endregion
        #region GetCustomerHistory
        /// <summary>
        /// Same as GetCustomerHistory plus a Balance element when balance rows exist.
        /// </summary>
        public string GetCustomerHistoryWithBalance(string user, string password, int customerId, DateTime? date, bool withOrders)
        {
            return GetCustomerHistory_Balance(user, password, customerId, date, withOrders, true, "GetCustomerHistoryWithBalance");
        }

        public string GetCustomerHistory(string user, string password, int customerId, DateTime? date, bool withOrders)
        {
            return GetCustomerHistory_Balance(user, password, customerId, date, withOrders, false, "GetCustomerHistory");
        }

        /// <summary>
        /// Builds customer XML with credit limit figures, optional balance and history documents;
        /// returns -2 XML on failed login, bare -3 for no history, and bare -1 on an exception
        /// inside the try.
        /// </summary>
        private string GetCustomerHistory_Balance(string user, string password, int customerId, DateTime? date, bool withOrders, bool withBalance, string methodName)
        {
            say(sayTpyes.odbieram, user, methodName, "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, methodName, "błąd logowania");
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }

            // This and the limit query sit outside the try, so their exceptions leave the method
            // instead of giving -1.
            DataTable table = atom.GetCustomerHistory(customerId, date, withOrders);
            if (table == null || table.Rows.Count == 0)
            {
                say(sayTpyes.zwracam, user, methodName, "-3 Brak danych");
                // Same bare -3 code as the document list path.
                return "-3";
            }
            // The customer id comes from the first history row, not from the customerId argument,
            // and the (int) unboxing needs the column to hold exactly an int.
            DataTable limit = atom.GetCustomerLimit((int)table.Rows[0]["Pod_PodId"]);
            
            try
            {
                XDeclaration dec = new XDeclaration("1.0", "utf-8", null);
                // Stays null without withBalance, which removes the Balance element below.
                DataTable tableBalance = null;
                if (withBalance)
                    tableBalance = atom.GetCustomerBalance((int)table.Rows[0]["Pod_PodId"]);

                // The whole tree is built in one expression, so any failing Field or cast inside
                // gives the -1 result.
                XDocument par = new XDocument(
                    new XElement("Customer",
                        new XElement("CustomerId", table.Rows[0]["Pod_PodId"].ToString()),
                        new XElement("CustomerCode", table.Rows[0]["KntKod"].ToString()),
                        new XElement("HasCreditLimit", table.Rows[0]["Knt_LimitFlag"].ToString()),
                        new XElement("CreditLimit", table.Rows[0]["LimitKredytowy"].ToString()),
                        new XElement("CreditLimitUsed", limit != null && limit.Rows?.Count > 0 ? limit.Rows[0]["limit_used"].ToString() : "0,00"),
                        new XElement("OverLimit", ((limit != null && limit.Rows?.Count > 0 ? limit.Rows[0].Field<decimal>("limit_used") : Decimal.Zero) - table.Rows[0].Field<decimal>("LimitKredytowy")).ToString()),
                        new XElement("TotalOverdue", limit != null && limit.Rows?.Count > 0 ? limit.Rows[0]["overdue"].ToString() : "0,00"),
                        withBalance && tableBalance != null && tableBalance.Rows.Count > 0 ? new XElement("Balance", 
                            new XElement("Debit", tableBalance.AsEnumerable().Sum(x => x.Field<decimal>("kwota_wn")).ToString()), 
                            new XElement("Credit", tableBalance.AsEnumerable().Sum(x => x.Field<decimal>("kwota_ma")).ToString()),
                            new XElement("Documents",
                                                    from bal in tableBalance.AsEnumerable()
                                                    select new XElement("Document", 
                                                        new XElement("DocumentId", bal["RS_DokumentId"].ToString()),
                                                        new XElement("DocumentNumber", bal["RS_Numer"].ToString()),
                                                        new XElement("Amount", bal["RS_Kwota"].ToString()),
                                                        new XElement("Debit", bal["kwota_wn"].ToString()),
                                                        new XElement("Credit", bal["kwota_ma"].ToString())
                                                        )
                                         )
                            ) : null,
                        new XElement("Documents",
                            from dr in table.AsEnumerable()
                            select new XElement("Document",
                                new XElement("DocumentId", dr["TrN_TrNID"].ToString()),
                                new XElement("DocumentNumber", dr["NumerPelny"].ToString()),
                                new XElement("NetAmount", dr["WartoscNetto"].ToString()),
                                new XElement("VatAmount", dr["WartoscVAT"].ToString()),
                                new XElement("GrossAmount", dr["WartoscBrutto"].ToString()),
                                new XElement("Overdue", dr["Zaleglosc"].ToString())))));

                say(sayTpyes.zwracam, user, methodName, table.Rows.Count.ToString());
                // The declaration is joined by hand because XDocument.ToString leaves it out.
                return dec.ToString() + Environment.NewLine + par.ToString();
            }
            catch (Exception Exc)
            {
                // Logged and swallowed; execution continues to the -1 return.
                sayException(user, methodName, Exc);
            }

            say(sayTpyes.zwracam, user, methodName, "-1 Błąd funkcji");
            // A bare -1 string here, unlike the XML -1 that GetDocumentList returns for the same
            // kind of failure.
            return "-1";
        }
        #endregion
    }
}
