/*
 * Models for transfers between warehouses. ShipmentModel and ShipmentModelDTO describe one
 * document, with fromidsklada as the source and idsklada as the target. ShipmentRequest and the
 * shared ShipmentFilter hold list filters. The other types carry a document's lines with its act
 * flags, the outcome of a document operation, and a new shipment with its receipt items.
 */
using System;
using System.Collections.Generic;

namespace BrireLor.Models
{
    public class ShipmentModel
    {
        public string? nomber { get; set; } = string.Empty;
        public DateOnly date { get; set; }
        public int summa { get; set; }
        public long idsklada { get; set; }
        public long fromidsklada { get; set; }
    }

    public class ShipmentRequest
    {
        public string mode { get; set; } = "test";
        public long skladfrom { get; set; } = 1;   // Кто передал (Склад по умолчанию 1)
        /// <summary>
        /// skladto is nullable, while skladfrom always holds a value.
        /// </summary>
        public long? skladto { get; set; }    // Кому передано
        public DateOnly? datefrom { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddMonths(-1));
        public DateOnly? dateto { get; set; } = DateOnly.FromDateTime(DateTime.Today);
        public int? summfrom { get; set; }
        public int? summto { get; set; }
    }

    public class ShipmentModelDTO
    {
        public string nomber { get; set; }
        public DateOnly date { get; set; }
        public int summa { get; set; }
        public long idsklada { get; set; }
        public string? nameskladfrom { get; set; }
        public string? nameskladto { get; set; }

        public long fromidsklada { get; set; }
    }


    public class ShipmentDetailResponseDTO
    {
        public string nomber { get; set; } = string.Empty;
        public int summa { get; set; }
        public List<DetailProdaziDTO> Items { get; set; } = new List<DetailProdaziDTO>();
        public bool isOzonMovement { get; set; }
        public bool canGenerateAct { get; set; }
        public bool hasSignedAct { get; set; }
    }
    public class ShipmentDocumentOperationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Message is nullable, so callers must handle a result that carries no text.
        /// </summary>
        public string? Message { get; set; }
    }
    public static class ShipmentFilter
    {
        /// <summary>
        /// Like SalesFilter, this is one shared ShipmentRequest whose default dates are fixed when
        /// it is first used.
        /// </summary>
        public static ShipmentRequest Current { get; } = new ShipmentRequest();
    }
    public class RegistrationShipmentRequest
    {
        public string mode { get; set; } = "test";
        public ShipmentModel ship { get; set; } = new ShipmentModel();
        /// <summary>
        /// ship starts as a fresh ShipmentModel (empty nomber, summa 0) and receiptItems starts as
        /// an empty list, so neither is null by default.
        /// </summary>
        public List<ReceiptItem> receiptItems { get; set; } = new();
    }
}
