/*
 * Limits how many requests may be made per minute and passes each operation to one of two request
 * sets, Program.SRequests when SandboxMode is set and Program.WRequests otherwise. PermitRequest
 * raises a shared counter, and on the first call it starts a one-minute timer whose OnTick zeroes
 * that counter again. counterLock guards those two writes, since the timer's Elapsed handler runs
 * apart from the callers. The forwarding methods add nothing of their own: they return whatever
 * the chosen set returns. Dispose stops and releases the timer once.
 */
using System;

namespace ObleVel
{
    public class RequestBroker : IRequest, IDisposable
    {

        /// <summary>
        /// Fixed status texts, public so that other code can print or compare them. EmptyResponse
        /// is also what Prettify gives back when parsing fails.
        /// </summary>
        public const string EmptyResponse = "null / error";
        public const string Deleted = "Deleted";
        public const string Enabled = "Enabled";
        public const string Disabled = "Disabled";
        public const string Modified = "Modified";
        public const string NothingFound = "Nothing Found";
        public const string NotModified = "Not Modified";
        public const string OperationMayHaveFailed = "Operation May Have Failed";

        /// <summary>
        /// Counts the requests made since the last tick, refused ones included, because
        /// PermitRequest raises it before it checks the cap.
        /// </summary>
        int RequestCounter { get; set; }

        /// <summary>
        /// Held while the counter is raised or cleared, so a tick's reset is not overwritten.
        /// </summary>
        private readonly object counterLock = new();

        public bool SandboxMode { get; set; }
        public int RequestCap { get; set; }
        public Guid ApiKey { get; set; }



        /// <summary>
        /// Set by Dispose so that a second call does nothing.
        /// </summary>
        public bool disposed;

        /// <summary>
        /// Stays null until the first permitted request starts it, which is why Dispose checks it
        /// each time.
        /// </summary>
        public System.Timers.Timer? timer;
        public RequestBroker()
        {
            disposed = false;

            RequestCounter = 0;
        }

        /// <summary>
        /// With RequestCap 3, calls one to three return true and print "Request n/3". The fourth
        /// raises the counter to 4, which is above 3, so it prints the wait message and returns
        /// false. Every later call fails the same way until OnTick sets the counter back to 0.
        /// </summary>
        public bool PermitRequest()
        {
            lock (counterLock) { RequestCounter++; }
            if (RequestCounter == 1)
            {
                // The timer is built at most once. After a reset the counter reaches 1 again, but
                // the running timer is kept and no second handler is attached.
                if (timer == null)
                {
                    // Interval is in milliseconds, so 60000 is one minute. A System.Timers.Timer
                    // repeats by default, so the counter is cleared every minute from the first
                    // request onward.
                    timer = new System.Timers.Timer { Interval = 60000, Enabled = true };
                    timer.Elapsed += OnTick;
                }
            }
            else if (RequestCounter > RequestCap)
            {
                ErrorMessage("Wait a little while and try again...");
                return false;
            }
            // Prints the count in the default colour, then leaves the console in dark green, the
            // same colour ErrorMessage restores.
            Console.ResetColor();
            Console.WriteLine($"Request {RequestCounter}/{RequestCap}");
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            return true;
        }

        void OnTick(object source, System.Timers.ElapsedEventArgs e)
        {
            // Taking the same lock as PermitRequest keeps this reset and an increment from running
            // at the same time.
            lock (counterLock) { RequestCounter = 0; }
        }

        /// <summary>
        /// Parses the text as a JSON object and gives it back indented. Any exception, such as text
        /// that is not JSON or a JSON array, yields EmptyResponse instead.
        /// </summary>
        public static string Prettify(string json)
        {
            try
            {
                return Newtonsoft.Json.Linq.JObject.Parse(json).ToString();
            }
            catch
            {
                return EmptyResponse;
            }
        }

        /// <summary>
        /// Writes the message in red, then sets the colour back to dark green for the output that
        /// follows.
        /// </summary>
        public static void ErrorMessage(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.DarkGreen;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stop, Close and Dispose each sit in their own try, so an exception in one step does not
        /// skip the ones after it. disposed is set even when a step failed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            try
            {
                if (timer != null)
                    timer.Stop();
            }
            catch { }

            try
            {
                if (timer != null)
                    timer.Close();
            }
            catch { }

            try
            {
                if (timer != null)
                    timer.Dispose();
            }
            catch { }


            disposed = true;
        }

