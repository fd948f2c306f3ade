// Stand-in for the Windows Store (Windows.Services.Store), which these machines lack. It serves the
// catalogue in the file that STORE_CATALOG names and answers unpaid: no purchase is ever made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Services.Store
{
    /// <summary>
    /// The store as this app sees it: its catalogue, its licence and its purchases.
    /// </summary>
    public sealed class StoreContext : IInitializeWithWindow
    {
        /// <summary>
        /// Store ids that the user owns. Empty at the start; only a test's own call adds to it.
        /// </summary>
        public static readonly HashSet<string> UserCollection = new HashSet<string>();

        private readonly List<StoreProduct> products;
        // Set when the catalogue can't be read, as on a PC with no store connection.
        private readonly Exception storeError;

        private StoreContext()
        {
            try
            {
                // One product a line: StoreId, ProductKind, FormattedPrice and optional ExtendedJsonData.
                products = File.ReadAllLines(Environment.GetEnvironmentVariable("STORE_CATALOG"))
                    .Where(line => 0 < line.Trim().Length)
                    .Select(line => new StoreProduct(line.Split('\t')))
                    .ToList();
            }
            catch (Exception e)
            {
                storeError = new Exception("The store can't be reached: " + e.Message);
            }
        }

        // The catalogue's Application line is the app itself.
        private StoreProduct App => products?.FirstOrDefault(p => "Application" == p.ProductKind);

        public static StoreContext GetDefault()
        {
            return new StoreContext();
        }

        /// <summary>
        /// Does nothing, as no store dialog shows here.
        /// </summary>
        public void Initialize(IntPtr hwnd)
        {
        }

        public Task<StoreProductResult> GetStoreProductForCurrentAppAsync()
        {
            if (null != storeError)
            {
                return Task.FromResult(new StoreProductResult { ExtendedError = storeError });
            }
            var app = App;
            if (null == app)
            {
                return Task.FromResult(new StoreProductResult { ExtendedError = new Exception("The catalogue holds no Application.") });
            }
            return Task.FromResult(new StoreProductResult { Product = app });
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            var app = App;
            return Task.FromResult(new StoreAppLicense { IsActive = true, IsTrial = null == app || !app.IsInUserCollection });
        }

        public Task<StoreProductQueryResult> GetStoreProductsAsync(IEnumerable<string> productKinds, IEnumerable<string> storeIds)
        {
            if (null != storeError)
            {
                return Task.FromResult(new StoreProductQueryResult { ExtendedError = storeError });
            }
            // Ids that the catalogue lacks under one of the kinds are left out.
            var found = products
                .Where(p => storeIds.Contains(p.StoreId) && productKinds.Contains(p.ProductKind))
                .ToDictionary(p => p.StoreId);
            return Task.FromResult(new StoreProductQueryResult { Products = found });
        }

        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            if (null != storeError)
            {
                return Task.FromResult(new StorePurchaseResult { ExtendedError = storeError });
            }
            var product = products.FirstOrDefault(p => storeId == p.StoreId);
            if (null == product)
            {
                return Task.FromResult(new StorePurchaseResult { ExtendedError = new Exception("The store has no product " + storeId + ".") });
            }
            return product.RequestPurchaseAsync();
        }
    }

    /// <summary>
    /// A product of the catalogue: the app itself or one of its add-ons.
    /// </summary>
    public sealed class StoreProduct
    {
        internal readonly string StoreId;
        internal readonly string ProductKind;

        internal StoreProduct(string[] fields)
        {
            StoreId = fields[0];
            ProductKind = fields[1];
            Price = new StorePrice { FormattedPrice = fields[2] };
            ExtendedJsonData = 4 <= fields.Length ? fields[3] : "";
        }

        public StorePrice Price { get; }

        public string ExtendedJsonData { get; }

        public bool IsInUserCollection => StoreContext.UserCollection.Contains(StoreId);

        /// <summary>
        /// Answers unpaid: what the user doesn't already own stays unbought.
        /// </summary>
        public Task<StorePurchaseResult> RequestPurchaseAsync()
        {
            var status = IsInUserCollection ? StorePurchaseStatus.AlreadyPurchased : StorePurchaseStatus.NotPurchased;
            return Task.FromResult(new StorePurchaseResult { Status = status });
        }
    }

    public sealed class StorePrice
    {
        public string FormattedPrice { get; internal set; }
    }

    public sealed class StoreAppLicense
    {
        public bool IsActive { get; internal set; }

        public bool IsTrial { get; internal set; }
    }

    public sealed class StoreProductResult
    {
        public StoreProduct Product { get; internal set; }

        public Exception ExtendedError { get; internal set; }
    }

    public sealed class StoreProductQueryResult
    {
        public IReadOnlyDictionary<string, StoreProduct> Products { get; internal set; }

        public Exception ExtendedError { get; internal set; }
    }

    public sealed class StorePurchaseResult
    {
        public StorePurchaseStatus Status { get; internal set; }

        public Exception ExtendedError { get; internal set; }
    }

    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError,
    }
}
