/*
 * Request that SignDocumentService parses from the caller's access string: tax number, action,
 * tokens and an EntityData block. SyncDataService reads everything it signs and sends from this
 * block.
 */
using renviNex.EInvoiceTools.Models;
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class RequestAccessApi
    {
        public string TaxNumber { get; set; }
        public ActionType ActionType { get; set; }
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public EntityData Data { get; set; }
    }

    /// <summary>
    /// The entity to sign: its name, one id or many ids, the XML to sign in Hash, the node path for
    /// the signature, both API URLs and a cash-register flag.
    /// </summary>
    public class EntityData
    {
        public bool IsCashRegister { get; set; }

        public string EntityName { get; set; }

        public string EntityId { get; set; }

        public IList<string> EntityIds { get; set; }

        public string Hash { get; set; }

        public string SignNodePath { get; set; }

        public string GetEntitiesApiUrl { get; set; }

        public string WrapEntitiesApiUrl { get; set; }
    }

}
