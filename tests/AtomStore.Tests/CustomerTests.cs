/*
 * Tests customer lookup, customer lists and packages, and the history, balance and settlement
 * reports. The constructor sets the customer package size to 2 and clears the customer tables
 * before each test. Customer builds rows with a chosen group, archive flag, timestamp, VAT number
 * and email. Document, Code and the Sql helper come from the fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuataRel;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class CustomerTests
    {
        readonly ISOAPService client;
        readonly ServiceFixture service;

        public CustomerTests(ServiceFixture service)
        {
            this.service = service;
            client = service.Client;
            // Two customers per package, so three changed customers need two packages.
            SettingsMain.Default["CustomerXmlMaxItemsCount"] = 2;
            foreach (var table in new[] { "Kontrahenci", "KntAtrybuty", "Rachunki", "BnkZdarzenia" })
                Sql("DELETE FROM " + table);
        }

        /// <summary>
        /// Uses the code as the first name line. Old rows get a fixed early timestamp, and the
        /// returned int is the customer id used by later inserts.
        /// </summary>
        static int Customer(string code, string group = null, bool archived = false, bool changedLongAgo = false, string nip = null, string email = null) =>
            Sql("INSERT INTO Kontrahenci (Knt_Kod, Knt_Nazwa1, Knt_Grupa, Knt_Archiwalny, Knt_TS_Mod, Knt_Nip, Knt_Email) VALUES (@p0, @p0, @p1, @p2, @p3, @p4, @p5)",
                code, group, archived, changedLongAgo ? new DateTime(2020, 1, 1) : DateTime.Now, nip, email);

        static IEnumerable<string> Codes(string xml) => XDocument.Parse(xml).Root.Elements("Customer").Select(c => c.Element("CustomerCode").Value);

        [Fact]
        public void CustomerIsFoundByIdCodeVatNumberOrEmail()
        {
            // K1's VAT number is stored with a prefix, spaces and dashes.
            int k1 = Customer("K1", nip: "PL 123-456-78-90", email: "k1@sklep.pl"), k2 = Customer("K2", email: "k2@sklep.pl");
            int branch = Sql("INSERT INTO DefAtrybuty (DeA_Kod) VALUES ('BRANZA')");
            Sql("INSERT INTO KntAtrybuty (KnA_PodmiotId, KnA_DeAId, KnA_WartoscTxt) VALUES (@p0, @p1, 'IT')", k1, branch);
            Sql("INSERT INTO Rachunki (Rac_PodmiotId, Rac_Numer, Rac_Bank) VALUES (@p0, '11 2222 3333', 'Bank')", k1);

            var customer = XDocument.Parse(client.GetCustomerByCode(User, Password, "K1")).Root;
            // Only the digits are counted, so the reply must keep all ten digits whatever
            // separators it returns.
            Assert.Equal((k1.ToString(), "1234567890".Length), (customer.Element("CustomerId").Value, customer.Element("NIP").Value.Count(char.IsDigit)));
            Assert.Equal("IT", customer.Element("Attributes").Element("Attribute").Element("Value").Value);
            Assert.Equal("11 2222 3333", customer.Element("BankAccounts").Element("BankAccount").Element("Number").Value);
            // An unknown code returns an error document whose code is -3.
            Assert.Equal("-3", Code(client.GetCustomerByCode(User, Password, "NIEMA")));

            // A lookup by the bare ten digits still finds K1, whose stored number has a prefix and
            // separators.
            Assert.Equal(k1, client.GetCustomerId(User, Password, null, null, "1234567890").MessageId);
            Assert.Equal(k2, client.GetCustomerId(User, Password, k2, null, null).MessageId);
            var none = client.GetCustomerId(User, Password, null, "NIEMA", null);
            // A lookup that matches nothing returns MessageId -3 and the fixed text checked here.
            Assert.Equal(("Brak danych", -3), (none.Message, none.MessageId));

            // The order list decides which criterion is tried first. Email comes first here, so K2
            // is found, with its code returned in Message.
            var byEmail = client.GetCustomerIdentifiersByParametersInOrder(User, Password, "NIEMA", "PL1234567890", "k2@sklep.pl", new List<string> { "email", "nip" });
            Assert.Equal((k2, "K2"), (byEmail.MessageId, byEmail.Message));
            // Code is tried first and finds nothing, so nip is tried next and finds K1.
            Assert.Equal(k1, client.GetCustomerIdentifiersByParametersInOrder(User, Password, "NIEMA", "PL1234567890", "k2@sklep.pl", new List<string> { "code", "nip" }).MessageId);
            // With no order list and an unknown code, the result is -3.
            Assert.Equal(-3, client.GetCustomerIdentifiersByParametersInOrder(User, Password, "NIEMA", null, null, null).MessageId);
        }

        [Fact]
        public void CustomerListsAndPackages()
        {
            Customer("H1", "HURT");
            Customer("D1", "DETAL");
            Customer("D2", "DETAL");
            Customer("H2", "HURT", archived: true);
            Customer("H3", "HURT", changedLongAgo: true);

            // The plain list for a group includes the archived H2 and the old H3.
            Assert.Equal(new[] { "H1", "H2", "H3" }, Codes(client.GetCustomerList(User, Password, "HURT", null)));
            // With a cutoff and the archive flag false, only H1 remains: H3 is too old and H2 is
            // archived.
            Assert.Equal(new[] { "H1" }, Codes(client.GetCustomerList2(User, Password, "HURT", new DateTime(2024, 1, 1), false)));
            // With the archive flag true and no cutoff, only the archived H2 is returned.
            Assert.Equal(new[] { "H2" }, Codes(client.GetCustomerList2(User, Password, "HURT", null, true)));
            Assert.Equal("-3", Code(client.GetCustomerList(User, Password, "NIEMA", null)));

            // H1, D1 and D2 are newer than the cutoff and not archived. Three at two per package
            // give 2.
            var count = service.Soap("GetCustomerListDiffPackageCount", "<lastSyncDate>2024-01-01T00:00:00</lastSyncDate>");
            Assert.Equal("2", count.Elements().First().Value);
            Assert.True((DateTime)count.Elements().Last() > DateTime.Now.AddMinutes(-10));
            Assert.Equal(new[] { "H1", "D1", "D2" }, Codes(client.GetCustomerPackage(User, Password, 1)).Concat(Codes(client.GetCustomerPackage(User, Password, 2))));
            // Package 3 is past the end and returns "-1".
            Assert.Equal("-1", client.GetCustomerPackage(User, Password, 3));
            // A cutoff far in the future leaves no changed customers, so the count is 0.
            Assert.Equal("0", service.Soap("GetCustomerListDiffPackageCount", "<lastSyncDate>2099-01-01T00:00:00</lastSyncDate>").Elements().First().Value);
        }

        [Fact]
        public void HistoryBalanceAndSettlements()
        {
            int customer = Customer("DLUZNIK");
            // Gives the customer a credit limit of 1000, which the OverLimit figure below is
            // measured against.
            Sql("UPDATE Kontrahenci SET Knt_LimitFlag = 1, Knt_LimitKredytu = 1000 WHERE Knt_KntId = @p0", customer);
            int invoice = Document(302, customerId: customer), order = Document(308, customerId: customer);
            Sql("UPDATE TraNag SET TrN_RazemBrutto = 123 WHERE TrN_TrNID = @p0", invoice);
            // FS/1 is 123 with 23 settled and falls due in the past. KP/1 is 50 in the opposite
            // direction and falls due in the future.
            Sql(@"INSERT INTO BnkZdarzenia (BZd_DokumentID, BZd_PodmiotID, BZd_Numer, BZd_Kierunek, BZd_Kwota, BZd_KwotaRoz, BZd_Termin) VALUES
                (@p0, @p1, 'FS/1', 1, 123, 23, '2020-01-01'), (NULL, @p1, 'KP/1', -1, 50, 0, '2030-01-01')", invoice, customer);

            var history = XDocument.Parse(client.GetCustomerHistory(User, Password, customer, null, false)).Root;
            Assert.Equal(new[] { invoice.ToString() }, history.Element("Documents").Elements().Select(d => d.Element("DocumentId").Value));
            // Overdue is 123 - 23 = 100, the credit used and the total overdue are also 100, and
            // OverLimit is 100 - 1000 = -900.
            Assert.Equal((100m, 100m, 100m, -900m), ((decimal)history.Element("Documents").Element("Document").Element("Overdue"),
                (decimal)history.Element("CreditLimitUsed"), (decimal)history.Element("TotalOverdue"), (decimal)history.Element("OverLimit")));
            // With the last argument false, the history has no Balance element.
            Assert.Null(history.Element("Balance"));

            var withBalance = XDocument.Parse(client.GetCustomerHistoryWithBalance(User, Password, customer, null, true)).Root;
            // The balance variant also lists the order. Both sides are sorted because the reply
            // order is not relied on.
            Assert.Equal(new[] { order, invoice }.Select(i => i.ToString()).OrderBy(i => i), withBalance.Element("Documents").Elements().Select(d => d.Element("DocumentId").Value).OrderBy(i => i));
            // Debit is FS/1's unsettled 100, and credit is KP/1's 50.
            Assert.Equal((100m, 50m), ((decimal)withBalance.Element("Balance").Element("Debit"), (decimal)withBalance.Element("Balance").Element("Credit")));
            Assert.Equal(new[] { "FS/1", "KP/1" }, withBalance.Element("Balance").Element("Documents").Elements().Select(d => d.Element("DocumentNumber").Value));
            // An unknown customer id returns the bare string "-3".
            Assert.Equal("-3", client.GetCustomerHistory(User, Password, 999999, null, true));

            var settlements = XDocument.Parse(client.GetSettlementsFullList(User, Password)).Root.Elements("Settlement");
            // Each settlement's amount to pay is formatted with two decimals.
            Assert.Equal(new[] { "FS/1:100.00", "KP/1:50.00" }, settlements.Select(s => s.Element("DocumentNumber").Value + ":" + s.Element("ToPay").Value));
        }
    }
}
