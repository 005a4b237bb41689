/*
 * Plain data classes for a sales document and its lookups, with no logic or validation of their
 * own. An ADocument groups header fields, a buyer and a recipient (ACustomer), item lines
 * (ADocumentItem) and code/value attributes (AAttribute). ADocumentHeader is a lighter header that
 * carries totals and the customer's id and code instead of a full customer. Lists and nested
 * objects are not initialised, so they stay null until a caller sets them, and consumers must
 * allow for that.
 */
using System;
using System.Collections.Generic;

namespace EvraTo_AtomStore.Custom_Objects
{
    /// <summary>
    /// Typy dokumentów Optimy (TrN_TypDokumentu)
    /// </summary>
    public enum ADocumentTypes
    {
        /// <summary>
        /// The explicit values are the stored document type numbers, so they must not be
        /// renumbered; GetCustomerHistory filters on 302, 305 and 308 directly in SQL.
        /// </summary>
        Faktura_sprzedaży = 302,
        Paragon = 305,
        WZ_zewnętrzne = 306,
        Rezerwacja_odbiorcy = 308,
        Faktura_pro_forma = 320
    }

    /// <summary>
    /// DocumentTypeId and DocumentType are separate properties, and nothing here keeps them in
    /// step; a type number with no enum member can only be carried in DocumentTypeId.
    /// </summary>
    public class ADocument
    {
        public int? DocumentId { get; set; }
        public int? DocumentTypeId { get; set; }
        public ADocumentTypes? DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public string ForeignNumber { get; set; }
        public DateTime? DateIssue { get; set; }
        public string Description { get; set; }
        public string DeliveryType { get; set; }
        public string PaymentType { get; set; }
        public bool DocumentFromNet { get; set; }
        public string DocumentSerial { get; set; }
        public string WarehouseCode { get; set; }
        public bool DocumentItems_WholeWarehouse { get; set; }
        /// <summary>
        /// Buyer and recipient are independent instances, and either can be left null.
        /// </summary>
        public ACustomer Customer { get; set; }
        public ACustomer CustomerRecipient { get; set; }
        /// <summary>
        /// Both lists are null on a new instance, not empty.
        /// </summary>
        public List<ADocumentItem> DocumentItems { get; set; }
        public List<AAttribute> AttributeList { get; set; }
    }

    public class ACustomer
    {
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string CustomerName2 { get; set; }
        public string CustomerName3 { get; set; }
        /// <summary>
        /// The number and its country prefix are held apart; customer lookups in the service
        /// compare only the digits of the number.
        /// </summary>
        public string CustomerNIP { get; set; }
        public string CustomerNIPPrefix { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string Street { get; set; }
        public string Address2 { get; set; }
        public string Fax { get; set; }
        public string PhoneNumber1 { get; set; }
        public string PhoneNumber2 { get; set; }
        public string GSM { get; set; }
        public string Email { get; set; }
        public string Country { get; set; }
        public bool BusinessEntity { get; set; }
    }

    public class ADocumentItem
    {
        public string ArticleCode { get; set; }
        public string ArticleEan { get; set; }
        public int? ArticleId { get; set; }
        public string ArticleName { get; set; }
        /// <summary>
        /// Quantity and Price are nullable, while VatType is a plain byte that defaults to 0 when
        /// never set.
        /// </summary>
        public decimal? Quantity { get; set; }
        public string Unit { get; set; }
        public string VatGroup { get; set; }
        public decimal? VatValue { get; set; }
        public byte VatType { get; set; }
        public string CurrencyCode { get; set; }
        public decimal? Price { get; set; }
        public string ItemDescription { get; set; }
    }

    public class AAttribute
    {
        public string AttributeCode { get; set; }
        public string AttributeValue { get; set; }
    }

    /// <summary>
    /// Header-only view with net and gross totals; it names the customer by id and by code rather
    /// than by a nested ACustomer.
    /// </summary>
    public class ADocumentHeader
    {
        public int? DocumentId { get; set; }
        public int? DocumentTypeId { get; set; }
        public string DocumentNumber { get; set; }
        public int? CustomerId { get; set; }
        public string CustomerCode { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? DateOperation { get; set; }
        public DateTime? DateIssue { get; set; }
        public decimal? GrossValue { get; set; }
        public decimal? NetValue { get; set; }
    }
}
