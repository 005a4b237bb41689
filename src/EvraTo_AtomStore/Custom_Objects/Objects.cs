/*
 * Small data holders used around the service: product groups, corrections, employees, photos,
 * courier kinds, tasks and print records, loader file tasks and the service settings. AddTask and
 * AddPrinting read Task and Printing field by field into INSERT parameters, and AGroup mirrors the
 * column aliases returned by GetGroup. Only SettingsSOAP sets defaults; every other class starts
 * with nulls and zeros.
 */
using System;
using System.Collections.Generic;

namespace EvraTo_AtomStore.Custom_Objects
{
    /// <summary>
    /// Property names equal the aliases in GetGroup, so its rows map by name; ParentId holds the
    /// parent group's Id, the same link GroupCondition walks for subgroups.
    /// </summary>
    public class AGroup
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class Correction
    {
        public int? DocumentId { get; set; }
        public string FGUID { get; set; }
        public DateTime LastModification { get; set; }
    }

    public class Employee
    {
        public int IdPracownika { get; set; }
        public string Kod { get; set; }
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        public string Funkcja { get; set; }
        public byte Status { get; set; }
    }

    public class ODBPhoto
    {
        public int DocumentId { get; set; }
        public string FileName { get; set; }
        public byte[] PhotoData { get; set; }
    }

    /// <summary>
    /// Inny is the first member and therefore value 0, the value an unset CourierType field holds.
    /// </summary>
    public enum CourierType
    {
        Inny,
        DPD,
        DHL,
        InPost,
        UPS,
        GLS,
        PocztaPolska
    }

    /// <summary>
    /// Zadanie zapisywane w Optimie (Zadania)
    /// </summary>
    public class Task
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int? DocumentId { get; set; }
        public DateTime? DueDate { get; set; }
    }

    /// <summary>
    /// Rejestr wydruku dokumentu (Wydruki)
    /// </summary>
    public class Printing
    {
        /// <summary>
        /// Copies is not nullable, so an unset value is saved as 0.
        /// </summary>
        public int? DocumentId { get; set; }
        public string PrinterName { get; set; }
        public int Copies { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// Zadanie dla EvraTo!AtomStoreXmlLoader (plik *.json w folderze odebranych)
    /// </summary>
    public class FileTask
    {
        public int ObjectId { get; set; }
        public int ObjectTypeId { get; set; }
        public int ObjectType2Id { get; set; }
    }

    /// <summary>
    /// Konfiguracja usługi (plik Settings.configFileName)
    /// </summary>
    public class SettingsSOAP
    {
        /// <summary>
        /// Initialised so that a new instance has an empty dictionary rather than null.
        /// </summary>
        public Dictionary<string, string> LoginsAndPass { get; set; } = new Dictionary<string, string>();
        public string PrintPDFTempFolder { get; set; }
        /// <summary>
        /// These defaults stay in effect unless the loaded settings overwrite them.
        /// </summary>
        public int GetSalesInvoicePDFTimeOut { get; set; } = 60;
        public int DeletePrintingFilesAfterXHours { get; set; } = 24;
        public bool Modul_KBP { get; set; }
        public bool Modul_KB { get; set; }
        public bool Modul_MAG_HANDEL { get; set; }
        public bool Modul_HAP { get; set; }
        public bool Modul_FA { get; set; }
        public string OptimaLogin { get; set; }
        public string OptimaPassword { get; set; } = "";
        public string OptimaDatabase { get; set; }
        public string OptimaPath { get; set; }
    }
}
