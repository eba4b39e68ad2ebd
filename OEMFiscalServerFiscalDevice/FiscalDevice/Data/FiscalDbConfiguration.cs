using System.Data.Entity;
using System.Data.SQLite.EF6;

namespace OEMFiscalServer.FiscalDevice.Data
{
    /// <summary>
    /// Registers the SQLite ADO.NET and EF6 providers in code.
    /// </summary>
    public class FiscalDbConfiguration : DbConfiguration
    {
        /// <summary>
        /// Resolving the EF services from the SQLite factory through IServiceProvider lets the
        /// stored records be read and written without provider entries in the application config
        /// file.
        /// </summary>
        public FiscalDbConfiguration()
        {
            var efFactory = SQLiteProviderFactory.Instance;
            // The cast assumes the factory returns DbProviderServices; a null result would
            // register null services.
            var providerServices = (System.Data.Entity.Core.Common.DbProviderServices)
                efFactory.GetService(typeof(System.Data.Entity.Core.Common.DbProviderServices));
            // Register under every name EF6 might search
            SetProviderFactory("System.Data.SQLite", System.Data.SQLite.SQLiteFactory.Instance);
            // Both invariant names map to the same factory and services so connection strings
            // using either name resolve.
            SetProviderFactory("System.Data.SQLite.EF6", efFactory);
            SetProviderServices("System.Data.SQLite", providerServices);
            SetProviderServices("System.Data.SQLite.EF6", providerServices);
        }
    }
}
