namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    /// <summary>
    /// A named receipt option stored in the Parameters table. Vale is the column name the table
    /// uses for the value.
    /// </summary>
    public class Parameter {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Vale { get; set; }
    }

    /// <summary>
    /// Tax synced from the API. TaxId is the API's id and the table key.
    /// </summary>
    public class TaxEntity {
        public int TaxId { get; set; }
        public string Name { get; set; }
        public float Value { get; set; }
    }

    public class ReplaceCodeEntity {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Replace { get; set; }
    }

    /// <summary>
    /// Document type synced from the API; Id is the API's id.
    /// </summary>
    public class DctoTypeEntity {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
