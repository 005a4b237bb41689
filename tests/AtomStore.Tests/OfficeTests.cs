/*
 * Checks operations that read or write office tables directly: the employee list, adding a
 * warehouse, and storing tasks and print records. Each test clears or seeds its rows through the
 * fixture's SQL helpers, calls the client, and reads the stored rows back with Rows.
 */
using System;
using System.Linq;
using EvraTo_AtomStore.Custom_Objects;
using QuataRel;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class OfficeTests
    {
        readonly ISOAPService client;
        public OfficeTests(ServiceFixture service) { client = service.Client; }

        [Fact]
        public void EmployeesWithTheirPosition()
        {
            // With no employee rows the list is null, not empty.
            Sql("DELETE FROM PracEtaty");
            Assert.Null(client.GetEmployeesList(User, Password, true));
            int seller = Sql("INSERT INTO DaneKadMod (DKM_Nazwa) VALUES ('Sprzedawca')");
            // The second row has filter 1 and no position, so the false call leaves it out. The
            // first row's position name comes from the DaneKadMod row inserted above.
            Sql(@"INSERT INTO PracEtaty (PRE_PraId, PRE_Kod, PRE_Imie1, PRE_Nazwisko, PRE_Filtr, PRE_DkmIdStanowisko) VALUES
                (11, 'P11', 'Anna', 'Nowak', 0, @p0), (12, 'P12', 'Jan', 'Kowalski', 1, NULL)", seller);

            var active = client.GetEmployeesList(User, Password, false).Single();
            Assert.Equal((11, "Anna", "Sprzedawca", (byte)0), (active.IdPracownika, active.Imie, active.Funkcja, active.Status));
            // Passing true includes the filtered row, and the list comes back in surname order,
            // not insertion order.
            Assert.Equal(new[] { "Kowalski", "Nowak" }, client.GetEmployeesList(User, Password, true).Select(e => e.Nazwisko));
        }

        [Fact]
        public void WarehouseIsAddedByTheConfiguredOperatorOnThisWorkstation()
        {
            string config = SettingsMain.Default.SQLDatabaseConfiguration;
            // AddWarehouse returns null until the configuration database has an operator whose
            // code is the configured login and a workstation named after this machine.
            SqlOn(config, "DELETE FROM Operatorzy");
            SqlOn(config, "DELETE FROM Stanowiska");
            Assert.Null(client.AddWarehouse(User, Password, 1, "SKLEP", "Sklep", "Magazyn sklepu"));
            int operatorId = SqlOn(config, "INSERT INTO Operatorzy (Ope_Kod) VALUES (@p0)", SettingsMain.Default.OptimaLogin);
            Assert.Null(client.AddWarehouse(User, Password, 1, "SKLEP", "Sklep", "Magazyn sklepu"));
            int workstation = SqlOn(config, "INSERT INTO Stanowiska (Sta_Nazwa) VALUES (@p0)", Environment.MachineName);

            int? warehouse = client.AddWarehouse(User, Password, 1, "SKLEP", "Sklep", "Magazyn sklepu");
            // The new warehouse row must record the symbol and the ids of that operator and
            // workstation.
            var row = Rows(SettingsMain.Default.SQLDatabase, "SELECT Mag_Symbol, Mag_OpeZalID, Mag_StaZalID FROM Magazyny WHERE Mag_MagID = " + warehouse).Single();
            Assert.Equal(new object[] { "SKLEP", operatorId, workstation }, row);
        }

        [Fact]
        public void TasksAndPrintRecordsAreStored()
        {
            int invoice = Document(302);
            // AddTask returns the new row's id, which is used to read the stored row back.
            int task = client.AddTask(User, Password, new Task { Title = "Zadzwoń do klienta", DocumentId = invoice, DueDate = new DateTime(2027, 1, 15) });
            Assert.Equal(new object[] { "Zadzwoń do klienta", invoice }, Rows(SettingsMain.Default.SQLDatabase, "SELECT Zad_Temat, Zad_TrNID FROM Zadania WHERE Zad_ZadID = " + task).Single());
            int printing = client.AddPrinting(User, Password, new Printing { DocumentId = invoice, PrinterName = "PDF", Copies = 2, UserName = "kasa1" });
            Assert.Equal(new object[] { "PDF", 2 }, Rows(SettingsMain.Default.SQLDatabase, "SELECT Wyd_Drukarka, Wyd_Kopie FROM Wydruki WHERE Wyd_WydID = " + printing).Single());
            // A second task gets a larger id.
            Assert.True(client.AddTask(User, Password, new Task { Title = "drugie" }) > task);

            // A wrong password makes both calls return -2.
            Assert.Equal(-2, client.AddTask(User, "złe", new Task { Title = "x" }));
            Assert.Equal(-2, client.AddPrinting(User, "złe", new Printing { PrinterName = "PDF" }));
        }
    }
}
