// Stand-in for the app store: products with a price and no receipt, purchases that fail unless a
// test approves one, and a receipt validator that holds no store key and so verifies nothing.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Purchasing.Extension;
using UnityEngine.Purchasing.Security;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum PurchaseProcessingResult { Complete, Pending }

    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid,
        UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown
    }

    public enum Result { True, False, Unsupported }

    public class ProductDefinition
    {
        public string id { get; }
        public string storeSpecificId { get; }

        public ProductDefinition(string id)
        {
            this.id = id;
            storeSpecificId = id;
        }
    }

    public class ProductMetadata
    {
        /// <summary>
        /// Every product reports this same fixed price and currency; in Unity IAP they come from
        /// the store for each product.
        /// </summary>
        public string localizedPriceString { get; } = "9.99";
        public string isoCurrencyCode { get; } = "USD";
    }

    public class Product
    {
        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public string receipt { get; internal set; }

        internal Product(ProductDefinition definition) => this.definition = definition;
    }

    public class ProductCollection
    {
        private readonly List<Product> all;

        internal ProductCollection(List<Product> products) => all = products;

        public Product WithID(string id) => all.Find(p => p.definition.id == id);

        public Product WithStoreSpecificID(string id) => all.Find(p => p.definition.storeSpecificId == id);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
    }

    public interface IExtensionProvider { }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        void OnInitializeFailed(InitializationFailureReason error, string message);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; }

        public PurchaseEventArgs(Product purchasedProduct) => this.purchasedProduct = purchasedProduct;
    }

    public class StandardPurchasingModule
    {
        private static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance() => instance;
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

        /// <summary>
        /// The module argument is ignored here; Unity IAP builds the configuration from the modules
        /// passed in.
        /// </summary>
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();

        /// <summary>
        /// The product type is dropped here, so every product behaves alike; Unity IAP keeps the
        /// type on the product's definition.
        /// </summary>
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new ProductDefinition(id));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>Answers at once with a store controller holding the builder's products.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            List<Product> products = builder.products.ConvertAll(d => new Product(d));
            // Initialization completes inside this call, before Initialize returns; in Unity IAP
            // the listener hears back later.
            listener.OnInitialized(new StandInStore(listener, new ProductCollection(products)), new StandInExtensions());
        }
    }

    internal class StandInExtensions : IExtensionProvider { }

    /// <summary>The store: every purchase fails as unavailable, unless a test approved the next one.</summary>
    public class StandInStore : IStoreController
    {
        private static int approveNext;
        private readonly IStoreListener listener;

        public ProductCollection products { get; }

        internal StandInStore(IStoreListener listener, ProductCollection products)
        {
            this.listener = listener;
            this.products = products;
        }

        /// <summary>For tests only: the next purchase goes through with a receipt no key can verify.</summary>
        public static void ApproveNextPurchaseForTest()
        {
            Interlocked.Exchange(ref approveNext, 1);
        }

        public void InitiatePurchase(string productId)
        {
            Product product = products.WithID(productId) ?? products.WithStoreSpecificID(productId);
            if (product == null)
            {
                Fail(null, productId, PurchaseFailureReason.ProductUnavailable, "No such product");
            }
            else if (Interlocked.Exchange(ref approveNext, 0) == 1)
            {
                product.receipt = "{\"Store\":\"stand-in\",\"TransactionID\":\"" + Guid.NewGuid().ToString("N") + "\",\"Payload\":\"\"}";
                // The listener's answer is discarded, so returning Pending has no effect here; in
                // Unity IAP a pending purchase stays open until it is confirmed.
                listener.ProcessPurchase(new PurchaseEventArgs(product));
            }
            else
            {
                Fail(product, productId, PurchaseFailureReason.PurchasingUnavailable, "The store is not available");
            }
        }

        private void Fail(Product product, string productId, PurchaseFailureReason reason, string message)
        {
            if (listener is IDetailedStoreListener detailed)
            {
                detailed.OnPurchaseFailed(product, new PurchaseFailureDescription(productId, reason, message));
            }
            else
            {
                listener.OnPurchaseFailed(product, reason);
            }
        }
    }

    public class SubscriptionManager
    {
        /// <summary>
        /// Both arguments are ignored, and no receipt is read.
        /// </summary>
        public SubscriptionManager(Product product, string introJson) { }

        public SubscriptionInfo getSubscriptionInfo() => new SubscriptionInfo();
    }

    public class SubscriptionInfo
    {
        /// <summary>No receipt can be verified here, so no one is subscribed.</summary>
        public Result isSubscribed() => Result.False;
    }
}

namespace UnityEngine.Purchasing.Extension
{
    public interface IDetailedStoreListener : IStoreListener
    {
        void OnPurchaseFailed(Product product, PurchaseFailureDescription failureDescription);
    }

    public class PurchaseFailureDescription
    {
        public string productId { get; }
        public PurchaseFailureReason reason { get; }
        public string message { get; }

        public PurchaseFailureDescription(string productId, PurchaseFailureReason reason, string message)
        {
            this.productId = productId;
            this.reason = reason;
            this.message = message;
        }
    }
}

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception
    {
        public IAPSecurityException(string message) : base(message) { }
    }

    public interface IPurchaseReceipt
    {
        string productID { get; }
        DateTime purchaseDate { get; }
        string transactionID { get; }
    }

    public class GooglePlayReceipt : IPurchaseReceipt
    {
        public string productID { get; }
        public DateTime purchaseDate { get; }
        public string transactionID { get; }
        public string purchaseToken { get; }
    }

    public class AppleInAppPurchaseReceipt : IPurchaseReceipt
    {
        public string productID { get; }
        public DateTime purchaseDate { get; }
        public string transactionID { get; }
        public string originalTransactionIdentifier { get; }
        public DateTime subscriptionExpirationDate { get; }
        public DateTime cancellationDate { get; }
        public int quantity { get; }
    }

    /// <summary>Checks receipts against the store keys; with no keys it can verify none.</summary>
    public class CrossPlatformValidator
    {
        private readonly bool hasKeys;

        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId)
        {
            hasKeys = (googlePublicKey != null && googlePublicKey.Length > 0) || (appleRootCert != null && appleRootCert.Length > 0);
        }

        public IPurchaseReceipt[] Validate(string receipt)
        {
            // There is no real store to check a signature against, so no receipt is ever valid.
            throw new IAPSecurityException(hasKeys ? "Receipt could not be verified" : "Receipt could not be verified: no store key");
        }
    }

    // The two classes the store's key tool generates; here they hold no key.
    public class GooglePlayTangle
    {
        public static byte[] Data() => new byte[0];
    }

    public class AppleTangle
    {
        public static byte[] Data() => new byte[0];
    }
}