        /// <summary>
        /// This and every method below it pick the target by SandboxMode at the moment of the call.
        /// Changing SandboxMode between calls sends later operations to the other set.
        /// </summary>
        public void CreateProduct(ProductCreateModify productCreateModify)
        {
            if (SandboxMode)
            {
                Program.SRequests.CreateProduct(productCreateModify);
            }
            else
            {
                Program.WRequests.CreateProduct(productCreateModify);
            }
        }

        public void CreateSubscription(SubscriptionCreateModify subscriptionCreateModify)
        {
            if (SandboxMode)
            {
                Program.SRequests.CreateSubscription(subscriptionCreateModify);
            }
            else
            {
                Program.WRequests.CreateSubscription(subscriptionCreateModify);
            }
        }

        public void UpdateSubscription(SubscriptionCreateModify subscriptionCreateModify)
        {
            if (SandboxMode)
            {
                Program.SRequests.UpdateSubscription(subscriptionCreateModify);
            }
            else
            {
                Program.WRequests.UpdateSubscription(subscriptionCreateModify);
            }
        }

        public void UpdateProduct(ProductCreateModify productCreateModify)
        {
            if (SandboxMode)
            {
                Program.SRequests.UpdateProduct(productCreateModify);
            }
            else
            {
                Program.WRequests.UpdateProduct(productCreateModify);
            }
        }

        public void GetCurrent(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetCurrent(serial);
            }
            else
            {
                Program.WRequests.GetCurrent(serial);
            }
        }

        public void GetCustom(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetCustom(serial);
            }
            else
            {
                Program.WRequests.GetCustom(serial);
            }
        }

        public void GetExpiry(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetExpiry(serial);
            }
            else
            {
                Program.WRequests.GetExpiry(serial);
            }
        }

        /// <summary>
        /// The count comes straight from whichever set SandboxMode selects.
        /// </summary>
        public int CountProducts()
        {
            if (SandboxMode)
            {
                return Program.SRequests.CountProducts();
            }
            else
            {
                return Program.WRequests.CountProducts();
            }
        }

        /// <summary>
        /// A null serial is passed through unchanged to the chosen set.
        /// </summary>
        public int CountSubscriptions(Guid? serial = null)
        {
            if (SandboxMode)
            {
                return Program.SRequests.CountSubscriptions(serial);
            }
            else
            {
                return Program.WRequests.CountSubscriptions(serial);
            }
        }

        public bool GetSubscription(Guid serial)
        {
            if (SandboxMode)
            {
                return Program.SRequests.GetSubscription(serial);
            }
            else
            {
                return Program.WRequests.GetSubscription(serial);
            }
        }

        /// <summary>
        /// The pair is returned exactly as the chosen set builds it.
        /// </summary>
        public Tuple<bool, SubscriptionView> GetSubscriptionResult(Guid serial)
        {
            if (SandboxMode)
            {
                return Program.SRequests.GetSubscriptionResult(serial);
            }
            else
            {
                return Program.WRequests.GetSubscriptionResult(serial);
            }
        }

        public void GetSubscriptionList(Guid serial, int? page = null)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetSubscriptionList(serial);
            }
            else
            {
                Program.WRequests.GetSubscriptionList(serial, page);
            }
        }

        public void GetKey(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetKey(serial);
            }
            else
            {
                Program.WRequests.GetKey(serial);
            }
        }

        public bool GetProduct(Guid serial)
        {
            if (SandboxMode)
            {
                return Program.SRequests.GetProduct(serial);
            }
            else
            {
                return Program.WRequests.GetProduct(serial);
            }
        }

        /// <summary>
        /// page defaults to null when the caller leaves it out.
        /// </summary>
        public void GetProductList(int? page = null)
        {
            if (SandboxMode)
            {
                Program.SRequests.GetProductList();
            }
            else
            {
                Program.WRequests.GetProductList(page);
            }
        }

        public void DeleteProduct(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.DeleteProduct(serial);
            }
            else
            {
                Program.WRequests.DeleteProduct(serial);
            }
        }

        /// <summary>
        /// Each delete, and Disable and Enable below, hands only the serial to the chosen set and
        /// returns nothing, so any outcome is reported by that set.
        /// </summary>
        public void DeleteSubscription(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.DeleteSubscription(serial);
            }
            else
            {
                Program.WRequests.DeleteSubscription(serial);
            }
        }

        public void DeleteKey(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.DeleteKey(serial);
            }
            else
            {
                Program.WRequests.DeleteKey(serial);
            }
        }

        public void Disable(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.Disable(serial);
            }
            else
            {
                Program.WRequests.Disable(serial);
            }
        }

        public void Enable(Guid serial)
        {
            if (SandboxMode)
            {
                Program.SRequests.Enable(serial);
            }
            else
            {
                Program.WRequests.Enable(serial);
            }
        }
    }
}
