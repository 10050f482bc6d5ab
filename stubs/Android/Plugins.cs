// Stand-in for the Xamarin plug-ins and support libraries the whiteboard calls: Google Mobile Ads
// (Android.Gms.Ads; no ad loads unless a host says so), Plugin.CurrentActivity, Plugin.InAppBilling (the paid
// product is listed with a price; a purchase answers unpaid unless a test's own call lets it succeed),
// Xamarin.Essentials Share/Platform, Android.Support.V4 permission checks, Android.Media's scanner and
// Android.Provider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.Gms.Ads
{
    public static class MobileAds
    {
        public static void Initialize(Context context, string applicationCode) { }
    }

    public class AdListener : Java.Lang.Object
    {
        public virtual void OnAdClosed() { }
    }

    public class AdRequest : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder AddTestDevice(string deviceId) => this;
            public AdRequest Build() => new AdRequest();
        }
    }

    public class AdSize : Java.Lang.Object
    {
        public static AdSize SmartBanner { get; } = new AdSize();
    }

    /// <summary>A banner: once LoadAd is called it fills the width, 50 dp high (a test ad).</summary>
    public class AdView : ViewGroup
    {
        public AdView(Context context) : base(context) { }

        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }
        public int LoadCount { get; private set; }

        public void LoadAd(AdRequest request) { LoadCount++; RequestLayout(); }
        public void Pause() { }
        public void Resume() { }
        public void Destroy() { }

        internal override (int w, int h)? ContentSize() => LoadCount > 0 ? (Device.Width, (int)(50 * Device.Density)) : (0, 0);
    }

    /// <summary>Never loaded: Show does nothing.</summary>
    public class InterstitialAd : Java.Lang.Object
    {
        public InterstitialAd(Context context) { }

        public AdListener AdListener { get; set; }
        public string AdUnitId { get; set; }
        public bool IsLoaded => false;

        public void LoadAd(AdRequest request) { }

        public void Show() { }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; set; }
            public void Init(Activity activity, Bundle bundle) { Activity = activity; }
        }

        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseState { Purchased, Canceled }

    public enum PurchaseError { ItemUnavailable }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString()) { PurchaseError = error; }
        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
    }
}

namespace Plugin.InAppBilling
{
    using Plugin.InAppBilling.Abstractions;

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    /// <summary>A store that lists its one paid product and leaves every purchase unpaid.</summary>
    public class InAppBillingImplementation : IInAppBilling
    {
        static readonly InAppBillingProduct[] products =
        {
            new InAppBillingProduct { ProductId = "norritecwhiteboard.30min.p2.1",
                Description = "A whiteboard session of 30 minutes for 2 participants", LocalizedPrice = "$0.99" },
        };

        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data) { }

        public Task<bool> ConnectAsync() => Task.FromResult(true);
        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(products.Where(p => productIds.Contains(p.ProductId)));

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            if (!products.Any(p => p.ProductId == productId)) throw new InAppBillingPurchaseException(PurchaseError.ItemUnavailable);
            return Task.FromResult(new InAppBillingPurchase
            {
                ProductId = productId,
                State = PurchaseState.Canceled,
            });
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken) => Task.FromResult<InAppBillingPurchase>(null);
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        /// <summary>Stand-in: the last share request made.</summary>
        public static ShareTextRequest LastRequest { get; private set; }

        public static Task RequestAsync(ShareTextRequest request)
        {
            LastRequest = request;
            return Task.CompletedTask;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission) =>
            Android.Content.PM.Permission.Granted;
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) { activity.RequestPermissions(permissions, requestCode); }
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
    }
}

namespace Android.Media
{
    public class MediaScannerConnection : Java.Lang.Object
    {
        public interface IOnScanCompletedListener
        {
            void OnScanCompleted(string path, Android.Net.Uri uri);
        }

        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback) { }
    }
}

namespace Android.Provider
{
    /// <summary>Only so that the activity's `using Android.Provider;` resolves: it names no member.</summary>
    public static class OpenableColumns
    {
    }
}
