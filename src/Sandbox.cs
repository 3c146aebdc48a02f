/*
 * Keeps an in-memory catalogue of products, their subscriptions and each subscription's keys,
 * seeded in the constructor, and answers console requests to create, read, update, delete, enable
 * and disable them. Each public request method except the static ReturnSubscription first asks
 * PermitRequest and then walks the shared static db list, finding keys by nested scans over
 * products, subscriptions and keys in list order. Most results go to ConsoleTools printers,
 * Console or ErrorMessage; only counts, booleans and subscription lookups are returned. Key expiry
 * is simulated with one System.Timers.Timer per key in VirtualTimers, and each tick runs OnTime,
 * which clears Current on keys more than a day past Commenced. The methods that add, enable,
 * disable or delete keys register, replace or dispose the matching timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using static ObleVel.Program;
using System.Timers;

namespace ObleVel;

/// <summary>
/// When PermitRequest returns false, most methods here return without output. UpdateProduct and
/// UpdateSubscription print NotModified instead, and the two count methods print Nothing Found and
/// return -1.
/// </summary>
public class Sandbox : RequestBroker
{
    /// <summary>
    /// These three lookup-failure messages are set once in the constructor and passed to
    /// ErrorMessage when a serial matches nothing.
    /// </summary>
    private readonly string NoKeyFound;

    private readonly string NoProductFound;

    private readonly string NoSubscriptionFound;
    
    /// <summary>
    /// Maps a key's Serial to the timer that expires it. In this class every path that sets a key's
    /// Current to true also registers its timer here, and Disable relies on that when it indexes
    /// the map without checking. A timer stopped by OnTime stays in the map until Enable replaces
    /// it or a delete removes it.
    /// </summary>
    private readonly Dictionary<Guid, Timer> VirtualTimers = new();

    /// <summary>
    /// Daily and _Disable are the Frequency and Action values given to every seeded subscription
    /// and key; nothing in this class reads those properties back to decide what to do.
    /// </summary>
    private static string Daily;

    private static string _Disable;

    /// <summary>
    /// The reference time is captured by the constructor. Seeded Commenced and Created values are
    /// offsets from it, and Enable measures both its one-day window and its timer interval from it,
    /// so it does not advance while the sandbox runs.
    /// </summary>
    private static DateTimeOffset dateNow;

    /// <summary>
    /// Seed customer names are referenced by index, and one name can own subscriptions on several
    /// products, as index 0 does on Titanic and Ghostbusters.
    /// </summary>
    private static string[] Customers;

    /// <summary>
    /// The whole catalogue. Being static, it is shared by every Sandbox instance and by
    /// ReturnSubscription, and each constructor call replaces it, together with dateNow, with fresh
    /// seed data and fresh serials.
    /// </summary>
    private static List<ProductView> db;

    public Sandbox()
    {
        NoProductFound = "No Product Found";
        NoSubscriptionFound = "No Subscription Found";
        NoKeyFound = "No Key Found";
        _Disable = "Disable";
        Daily = "Daily";
        // This is taken once, so all seed offsets below are measured from the same instant.
        dateNow = DateTimeOffset.Now;
        Customers = new[] { "Jim Knoxville", "Mary-Jane Grasser", "Johnny Walken", "Guy Newman" };
        // Seeds three products holding five subscriptions between them, so that each state is
        // present. There are current keys started now, non-current keys started days earlier, one
        // subscription with both an old and a current key, and a keyless Ghostbusters subscription
        // that DeleteSubscription(Guid.Empty) would remove.
        db = new(new[]{
            new ProductView {
                // Custom holds JSON as a string, the same form CreateProduct stores after
                // JObject.ToString.
                Created = new DateTimeOffset(1994, 4, 10, 0, 0, 0, 0, TimeSpan.Zero), Name = "Pulp Fiction",
                Serial = Guid.NewGuid(),
                Subscriptions = new List<SubscriptionView>{
                    new SubscriptionView {
                        Action = _Disable,
                        Commenced = dateNow.AddDays(-2), Created = dateNow.AddDays(-2), Name = Customers[1],
                        Frequency = Daily, Keys = new List<KeyView> {
                            new KeyView {
                                Current = false, Action = _Disable, Commenced = dateNow.AddDays(-2), Created = dateNow.AddDays(-2), Name = Customers[1],
                                Frequency = Daily, Serial = Guid.NewGuid()
                            }
                        }
                    },
                    new SubscriptionView {
                        Action = _Disable,
                        Commenced = dateNow, Created = dateNow,
                        Name = Customers[2], Frequency = Daily, Keys = new List<KeyView> {
                            new KeyView {
                                Current = true, Action = _Disable, Commenced = dateNow, Created = dateNow, Name = Customers[2],
                                Frequency = Daily, Serial = Guid.NewGuid()
                            }
                        }
                    }
                }, Custom =
                    "{\r\n    \"director\": \"Quentin Tarantino\",\r\n    \"featuredSong\": \"Misirlou\",\r\n    \"boxOffice\": \"213,9 million USD\"\r\n}"
            },
            new ProductView {
                Created = new DateTimeOffset(1997, 12, 20, 0, 0, 0, 0, TimeSpan.Zero), Name = "Titanic",
                Serial = Guid.NewGuid(),
                Subscriptions = new List<SubscriptionView> {
                    new SubscriptionView {
                        Action = _Disable,
                        Commenced = dateNow.AddDays(-1), Created = dateNow.AddDays(-1), Name = Customers[0],
                        Frequency = Daily, Custom = "{\r\n    \"Favorite\": true\r\n}", Updated = dateNow,
                        Keys = new List<KeyView> {
                            new KeyView {
                                // The newer current key is listed first here. OnTime checks only
                                // the last key with Current set, which matters only when a
                                // subscription has several current keys; this one has one.
                                Current = true, Action = _Disable, Commenced = dateNow, Created = dateNow, Name = Customers[0],
                                Frequency = Daily, Custom = "{\r\n    \"Favorite\": true\r\n}", Serial = Guid.NewGuid()
                            },
                            new KeyView {
                                Current = false, Action = _Disable, Commenced = dateNow.AddDays(-1),
                                Created = dateNow.AddDays(-1), Name = Customers[0], Frequency = Daily,
                                Custom = "{\r\n    \"Favorite\": true\r\n}", Serial = Guid.NewGuid()
                            }
                        }
                    }
                }, Custom =
                    "{\r\n    \"director\": \"James Cameron\",\r\n    \"featuredSong\": \"My Heart Will Go On\",\r\n    \"boxOffice\": \"2,187 billion USD\"\r\n}"
            },
            new ProductView {
                Created = new DateTimeOffset(1984, 6, 7, 0, 0, 0, 0, TimeSpan.Zero), Name = "Ghostbusters",
                Serial = Guid.NewGuid(),
                Subscriptions = new List<SubscriptionView> {
                    new SubscriptionView {
                        Action = _Disable,
                        Commenced = dateNow.AddDays(-5), Created = dateNow.AddDays(-5), Name = Customers[3],
                        Frequency = Daily, Keys = new List<KeyView> {
                            new KeyView {
                                Current = false, Action = _Disable, Commenced = dateNow.AddDays(-5),
                                Created = dateNow.AddDays(-5), Name = Customers[3], Frequency = Daily,
                                Serial = Guid.NewGuid()
                            }
                        }
                    },
                    new SubscriptionView {
                        Action = _Disable, Commenced = dateNow.AddMinutes(-20), Created = dateNow.AddMinutes(-20), Name = Customers[0],
                        Frequency = Daily, Keys = new List<KeyView>(), Updated = dateNow.AddMinutes(-10), 
                        Custom = "{\r\n    \"Details\": \"Payment Failed\",\r\n    \"Status\": \"Keys Revoked\"\r\n}"
                    }
                }, Custom =
                    "{\r\n    \"director\": \"Ivan Reitman\",\r\n    \"featuredSong\": \"Ghostbusters\",\r\n    \"boxOffice\": \"229,1 million USD\"\r\n}"
            }
        });
        // Only keys seeded with Current true get a timer, which makes two here: the Pulp Fiction
        // key for Customers[2] and Titanic's newer key. Each fires after one day and, because a
        // System.Timers.Timer repeats by default, every day after that until it is stopped.
        foreach (var p in db)
        {
            foreach (var s in p.Subscriptions)
            {
                foreach (var k in s.Keys)
                {
                    if (k.Current)
                    {
                        VirtualTimers.Add(k.Serial, new Timer
                        {
                            Interval = TimeSpan.FromDays(1).TotalMilliseconds,
                            Enabled = true
                        });
                        // Every timer calls the same OnTime, which rescans the whole catalogue, so
                        // which timer fired does not decide which key expires.
                        VirtualTimers[k.Serial].Elapsed += OnTime;
                    }
                }
            }
        }
    }

     
    /// <summary>
    /// Stops, closes and disposes the timer field, then every key timer. Each call has its own try,
    /// so one failure cannot skip the rest, and the disposed flag turns later calls into no-ops.
    /// The VirtualTimers entries themselves stay in the map.
    /// </summary>
    protected override  void Dispose(bool disposing)
    {
        
        if (disposed) return;
        if (disposing)
        {
            try
            {
                timer?.Stop();
            }
            catch{}

            try
            {
                timer?.Close();
            }
            catch{}

            try
            {
                timer?.Dispose();
            }
            catch{}
            
            foreach (var t in VirtualTimers.Values)
            {
                try
                {
                    t?.Stop();
                }
                catch{}

                try
                {
                    t?.Close();
                }
                catch{}

                try
                {
                    t?.Dispose();
                }
                catch{}
            } 
        } 
        disposed = true;
    }

    /// <summary>
    /// This is shared by every key timer. On each tick it scans all subscriptions and clears
    /// Current on the last current key of any subscription whose key is more than one day past
    /// Commenced, and stops that key's own timer.
    /// </summary>
    private void OnTime(Object source, ElapsedEventArgs e)
    {
        
        foreach (var p in db)
        {
            foreach (var s in p.Subscriptions)
            {
                // Only the key left here after the loop is tested, so an older current key listed
                // before it in the same subscription is neither checked nor expired on this tick.
                KeyView? currentKey = null;
                foreach (var k in s.Keys)
                {
                    if (k.Current)
                    {
                        currentKey = k;
                    }
                }

                if (currentKey != null)
                {
                    // For example, a key commenced 25 hours before the tick has its Commenced plus
                    // one day an hour in the past, so it expires; one commenced 23 hours before
                    // stays current. Frequency is not consulted, so every key lasts one day.
                    if (currentKey.Commenced.AddDays(1) < DateTimeOffset.Now)
                    { 
                        // The callback branch only reports through Tip. Keys made by
                        // CreateSubscription have CallbackOnModify set to false, so it does not
                        // run for them.
                        if (currentKey.CallbackOnModify && currentKey.CallbackUrl != null)
                        {
                            Tip("TO BE DONE ** Callback Url fo-Reals **");

                        }
                        currentKey.Current = false;
                        // The expired key's timer is stopped, not the one that fired, which
                        // keeps ticking for its own key.
                        VirtualTimers[currentKey.Serial].Stop();
                        // The scan goes on with the product's next subscription, so every key
                        // that is due expires on this tick.
                        continue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a product with a fresh serial and prints it. A blank or whitespace name is replaced by
    /// the serial's text, so a product created here never has an empty name.
    /// </summary>
    public void CreateProduct(ProductCreateModify productCreateModify)
    {
        if (PermitRequest())
        {
            var serial = Guid.NewGuid();

            if (string.IsNullOrWhiteSpace(productCreateModify.Name))
                productCreateModify.Name = serial.ToString();

            if (productCreateModify.Custom != null)
            {
                try
                {
                    // Any exception from the cast or from ToString lands in the catch, which
                    // reports and returns before anything is added, so an invalid Custom leaves db
                    // unchanged. On success the JSON is stored as indented text.
                    var jsonJObject = (JObject?)productCreateModify.Custom;
                    db.Add(new ProductView
                    {
                        Name = productCreateModify.Name,
                        Created = DateTimeOffset.Now,
                        Serial = serial,
                        Custom = jsonJObject.ToString()
                    });
                }
                catch
                {
                    ErrorMessage("Sorry boss, invalid Json!");
                    return;
                }
            }
            else
            {
                db.Add(new ProductView
                {
                    Name = productCreateModify.Name,
                    Created = DateTimeOffset.Now,
                    Serial = serial
                });
            }

            // The serial was generated just above, so Single finds exactly the product that was
            // added.
            ConsoleTools.PrintProductView(null, db.Single(p => p.Serial == serial), false);
        }
    }

    /// <summary>
    /// subscriptionCreateModify.Serial is the product's serial. The method adds one subscription
    /// holding one new current key, then prints the key. The subscription copies the key's action,
    /// frequency, name, times, custom JSON and callback URL, and later lookups reach it through
    /// that key's serial.
    /// </summary>
    public void CreateSubscription(SubscriptionCreateModify subscriptionCreateModify)
    {
        if (PermitRequest())
        {
            // An unknown product fails here, before any name is defaulted or any key or timer is
            // made.
            if (!db.Any(p => p.Serial == subscriptionCreateModify.Serial))
            {
                ErrorMessage(NoProductFound);
                return;
            }

            var keySerial = Guid.NewGuid();

            // A blank name becomes the key serial's text, and the key and the subscription share
            // it.
            if (string.IsNullOrWhiteSpace(subscriptionCreateModify.Name))
                subscriptionCreateModify.Name = keySerial.ToString();

            // StartFrom must match the exact pattern, with seconds and an offset such as a
            // trailing Z or +02:00. Otherwise ParseExact throws FormatException, and nothing in
            // this method catches it.
            KeyView newCurrent = new()
            {
                Action = subscriptionCreateModify.Action,
                Frequency = subscriptionCreateModify.Frequency,
                Name = subscriptionCreateModify.Name,
                Serial = keySerial,
                Created = DateTimeOffset.Now,
                Updated = null,
                CallbackOnModify = false,
                Current = true,
                // A blank start date means now.
                Commenced = DateTimeOffset.ParseExact(subscriptionCreateModify.StartFrom ?? ConsoleTools.DateTimeString(), "yyyy-MM-dd'T'HH:mm:ssK",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None)
            };

            SubscriptionView newSubscription = new()
            {
                Action = newCurrent.Action, Frequency = newCurrent.Frequency, Name = newCurrent.Name,
                Created = newCurrent.Created, CallbackOnModify = newCurrent.CallbackOnModify,
                Commenced = newCurrent.Commenced, Keys = new List<KeyView>(), Updated = null
            };

            // Custom is parsed after both objects exist, so the same JSON text goes to the key and
            // to the subscription. On invalid JSON the method returns before the timer is created
            // or the subscription is attached, so nothing is kept.
            if (subscriptionCreateModify.Custom != null)
            {
                try
                {
                    var jsonJObject = (JObject?)subscriptionCreateModify.Custom;
                    newCurrent.Custom = jsonJObject.ToString();
                    newSubscription.Custom = newCurrent.Custom;
                }
                catch
                {
                    ErrorMessage("Sorry boss, invalid Json!");
                    return;
                }
            }

            if (subscriptionCreateModify.CallbackUrl != null)
            {
                newCurrent.CallbackUrl = subscriptionCreateModify.CallbackUrl;
                newSubscription.CallbackUrl = newCurrent.CallbackUrl;
            }

            newSubscription.Keys.Add(newCurrent);
            // The new key's timer runs a full day from now whatever StartFrom says, while OnTime
            // judges expiry by Commenced. A key started two days back therefore stays current
            // until the next tick of any key timer. A key started in the future survives ticks
            // until a day past its start.
            VirtualTimers.Add(newCurrent.Serial, new Timer
            {
                Interval = TimeSpan.FromDays(1).TotalMilliseconds,
                Enabled = true
            });
            VirtualTimers[newCurrent.Serial].Elapsed += OnTime;
            
            // The subscription is attached to its product last, after every step that can return
            // early.
            db.Single(p => p.Serial == subscriptionCreateModify.Serial).Subscriptions.Add(newSubscription);
            ConsoleTools.PrintKeyView(null, newCurrent);
        }
    }

    /// <summary>
    /// Changes a product's name, and its Custom JSON when one is given, and prints the product as
    /// it was before the change.
    /// </summary>
    public void UpdateProduct(ProductCreateModify productCreateModify)
    {    
        if (PermitRequest())
        {
            var updateProduct = db.SingleOrDefault(p => p.Serial == productCreateModify.Serial);
            if (updateProduct == null)
            {
                ErrorMessage(NoProductFound);
                return;
            }

            ConsoleTools.PrintProductView(null, updateProduct, false);
            // A blank name clears Name to null rather than keeping the old one, so a caller must
            // resend the name to keep it. The name is assigned before Custom is parsed, so with
            // invalid JSON the new name stays and an error prints instead of Modified.
            if (string.IsNullOrWhiteSpace(productCreateModify.Name))
                updateProduct.Name = null;
            else updateProduct.Name = productCreateModify.Name;

            if (productCreateModify.Custom != null)
            {
                try
                {
                    var jsonJObject = (JObject?)productCreateModify.Custom;
                    updateProduct.Custom = jsonJObject.ToString();
                }
                catch
                {
                    ErrorMessage("Sorry boss, invalid Json!");
                    return;
                }
            }

            Console.WriteLine(Modified);
        }
        else
        {
            ErrorMessage(NotModified);
        }
    }

    /// <summary>
    /// Here subscriptionCreateModify.Serial is a key serial, not a product serial. The subscription
    /// owning that key is printed, then only its Name is changed, and a blank name clears it to
    /// null.
    /// </summary>
    public void UpdateSubscription(SubscriptionCreateModify subscriptionCreateModify)
    { 
        if (PermitRequest())
        {
            // This placeholder is replaced by the match; when no subscription matches, the method
            // returns before using it.
            SubscriptionView updateSubscription = new();
            bool containsKey = false;
            foreach (var p in db)
            {
                foreach (var s in p.Subscriptions)
                {
                    foreach (var k in s.Keys)
                    {
                        if (k.Serial == subscriptionCreateModify.Serial)
                        {
                            containsKey = true;
                            break;
                        }
                    }

                    // The search stops at the first match, so only the subscription that owns
                    // the key is chosen and printed.
                    if (containsKey)
                    {
                        updateSubscription = s;
                        ConsoleTools.PrintSubscriptionView(null, s, true);
                        break;
                    }
                }

                if (containsKey) break;
            }

            if (!containsKey)
            {
                ErrorMessage(NoSubscriptionFound);
                return;
            }

            if (string.IsNullOrWhiteSpace(subscriptionCreateModify.Name))
                updateSubscription.Name = null;
            else updateSubscription.Name = subscriptionCreateModify.Name;

            Console.WriteLine(Modified);
        }
        else
        {
            ErrorMessage(NotModified);
        }
    }

    /// <summary>
    /// Returns -1 only when PermitRequest refuses; an empty catalogue returns and prints 0.
    /// </summary>
    public int CountProducts()
    {
        int count = -1;
        if (PermitRequest())
        {
            count = db.Count;
        }
        if (count == -1)
        {
            ErrorMessage("Nothing Found!");
        }
        else
        {
            Console.WriteLine($"Total Products: {count}");
        }

        return count;
    }

    /// <summary>
    /// With no serial it totals subscriptions across all products; with a product serial it counts
    /// that product's subscriptions. A result of -1 means the request was refused or the product
    /// does not exist.
    /// </summary>
    public int CountSubscriptions(Guid? serial)
    {
        int count = -1;
        if (PermitRequest())
        {
            if (serial == null)
            {
                foreach (var product in db)
                {
                    count += product.Subscriptions.Count;
                }

                // count began at -1, and this step cancels that. Products with 2, 1 and 2
                // subscriptions give -1 + 5 + 1 = 5, and a catalogue with no subscriptions gives
                // 0, which prints a total instead of Nothing Found.
                count++;
            }
            else
            {
                // A product with no subscriptions sets count to 0 and prints Subscriptions Found:
                // 0; an unknown serial leaves count at -1.
                if (db.Any(p => p.Serial == serial.Value)) 
                    count = db.SingleOrDefault(p => p.Serial == serial)!.Subscriptions.Count;
            }
        }
        if (count == -1)
        {
            ErrorMessage("Nothing Found!");
        }
        else
        {
            if (serial == null)
            {
                Console.WriteLine($"Total Subscriptions: {count}");
            }
            else
            {
                Console.WriteLine($"Subscriptions Found: {count}");
            }
        }

        return count;
    }

    /// <summary>
    /// Returns true only when the request is permitted and the product exists, after printing that
    /// product.
    /// </summary>
    public bool GetProduct(Guid serial)
    {
        if (PermitRequest())
        {
            if (db.Any(p => p.Serial == serial))
            {
                ConsoleTools.PrintProductView(null, db.SingleOrDefault(p => p.Serial == serial), true);
                return true;
            }

            ErrorMessage(NoProductFound);
        }

        return false;
    }

    /// <summary>
    /// Prints every product in list order, numbered from 1.
    /// </summary>
    public void GetProductList()
    {
        if (PermitRequest())
        {
            if (db.Count == 0)
            {
                ErrorMessage(NoProductFound);
            }
            else
            {
                var counter = 1;
                foreach (var pv in db)
                {
                    ConsoleTools.PrintProductView(counter, pv, false);
                    counter++;
                }
            }
        }
    }

    /// <summary>
    /// Finds the key by serial in any subscription of any product and prints only its Current flag.
    /// The scan ends at the first subscription that holds the serial.
    /// </summary>
    public void GetCurrent(Guid serial)
    {
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        ConsoleTools.PrintCurrentKey(new CurrentKey
                        {
                            Current = sv.Keys.Single(k => k.Serial == serial).Current
                        });
                        return;
                    }
                }
            }

            ErrorMessage(NoKeyFound);
        }
    }

    /// <summary>
    /// Uses the same scan as GetCurrent but prints the whole key.
    /// </summary>
    public void GetKey(Guid serial)
    {
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        ConsoleTools.PrintKeyView(null, sv.Keys.Single(k => k.Serial == serial));
                        return;
                    }
                }
            }

            ErrorMessage(NoKeyFound);
        }
    }

    /// <summary>
    /// Reports the key's own Custom JSON, not the subscription's; a key without one prints an empty
    /// object.
    /// </summary>
    public void GetCustom(Guid serial)
    {
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        if (sv.Keys.Single(k => k.Serial == serial).Custom == null)
                        {
                            Console.WriteLine("\r\nCustom: {}\r\n");
                        }
                        else
                            Console.WriteLine("\r\nCustom: " +
                                              Prettify(sv.Keys.Single(k => k.Serial == serial).Custom) + "\r\n");

                        return;
                    }
                }
            }

            ErrorMessage(NoKeyFound);
        }
    }

    /// <summary>
    /// Expiry is Commenced plus one day, the same test OnTime uses, whatever the key's Frequency or
    /// Current flag. Time is the span left and goes negative once the expiry has passed: a key
    /// commenced 30 hours ago has a Time of minus 6 hours.
    /// </summary>
    public void GetExpiry(Guid serial)
    {
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        var tKey = sv.Keys.Single(k => k.Serial == serial);
                        ConsoleTools.PrintExpiry(new Expiry
                        {
                            Expires = tKey.Commenced.AddDays(1),
                            Time = (tKey.Commenced.AddDays(1) - DateTimeOffset.Now)
                        });
                        return;
                    }
                }
            }

            ErrorMessage(NoKeyFound);
        }
    }

    /// <summary>
    /// Takes a key serial, prints the subscription that owns it and returns true; it returns false
    /// when refused or not found.
    /// </summary>
    public bool GetSubscription(Guid serial)
    {
        if (PermitRequest())
        {
            // Like UpdateSubscription, this stops at the first match, so containsKey does not
            // leak into later subscriptions.
            bool containsKey = false;
            foreach (var p in db)
            {
                foreach (var s in p.Subscriptions)
                {
                    foreach (var k in s.Keys)
                    {
                        if (k.Serial == serial)
                        {
                            containsKey = true;
                            break;
                        }
                    }

                    if (containsKey)
                    {
                        ConsoleTools.PrintSubscriptionView(null, s,true);
                        return containsKey;
                    }
                }
            }

            ErrorMessage(NoSubscriptionFound);
        }

        return false;
    }

    /// <summary>
    /// Runs the same search and printing as GetSubscription. It returns true with the subscription
    /// on a match, and false with null when refused or not found.
    /// </summary>
    public Tuple<bool,SubscriptionView?> GetSubscriptionResult(Guid serial)
    {
        if (PermitRequest())
        {
            bool containsKey = false;
            foreach (var p in db)
            {
                foreach (var s in p.Subscriptions)
                {
                    foreach (var k in s.Keys)
                    {
                        if (k.Serial == serial)
                        {
                            containsKey = true;
                            break;
                        }
                    }

                    if (containsKey)
                    {
                        ConsoleTools.PrintSubscriptionView(null, s,true); 
                        return new Tuple<bool, SubscriptionView?>(containsKey, s);
                    }
                }
            }

            ErrorMessage(NoSubscriptionFound);
        }

        return new Tuple<bool, SubscriptionView?>(false, null);
    }

    /// <summary>
    /// Skips PermitRequest and all printing, and returns the subscription owning the key or null.
    /// It reads the static db, so a Sandbox must have been constructed first; before that db is
    /// null and the foreach throws NullReferenceException.
    /// </summary>
    public static SubscriptionView? ReturnSubscription(Guid serial)
    {
         
        bool containsKey = false;
        foreach (var p in db)
        {
            foreach (var s in p.Subscriptions)
            {
                foreach (var k in s.Keys)
                {
                    if (k.Serial == serial)
                    {
                        containsKey = true;
                        break;
                    }
                }

                if (containsKey)
                {
                    return s;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Takes a product serial and prints its subscriptions numbered from 1. A product with none
    /// prints nothing, and an unknown product reports NoSubscriptionFound.
    /// </summary>
    public void GetSubscriptionList(Guid serial)
    {
        if (PermitRequest())
        {
            if (db.Any(p => p.Serial == serial))
            {
                var counter = 1;
                foreach (var s in db.Single(p => p.Serial == serial).Subscriptions)
                {
                    ConsoleTools.PrintSubscriptionView(counter, s, true); 
                    counter++;
                }
            }
            else
            {
                ErrorMessage(NoSubscriptionFound);
            }
        }
    }

    /// <summary>
    /// Removes the product, then stops, disposes and unregisters the timer of each of its keys that
    /// has one. Keys that were never current have no entry, which is why ContainsKey is checked
    /// first.
    /// </summary>
    public void DeleteProduct(Guid serial)
    {
        if (PermitRequest())
        {
            if (db.Any(p => p.Serial == serial))
            {
                var product = db.Single(p => p.Serial == serial);
                if (db.Remove(product))
                {
                    foreach (var subscription in product.Subscriptions)
                    {
                        foreach (var key in subscription.Keys)
                        {
                            if (VirtualTimers.ContainsKey(key.Serial))
                            {
                                VirtualTimers[key.Serial].Stop();
                                VirtualTimers[key.Serial].Dispose();
                                VirtualTimers.Remove(key.Serial);
                            }
                        }
                    }
                }
                else
                {
                    ErrorMessage(OperationMayHaveFailed);
                    return;
                }
            }
            else
            {
                ErrorMessage(NoProductFound);
            }
        }
    }

    /// <summary>
    /// Guid.Empty deletes every subscription with no keys across all products, such as the seeded
    /// keyless Ghostbusters one or one emptied by DeleteKey. Any other serial is a key serial and
    /// deletes the subscription that owns it, along with all of that subscription's timers. One
    /// Deleted line prints per removal.
    /// </summary>
    public void DeleteSubscription(Guid serial)
    {
        
        if (PermitRequest())
        {
            List<SubscriptionView> toRemove = new();
            // The subscriptions in toRemove before this index were removed with earlier products.
            int removed = 0;
            foreach (var p in db)
            {
                foreach (var s in p.Subscriptions)
                {
                    if (serial == Guid.Empty)
                    {
                        if (s.Keys.Count == 0)
                        {
                            toRemove.Add(s);
                        }
                    }
                    else if (s.Keys.Where(k => k.Serial != Guid.Empty).Any(k => k.Serial == serial))
                    {
                        // Every key's timer is removed, not only the matched key's, because all of
                        // the subscription's keys leave db with it.
                        foreach (var key in s.Keys)
                        {
                            if (VirtualTimers.ContainsKey(key.Serial))
                            {
                                VirtualTimers[key.Serial].Stop();
                                VirtualTimers[key.Serial].Dispose();
                                VirtualTimers.Remove(key.Serial);
                            }
                        }

                        toRemove.Add(s);
                        // Only the first owning subscription in this product is collected.
                        break;
                    }
                }

                // Removal happens after the inner loop because removing from a list while
                // iterating it with foreach would throw. A key serial stops the search at its
                // product; Guid.Empty goes on to the keyless subscriptions of later products.
                if (toRemove.Count != removed)
                {
                    // Example: with Guid.Empty over the seed data, the first two products collect
                    // nothing. The third collects its keyless subscription, which is removed here
                    // and printed as Deleted.
                    for (int i = removed; i < toRemove.Count; i++)
                    {
                        if (p.Subscriptions.Remove(toRemove[i]))
                        {
                            Console.WriteLine(Deleted);
                        }
                        else
                        {
                            ErrorMessage(OperationMayHaveFailed);
                            
                        }
                    }

                    removed = toRemove.Count;
                    if (serial != Guid.Empty) break;
                }
            }
            // If nothing was collected in either mode, the serial matched nothing.
            if (toRemove.Count == 0)
                ErrorMessage(NoSubscriptionFound);
        }
    }

    /// <summary>
    /// Deletes one key by serial and disposes its timer. The subscription stays in place even when
    /// this was its last key, and DeleteSubscription(Guid.Empty) can remove it afterwards.
    /// </summary>
    public void DeleteKey(Guid serial)
    {
        if (PermitRequest())
        {
            bool containsKey = false;
            foreach (var p in db)
            {
                foreach (var s in p.Subscriptions)
                {
                    // This placeholder is never added to db, so removing it can only fail
                    // harmlessly.
                    KeyView kKey = new();
                    foreach (var k in s.Keys)
                    {
                        if (k.Serial == serial)
                        {
                            kKey = k;
                            containsKey = true;
                            if (VirtualTimers.ContainsKey(k.Serial))
                            {
                                VirtualTimers[k.Serial].Stop();
                                VirtualTimers[k.Serial].Dispose();
                                VirtualTimers.Remove(k.Serial);
                            }
                            break;
                        }
                    }

                    // The break exits this product's loop, and the outer loop ends after it too.
                    // For a missing serial containsKey stays false and nothing is removed.
                    if (containsKey)
                    {
                        if (s.Keys.Remove(kKey))
                        {
                            Console.WriteLine(Deleted);
                            
                        }
                        else
                        {
                            ErrorMessage(OperationMayHaveFailed);
                        }
                        break;
                    }
                }

                if (containsKey) break;
            }

            if (!containsKey)
                ErrorMessage(NoKeyFound);
        }
    }

    /// <summary>
    /// Turns a current key off at once and removes its timer entirely, whereas OnTime expiry only
    /// stops the timer. A key that is already not current reports NotModified, and a serial that
    /// matches no key reports NoSubscriptionFound.
    /// </summary>
    public void Disable(Guid serial)
    {
        
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        if (sv.Keys.Single(k => k.Serial == serial).Current)
                        { 
                            var kv = sv.Keys.Single(k => k.Serial == serial);
                            kv.Current = false;
                            // There is no ContainsKey guard here. It relies on every current key
                            // having a timer, as the constructor, CreateSubscription and Enable
                            // arrange.
                            VirtualTimers[kv.Serial].Stop();
                            VirtualTimers[kv.Serial].Dispose();
                            VirtualTimers.Remove(kv.Serial);
                            Console.WriteLine(Disabled);
                        }
                        else
                        {
                            ErrorMessage(NotModified);
                        }

                        return;
                    }
                }
            }

            ErrorMessage(NoSubscriptionFound);
        }
    }

    /// <summary>
    /// Makes a non-current key current again and gives it a fresh timer aligned with the
    /// constructor's daily ticks. Commenced is not changed, so OnTime still measures expiry from
    /// the key's original start.
    /// </summary>
    public void Enable(Guid serial)
    {
        if (PermitRequest())
        {
            foreach (var pv in db)
            {
                foreach (var sv in pv.Subscriptions)
                {
                    if (sv.Keys.Any(k => k.Serial == serial))
                    {
                        // A key that is already current takes the else branch and reports
                        // NotModified, and its timer is left as it is.
                        if (!sv.Keys.Single(k => k.Serial == serial).Current)
                        {
                            var kv = sv.Keys.Single(k => k.Serial == serial);
                            // A key is re-enabled only when it commenced no earlier than one day
                            // before the sandbox was constructed, because dateNow is fixed in the
                            // constructor. Older keys are left as they are and reported as not
                            // modified.
                            if(kv.Commenced >= dateNow.AddDays(-1)){
                                kv.Current = true;
                                 
                                // The remaining interval is one day minus the time elapsed since
                                // dateNow within the current day, so the timer runs out on the
                                // next whole day after dateNow, with the timers the constructor
                                // started. For example, twelve hours, or a day and twelve hours,
                                // after construction the difference is 12 hours and the interval
                                // is twelve hours.
                                TimeSpan difference = TimeSpan.FromTicks((DateTimeOffset.Now - dateNow).Ticks % TimeSpan.TicksPerDay);

                                // A key turned off by Disable has no entry and takes the Add
                                // branch; one expired by OnTime still holds its stopped timer and
                                // takes this branch.
                                if (VirtualTimers.ContainsKey(kv.Serial))
                                {
                                    // The previous timer, left stopped when its key expired, is
                                    // disposed before its entry is replaced.
                                    VirtualTimers[kv.Serial].Dispose();
                                    VirtualTimers[kv.Serial] = new Timer
                                    {
                                        Interval = TimeSpan.FromDays(1).TotalMilliseconds - difference.TotalMilliseconds,
                                        Enabled = true
                                    };
                                }
                                else
                                    VirtualTimers.Add(kv.Serial, new Timer
                                    {
                                        Interval = TimeSpan.FromDays(1).TotalMilliseconds - difference.TotalMilliseconds,
                                        Enabled = true
                                    });
                                VirtualTimers[kv.Serial].Elapsed += OnTime;
                                Console.WriteLine(Enabled);
                            } 
                            else
                            {
                                ErrorMessage(NotModified);
                            }
                        }
                        else
                        {
                            ErrorMessage(NotModified);
                        }

                        return;
                    }
                }
            }

            ErrorMessage(NoSubscriptionFound);
        }
    }
    
}

/// <summary>
/// The Sandbox's name for whether a key is current; it prints as a CurrentView.
/// </summary>
public class CurrentKey : CurrentView
{
}

/// <summary>
/// The Sandbox's name for a key's expiry; it prints as an ExpiryView.
/// </summary>
public class Expiry : ExpiryView
{
}
