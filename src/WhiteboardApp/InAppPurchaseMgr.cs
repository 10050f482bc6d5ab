/*
 * Keeps the catalogue of in-app products with their session limits, fetches store prices, runs a
 * consumable purchase through the billing plugin and tracks one timed session at a time. A caller
 * normally calls PurchaseConsumable, which rejects an open session or an unknown ID, lets the free
 * product through without the store, and otherwise connects, buys and consumes the item.
 * ConsumableStartTimer then opens the session from the Items limits. The session flag, product ID
 * and start time are shared by the timer callback, StopConsumable, GetTimeRemaining and
 * IsInPaidSession, and expiry clears them before raising OnPurchasedSessionTimeExpired.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Norritec.Shared.Utilities;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using System;


namespace Norritec.WhiteboardApp
{
    // Application product details.
    public class InAppItemDetails
    {
        /// <summary>
        /// Session length in minutes; ConsumableStartTimer turns it into the timer due time and
        /// GetTimeRemaining adds it to the start time.
        /// </summary>
        public int MaxTime;
        /// <summary>
        /// Participant limit for the product, copied into the session state when the timer starts.
        /// </summary>
        public int MaxParticipants;

        public InAppItemDetails(int maxTime, int maxParticipants)
        {
            MaxTime = maxTime;
            MaxParticipants = maxParticipants;
        }
    }

    public class InAppItemsDefines
    {
        public const string ProductFree = "Free";
        public const string Product1 = "norritecwhiteboard.30min.p2.1";
        
        /// <summary>
        /// Lookup from product ID to limits, used by PurchaseConsumable, ConsumableStartTimer and
        /// GetProductItemDetails; an ID missing here is rejected by all three. The free product
        /// allows 15 minutes and 1 participant, Product1 30 minutes and 2. The field is static and
        /// public, so a change affects every manager.
        /// </summary>
        public static Dictionary<string, InAppItemDetails> Items = new Dictionary<string, InAppItemDetails>()
        {
            {ProductFree, new InAppItemDetails(15, 1)},
            {Product1, new InAppItemDetails(30, 2)}
        };
    }

    /// <summary>
    /// Store text for one product, filled by PopulateProductInfoAsync and keyed by product ID in
    /// appProductInfo.
    /// </summary>
    public class InAppPurchaseInfo
    {
        public string Description;
        public string LocalizedPrice;

        public InAppPurchaseInfo(string description, string localizedPrice)
        {
            Description = description;
            LocalizedPrice = localizedPrice;
        }
    }

    public class InAppPurchaseMgr
    {
        /// <summary>
        /// Raised from SessionTimerEvent after the session is cleared; System.Threading.Timer
        /// callbacks run on a thread-pool thread, so handlers are not called on the UI thread.
        /// </summary>
        public EventHandler OnPurchasedSessionTimeExpired;
        private bool inSession;
        private int inSesesionMaxTime;
        private string inSessionProductID;
        private int inSessionMaxParticipants;
        private System.Threading.Timer inSessionTimer;
        private DateTime inSessionPurchaseTime;
        
        public InAppPurchaseMgr() {
        }

        /// <summary>
        /// Product ID to store text; it grows only through PopulateProductInfoAsync and
        /// GetProductInfo hands out this same dictionary.
        /// </summary>
        private Dictionary<string, InAppPurchaseInfo> appProductInfo = new Dictionary<string, InAppPurchaseInfo>();
        
        public Dictionary<string, InAppPurchaseInfo> GetProductInfo()
        {
            return appProductInfo;
        }
        
        /// <summary>
        /// Fills appProductInfo from the store. Only Product1 is queried, so the free product never
        /// gets an entry. A failed connection and any exception are logged and swallowed, keeping
        /// whatever entries were added before the failure. A second call makes Dictionary.Add throw
        /// on the repeated ID, which lands in the general catch, so the earlier entries stay.
        /// </summary>
        public async Task PopulateProductInfoAsync()
        {
            string[] productIDs = new string[] { InAppItemsDefines.Product1 };
            
            var billing = CrossInAppBilling.Current;

            if (productIDs == null || productIDs.Length == 0)
                return;

            try
            {
                var connected = await billing.ConnectAsync();

                if (!connected)
                {
                    TraceLog.WriteLineThr("Failed to connect to app store");
                    return;
                }

                var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIDs);

                foreach (var prod in items)
                {
                    //  --------------------------------------------
                    //  product.MarketingDescription is also available
                    //  only on Apple Store
                    //  --------------------------------------------
                    TraceLog.WriteLineThr("Description: " + prod.Description);
                    TraceLog.WriteLineThr("Localized Price: " + prod.LocalizedPrice);
                    InAppPurchaseInfo info = new InAppPurchaseInfo(prod.Description, prod.LocalizedPrice);
                    appProductInfo.Add(prod.ProductId, info);
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                TraceLog.WriteLineThr("billing exception: " + purchaseEx);
            }
            catch (Exception ex)
            {
                TraceLog.WriteLineThr("exception: " + ex);
            }
            finally
            {
               // Runs on every exit path, including the early return when the connection fails.
               await billing.DisconnectAsync();
            }
        }

        // If you work in testing, ensure you have logged into Google Play store via your Android phone
        // and ensure that you do not have too many test purchases which will have to be consumed.
        public async Task<bool> PurchaseConsumableItem(string productId, string payload)
        {
            // Returns true only when the store reports Purchased and the consume call returns an
            // item; any other purchase state falls past the if chain to the log at the end and
            // returns false. The disconnect in finally runs on every one of these paths.
            var billing = CrossInAppBilling.Current;

            try
            {
                TraceLog.WriteLineThr("Connecting to billing service...");

                var connected = await billing.ConnectAsync();

                if (!connected)
                {
                    TraceLog.WriteLineThr("Can't connect to billing service");
                    return false;
                }

                TraceLog.WriteLineThr("Purchasing item : " + productId);
                //make a purchase
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, payload);

                //possibility that a null came through.
                if (purchase == null)
                {
                    TraceLog.WriteLineThr("Null received from billing service");
                    return false;
                }
                else if (purchase.State == PurchaseState.Purchased)
                {
                    //received the item purchased and now consume it
                    var consumedItem = await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                    // Consuming straight away lets the same product be bought again for a later
                    // session; a null consume result counts as failure.
                    if (consumedItem != null)
                    {
                        TraceLog.WriteLineThr("Item purchased and ready to be consumed");
                        return true;
                    }
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                TraceLog.WriteLineThr("billing exception: " + purchaseEx);
                return false;
            }
            catch (Exception ex)
            {
                TraceLog.WriteLineThr("connecting exception: " + ex);
                return false;
            }
            finally
            {

                await billing.DisconnectAsync();

            }
            // Reached for a purchase state other than Purchased, or for a null consume result.
            TraceLog.WriteLineThr("Failed to purchase item");
            return false;
        }

        /// <summary>
        /// Performs only the purchase; it does not open the session, which ConsumableStartTimer
        /// does separately. The free product succeeds without contacting the store. A false result
        /// covers an open session, an unknown ID and any store failure alike.
        /// </summary>
        public async Task<bool> PurchaseConsumable(string productID)
        {
            if (inSession)
            {
                // Already in session.
                TraceLog.WriteLineThr("Already in 'paid' session");
                return false;
            }

            InAppItemDetails itemDetails; 
            if (!InAppItemsDefines.Items.TryGetValue(productID, out itemDetails))
            {
                // Unknown item.
                TraceLog.WriteLineThr("Product ID not defined: " + productID);
                return false;
            }

            bool result = false;
            if (productID == InAppItemsDefines.ProductFree)
            {
                result = true;
            }
            else
            {
                TraceLog.WriteLine("Calling Store to purchase item ");
                // An empty payload is passed on to the store.
                result = await PurchaseConsumableItem(productID, "");
            }

            TraceLog.WriteLine("PurchaseConsumableItem result: " + result);

            return result;
        }

        /// <summary>
        /// Opens a timed session for any known product without checking that it was paid for, so
        /// callers rely on PurchaseConsumable having succeeded first. Returns false with state
        /// unchanged when a session is already open or the ID is unknown.
        /// </summary>
        public bool ConsumableStartTimer(string productID)
        {
            if (inSession)
            {
                // Already in session.
                return false;
            }

            InAppItemDetails itemDetails;
            if (!InAppItemsDefines.Items.TryGetValue(productID, out itemDetails))
            {
                // Unknown item.
                return false;
            }

            // Minutes to milliseconds for the timer due time: Product1 gives 30 to 1800000 and the
            // free product 15 to 900000.
            int timeSpan = (int)TimeSpan.FromMinutes(itemDetails.MaxTime).TotalMilliseconds;
            // A period of Infinite makes the timer fire once, at the end of the session.
            inSessionTimer = new System.Threading.Timer(new System.Threading.TimerCallback(SessionTimerEvent), this,
                timeSpan, System.Threading.Timeout.Infinite);
            inSession = true;
            inSesesionMaxTime = itemDetails.MaxTime;
            inSessionProductID = productID;
            inSessionMaxParticipants = itemDetails.MaxParticipants;
            // Start time for GetTimeRemaining, read from the local clock after the timer is
            // created.
            inSessionPurchaseTime = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Clears the session first, so handlers of OnPurchasedSessionTimeExpired see
        /// IsInPaidSession return false.
        /// </summary>
        private void SessionTimerEvent(object state)
        {
            StopConsumable();
            OnPurchasedSessionTimeExpired?.Invoke(this, null);
        }

        /// <summary>
        /// Works with no open session: a null timer is skipped and the flags are reset anyway.
        /// Changing the timer to Infinite stops further firing before Dispose. inSesesionMaxTime
        /// and inSessionPurchaseTime keep their old values, but GetTimeRemaining ignores them once
        /// inSession is false.
        /// </summary>
        public void StopConsumable()
        {
            if (inSessionTimer != null)
            {
                inSessionTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                inSessionTimer.Dispose();
            }
            inSessionTimer = null;
            inSession = false;
            inSessionProductID = string.Empty;
            inSessionMaxParticipants = 0;
        }

        // Return remainder of the time in seconds.
        public int GetTimeRemaining()
        {
            if (!inSession)
                return 0;
            // Example: a Product1 session started 12.5 minutes ago ends 30 minutes after its
            // start, leaving 17.5 minutes, which is 1050 seconds; the int cast drops fractions of
            // a second.
            var timeAtEnd = inSessionPurchaseTime.AddMinutes(inSesesionMaxTime);
            int timeRemaining = (int) timeAtEnd.Subtract(DateTime.Now).TotalSeconds;
            // After the end time passes and before the timer callback clears the session, the
            // difference is negative, so it is clamped to zero.
            if (timeRemaining < 0)
                timeRemaining = 0;
            return timeRemaining;
        }

        /// <summary>
        /// Hands out the shared InAppItemDetails instance from Items, so changes made through
        /// details alter the catalogue.
        /// </summary>
        public bool GetProductItemDetails(string productID, out InAppItemDetails details)
        {
            details = null;
            InAppItemDetails itemDetails;
            if (!InAppItemsDefines.Items.TryGetValue(productID, out itemDetails))
            {
                // Unknown item.
                return false;
            }

            details = itemDetails;
            return true;
        }
        /// <summary>
        /// With ignoreFree set, an open free session is reported as not paid; without it, any open
        /// session counts.
        /// </summary>
        public bool IsInPaidSession(bool ignoreFree = false)
        {
            // infinite cost item.
            if (ignoreFree && inSession && inSessionProductID == InAppItemsDefines.ProductFree)
                return false;

            return inSession;
        }

        /// <summary>
        /// Empty after StopConsumable and null before the first session.
        /// </summary>
        internal string GetCurrentProductID()
        {
            return inSessionProductID;
        }
    }
}
