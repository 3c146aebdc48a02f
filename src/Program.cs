/*
 * Runs an interactive console client for products, subscriptions and keys. At startup the user
 * picks sandbox or live mode, and that choice sets Requests to a Sandbox or a WebRequests
 * instance. A numbered menu then loops: each choice prompts for serials, names, JSON, URLs or
 * dates and passes them to Requests to list, find, create, update, delete, enable or disable
 * items, or to query keys. Small helpers each read and check one kind of input, prompting again
 * until it is acceptable or returning a default for a blank optional field. BuildMenu numbers the
 * ConsoleTools option dictionaries and OptionLoop bounds the reply, so every switch must use the
 * numbers BuildMenu gives.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;

namespace ObleVel
{
	internal class Program
    {
        /// <summary>
        /// Concrete broker instances; only the one created for the chosen mode is set, and Requests
        /// refers to that same object.
        /// </summary>
        public static Sandbox? SRequests;
        public static WebRequests? WRequests;
        /// <summary>
        /// The broker that every menu action goes through; it stays null until the startup loop
        /// picks a mode.
        /// </summary>
        private static RequestBroker? Requests;
        /// <summary>
        /// Passed as RequestCap to whichever broker is created.
        /// </summary>
        private const int RequestLimitInAMinute = 60;
        /// <summary>
        /// Item count per page; a list longer than this makes the user choose a page number.
        /// </summary>
        private const int PageSize = 500;
        /// <summary>
        /// Prompts again until the reply parses as an sbyte from 0 to numberOfLastOption inclusive;
        /// a reply above 127 fails the parse and is asked again like any other bad input. With
        /// numberOfLastOption 4, the replies "5", "-1" and "x" each print msg again, while "3"
        /// returns 3.
        /// </summary>
        private static sbyte OptionLoop(string msg, int numberOfLastOption) //validates menu choice input from the user
        {
            Console.WriteLine(msg);
            sbyte myResult;
            while (SByte.TryParse(Console.ReadLine(), out myResult) == false || myResult < 0 || myResult > numberOfLastOption)
            {
                Console.WriteLine(msg);
            }
            return myResult;
        }
        /// <summary>
        /// Builds the serial prompt text, so "Key" gives "Enter Key Serial:".
        /// </summary>
        private static string EnterXSerial( string what)
        {
            return $"Enter {what} Serial:";
        }
        /// <summary>
        /// Loops until the line parses as a Guid in any format Guid.TryParse accepts; there is no
        /// blank or cancel path, so the user must enter a serial to go on.
        /// </summary>
        private static Guid GetSerial( string msg)
        {
            Console.WriteLine(msg);
            Guid myResult;
            while (Guid.TryParse(Console.ReadLine(), out myResult) == false)
            {
                Console.WriteLine(msg);
            }
            return myResult;
        }
        /// <summary>
        /// Disposes the broker that matches the current mode, resets the console colours set by
        /// Main and Tip, and ends the process with code 0. No menu code after a call to it runs.
        /// </summary>
        private static void Exit()
        {
            if ( Requests != null) { if (Requests.SandboxMode) { SRequests.Dispose(); } else { WRequests.Dispose(); } }          
            Console.ResetColor();
            Environment.Exit(0);
        }
        /// <summary>
        /// Optional URL prompt: a blank reply keeps oldUrl, or returns null when there is none. A
        /// non-blank reply must pass UrlAttribute. After one invalid entry the retry loop ends only
        /// on an accepted URL, so a blank reply no longer means keep.
        /// </summary>
        private static Uri GetUrl(Uri? oldUrl = null)
        {
            UrlAttribute val = new();
            Console.WriteLine($"Url: {ConsoleTools.Optional}");
            string? url = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(url) && oldUrl == null) { return null; }
            if (String.IsNullOrWhiteSpace(url) && oldUrl != null) { return oldUrl; }

            if (!val.IsValid(url))
            {
                Console.WriteLine("Enter Valid Url:");
                url = Console.ReadLine();
                while (!val.IsValid(url))
                {
                    Console.WriteLine("Enter Valid Url:");
                    url = Console.ReadLine();
                }
            }
            return new Uri(url);
        }
        /// <summary>
        /// Reads an optional start date and returns it formatted by ConsoleTools.DateTimeString, or
        /// null for a blank reply. Parsing goes from strict to loose: exact ISO 8601 forms first,
        /// then text with no spaces read as epoch milliseconds, then a verbose "ddd MMM d yyyy
        /// HH:mm:ss tt zzz" layout for long spaced input, and last the culture-sensitive
        /// DateTimeOffset.TryParse. Input that fails every step it reaches returns DateTimeString()
        /// called with no value, not null.
        /// </summary>
        public static string? ParseAndGetDateTime()
        {
            //Customise the format of inputted date as per your liking
            Console.WriteLine($"Start Date: {ConsoleTools.Optional}");
            string? strDate = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(strDate)) { return null; }
            // The minute-precision form with an offset or Z is tried first.
            if (!DateTimeOffset.TryParseExact(strDate, "yyyy-MM-dd'T'HH:mmK", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dateValue))
            {
                // Next come seconds, fractions of up to three digits, and a literal Z suffix. The
                // && chain stops at the first success, so dateValue keeps that result.
                if (!DateTimeOffset.TryParseExact(strDate, "yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue)
                    && !DateTimeOffset.TryParseExact(strDate, "yyyy-MM-dd'T'HH:mm:ss.FFFK", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue)
                    && !DateTimeOffset.TryParseExact(strDate, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue))
                {
                    // Text without a space cannot be the verbose weekday and month form, so it is
                    // tried as a number.
                    if (!strDate.Contains(" ", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            // A string with no spaces that matched none of the ISO formats is read
                            // as milliseconds since the Unix epoch, so "86400000" becomes
                            // 1970-01-02T00:00Z. Non-numeric or out-of-range input throws, and the
                            // catch falls back to ConsoleTools.DateTimeString, as the other parse
                            // failures below do.
                            dateValue = new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, TimeSpan.Zero).AddMilliseconds(Int64.Parse(strDate, CultureInfo.InvariantCulture));
                        }
                        catch { return ConsoleTools.DateTimeString(); }
                    }
                    else if (strDate.Length > 22)
                    {
                        // Long spaced input is treated as a verbose date string. Anything from "("
                        // onward, such as a trailing zone name, is cut off before the exact parse;
                        // if that parse fails, the whole uncut string goes to TryParse.
                        if (strDate.Contains("(", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (!DateTimeOffset.TryParseExact(strDate.Substring(0, strDate.IndexOf('(', StringComparison.InvariantCultureIgnoreCase)), "ddd MMM d yyyy HH:mm:ss tt zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue) && !DateTimeOffset.TryParse(strDate, out dateValue))
                            {
                                return ConsoleTools.DateTimeString();
                            }
                        }
                        else if (!DateTimeOffset.TryParseExact(strDate, "ddd MMM d yyyy HH:mm:ss tt zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue) && !DateTimeOffset.TryParse(strDate, out dateValue))
                        {
                            return ConsoleTools.DateTimeString();
                        }
                    }
                    else if (!DateTimeOffset.TryParse(strDate, out dateValue))
                    { return ConsoleTools.DateTimeString(); }
                }
            }
            // Every successful path ends here, so callers always receive a formatted string, never
            // a DateTimeOffset.
            return ConsoleTools.DateTimeString(dateValue);
        }
        /// <summary>
        /// A blank reply keeps a non-blank oldName. Otherwise the reply comes back as typed, so
        /// with no old name a blank reply returns an empty or whitespace string rather than null.
        /// </summary>
        private static string? GetName(string? oldName = null)
        {
            Console.WriteLine($"Name: {ConsoleTools.Optional}");
            string? nameInput = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(nameInput) && !String.IsNullOrWhiteSpace(oldName)) { return oldName; }
            return nameInput;
        }
        /// <summary>
        /// Without an old value, a blank reply yields null and invalid JSON prompts again. With an
        /// old value, a blank reply parses the old value's ToString text into a new JObject, which
        /// keeps it as the default; valid new JSON replaces it, and invalid text prompts again.
        /// </summary>
        private static JObject? GetJson(object? oldCustomJson = null)
        {
            Console.WriteLine($"Custom Json: {ConsoleTools.Optional}");

            if (oldCustomJson == null)
            {
                JObject myResult;
                while (!StringToJObject(Console.ReadLine(), out myResult))
                {
                    Console.WriteLine($"Custom Json: {ConsoleTools.Optional}");
                }
                return myResult;
            }
            String? customInput = Console.ReadLine();
            while (true)
            {
                if (String.IsNullOrWhiteSpace(customInput)) { return JObject.Parse(oldCustomJson.ToString() ?? String.Empty); }
                if (StringToJObject(customInput, out JObject myResult)) { return myResult; }
                Console.WriteLine($"Custom Json: {ConsoleTools.Optional}");
                customInput = Console.ReadLine();
            }
        }
        /// <summary>
        /// Returns true for blank input, with jObj left null, so blank counts as a valid "no JSON"
        /// answer. It returns false only when non-blank text fails JObject.Parse, for example
        /// malformed text or a JSON array.
        /// </summary>
        private static bool StringToJObject(string? jsonString, out JObject jObj)
        {
            jObj = null;
            if (String.IsNullOrWhiteSpace(jsonString)) { return true; }
            try { jObj = JObject.Parse(jsonString); return true; } catch { return false; }

        }
        /// <summary>
        /// Rounds count up to whole pages of PageSize and asks which page to fetch. For 1201 items,
        /// 1201 / 500 is 2 with remainder 201, giving 3 pages; exactly 1000 gives 2. Callers use it
        /// only when count exceeds PageSize, so at least 2 pages are offered.
        /// </summary>
        private static int PageCount(int count)
        {
            int pageCount;
            if (count % PageSize == 0) { pageCount = count / PageSize; } else { pageCount = (count / PageSize) + 1; }
            Console.WriteLine($"{pageCount} Pages");
            Console.WriteLine("Select Page:");
            int page;
            // Pages are numbered from 1; an unparsable or out-of-range entry, 0 included, falls
            // back to page 1.
            if (!Int32.TryParse(Console.ReadLine(), out page) || page < 1 || page > pageCount)
            {
                Console.WriteLine("Unknown Input: Assuming Page 1...");
                page = 1;
            }
             return page;
        }
        /// <summary>
        /// Prints a hint in yellow with a "//" prefix, then sets the text back to DarkGreen, the
        /// colour Main uses for normal output.
        /// </summary>
        public static void Tip (string msg)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"// {msg}");
            Console.ForegroundColor = ConsoleColor.DarkGreen;
        }
        /// <summary>
        /// Fewer than three options are drawn on one line as "heading: [ &lt;0&gt; A , &lt;1&gt; B
        /// ]"; more are drawn one "&lt;n&gt; text" line each, under a "heading:" line when a
        /// heading is given. The caller's OptionLoop limit and switch cases must match the numbers
        /// added for Back and Quit.
        /// </summary>
        private static string BuildMenu(Dictionary<int, string> options, string heading, bool addBack, bool addQuit)
        {
            StringBuilder stringBuilder = new();
            List<string> inline = new List<string>();
            bool isSmall;
            if(options.Count < 3) { isSmall = true; } else isSmall = false;
            
            if (isSmall) { foreach (KeyValuePair<int, string> item in options) { inline.Add ($"<{item.Key}> {item.Value}"); } }
            else
            {
                if (heading.Length != 0) { stringBuilder.AppendLine($"{heading}:"); }
                foreach (KeyValuePair<int, string> item in options) { stringBuilder.AppendLine($"<{item.Key}> {item.Value}"); }
            }
            // Back takes options.Count and Quit the next number, or options.Count when Back is
            // left out. With two options and both extras, Back is 2 and Quit 3, as the Create and
            // Update switches expect.
            int cap = options.Count;
            if (addBack) {
                if (isSmall) { inline.Add($"<{cap}> Back"); }
                else { stringBuilder.AppendLine($"<{cap}> Back"); }
                cap++;
            }
            if (addQuit) {
                if (isSmall) { inline.Add($"<{cap}> Quit"); }
                else { stringBuilder.AppendLine($"<{cap}> Quit"); }
            }
            // The inline form also ends with a line break, like each AppendLine row of the list
            // form.
            if ( isSmall) { return heading + ": [ " + string.Join(" , ", inline) + " ]\r\n"; }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Sets up the broker for the chosen mode, then runs the main menu until Exit or
        /// Environment.Exit ends the process; the loop never returns.
        /// </summary>
        private static void Main()
        {
            #region /// EvviTec(R) Console Client Demo
            // When this is not -1, the main loop takes it as the chosen option instead of showing
            // the menu; the branches below set it back to -1.
            int shortcuteTo = -1;
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(" _ __        ___\r\n| / /___ _ _/ __>___ _ _ _ _ \r\n|  \\/ ._| | \\__ / ._| '_| | |\r\n|_\\_\\___'_. <___\\___|_| |__/\r\n        <___'\r\n");
            Console.WriteLine("Welcome To EvviTec Client [v.1.0]");
            Tip("Type a number (like 0), followed by the ENTER Key to make a selection.");

            // Repeats until a mode is chosen; OptionLoop already limits the reply to 0–2.
            bool started = false;
            while (!started)
            {
                switch (OptionLoop("Please choose:\r\n<0> LEARN in Sandbox Mode\r\n<1> BEGIN Using Api\r\n<2> QUIT\r\n", 2))
                {
                    case 0:
                        // Sandbox mode uses a Sandbox broker and shows tutorial tips along the
                        // way.
                        SRequests = new() { RequestCap = RequestLimitInAMinute, SandboxMode = true };
                        Requests = SRequests;
                        Tip("Let's learn together, these tips will guide your through:");
                        Tip("Choose <0> to select the LIST Action");
                        started = true;
                        break;
                    case 1:
                        // Live mode builds a WebRequests broker and asks for the API key as a Guid
                        // before any request is made.
                        WRequests = new() { ApiKey = new Guid(), RequestCap = RequestLimitInAMinute, SandboxMode = false };
                        if (WRequests.ApiKey == Guid.Empty)
                        {
                            Console.WriteLine("\r\nAPI Key Required. Instructions available at: https://licensing-portal.example/Home/Learn");
                            WRequests.ApiKey = GetSerial("Enter API Key:");
                        }
                        Requests = WRequests;
                        started = true;
                        break;
                    case 2:
                        // Quitting here skips Exit, because no broker exists yet to dispose.
                        Environment.Exit(0);
                        break;
                    default:
                        continue;
                }
            }

            #region ///Sandbox > Learning [WorkingSpace]
            while (true)
            {
                int optionLoop;
                // The top menu adds no Back or Quit entries; the accepted range 0–10 covers the
                // cases below, and 10 calls Exit.
                if (shortcuteTo == -1) { optionLoop = OptionLoop($"Option List:\r\n{BuildMenu(ConsoleTools.Options, String.Empty, false, false)}Enter Option:", 10); }
                else { optionLoop = shortcuteTo; }
                switch (optionLoop)
                {
                    case 10:
                        Exit();
                        break;
                    case 9:
                        // Options 5 to 9 each take one serial and pass it straight to the matching
                        // broker call.
                        Requests.GetCustom(GetSerial(EnterXSerial("Key")));
                        break;
                    case 8:
                        Requests.GetExpiry(GetSerial(EnterXSerial("Key")));
                        break;
                    case 7:
                        Requests.GetCurrent(GetSerial(EnterXSerial("Key")));
                        break;
                    case 6:
                        Requests.Enable(GetSerial(EnterXSerial("Subscription")));
                        break;
                    case 5:
                        Requests.Disable(GetSerial(EnterXSerial("Subscription")));
                        break;
                    case 4:
                        // Delete submenu: 0–2 choose what to delete by serial, 3 is Back and 4 is
                        // Quit, as numbered by BuildMenu.
                        switch (OptionLoop(BuildMenu(ConsoleTools.Operations, "Delete", true, true), 4))
                        {
                            case 0:
                                Requests.DeleteProduct(GetSerial(EnterXSerial("Product")));
                                break;
                            case 1:
                                Requests.DeleteSubscription(GetSerial(EnterXSerial("Subscription")));
                                break;
                            case 2:
                                Requests.DeleteKey(GetSerial(EnterXSerial("Key")));
                                break;
                            case 3:
                                shortcuteTo = -1;
                                break;
                            case 4:
                                Exit();
                                break;
                        }
                        break;
                    case 3:
                        switch (OptionLoop(BuildMenu(ConsoleTools.CreateUpdate, "Update", true, true), 3))
                        {
                            case 0:
                                Guid pSerial = GetSerial(EnterXSerial("Product"));
                                // The product is fetched first and updated only when that call
                                // returns true; name and JSON are then asked for with no defaults.
                                if (Requests.GetProduct(pSerial)) { Requests.UpdateProduct(new ProductCreateModify() { Serial = pSerial, Key = Requests.ApiKey, Name = GetName(), Custom = GetJson() }); }
                                break;
                            case 1:
                                Guid sSerial = GetSerial(EnterXSerial("Subscription"));
                                // Item1 tells whether the lookup succeeded, and Item2 holds the
                                // current subscription, whose values serve as defaults below.
                                Tuple<bool, SubscriptionView> previous = Requests.GetSubscriptionResult(sSerial);
                                if (previous.Item1)
                                {
                                    // Sandbox mode keeps the stored Action, Frequency and
                                    // CallbackOnModify and asks only for the name. Live mode, in
                                    // the else branch, asks for every field in the order the
                                    // object initializer lists them: name, frequency, action,
                                    // custom JSON, callback flag, callback URL, start date. There
                                    // the previous name, JSON and URL are the defaults for blank
                                    // replies.
                                    if ( Requests.SandboxMode )
                                    {
                                        // The tips that follow show the values kept from the
                                        // current subscription.
                                        SubscriptionCreateModify subscription = new() { Key = Requests.ApiKey, Serial = sSerial, Action = previous.Item2.Action, Frequency = previous.Item2.Frequency, CallbackOnModify = previous.Item2.CallbackOnModify };
                                        subscription.Name = GetName(previous.Item2.Name); //Cant prefill on Sandbox as were getting input not parsed text
                                        Tip($"Frequency: auto-selected {previous.Item2.Frequency} for the example.");
                                        Tip($"Action: auto-selected {previous.Item2.Action} for the example.");
                                        Tip($"Callback On Modify: auto-selected {previous.Item2.CallbackOnModify.ToString().ToUpper(CultureInfo.InvariantCulture)} for the example.");
                                        if (previous.Item2.Custom != null) { Tip($"{ConsoleTools.CustomJson} auto-selected {previous.Item2.Custom} for the example."); }
                                        if (previous.Item2.CallbackUrl != null) { Tip($"Callback Url: auto-selected {previous.Item2.CallbackUrl} for the example."); }
                                        Requests.UpdateSubscription(subscription);
                                    }
                                    else
                                    { Requests.UpdateSubscription(new SubscriptionCreateModify() { Key = Requests.ApiKey, Serial = sSerial, Name = GetName(previous.Item2.Name), Frequency = ConsoleTools.Frequencies[OptionLoop(BuildMenu(ConsoleTools.Frequencies, $"Subscription Frequency", false, false), 7)], Action = ConsoleTools.Actions[OptionLoop(BuildMenu(ConsoleTools.Actions, $"Select Action", false, false), 3)], Custom = GetJson(previous.Item2.Custom), CallbackOnModify = ConsoleTools.NullableBolean[OptionLoop(BuildMenu(ConsoleTools.BinaryOptions, $"Callback An Address When Modified", false, false), 3)], CallbackUrl = GetUrl(previous.Item2.CallbackUrl), StartFrom = ParseAndGetDateTime() }); }
                                }
                                break;
                            case 2:
                                shortcuteTo = -1;
                                break;
                            case 3:
                                Exit();
                                break;
                        }
                        break;
                    case 2:
                        // Create shares the CreateUpdate list with Update: 0 is product, 1
                        // subscription, 2 Back and 3 Quit.
                        switch (OptionLoop(BuildMenu(ConsoleTools.CreateUpdate, "Create", true, true), 3))
                        {
                            case 0:
                                //*THIS* Modify Request: ITS ALL HERE, Either Create or Modify as per API Docs
                                Requests.CreateProduct(new ProductCreateModify() { Key = Requests.ApiKey, Name = GetName(), Custom = GetJson() });
                                break;
                            case 1:
                                //*THIS* Modify Request: ITS ALL HERE, Either Create or Modify as per API Docs
                                Guid sPSerial = GetSerial(EnterXSerial("Product"));
                                // A subscription is created only after its product serial is
                                // found, and that product serial is sent as the request's Serial.
                                if (Requests.GetProduct(sPSerial))
                                {
                                    // Both branches build the request in one object initializer,
                                    // so the prompts run in the order the properties are listed.
                                    // In sandbox that order is callback flag, URL, start date,
                                    // name, custom JSON.
                                    if (Requests.SandboxMode)
                                    {
                                        // In sandbox mode frequency and action are fixed to fixed
                                        // list entries.
                                        SubscriptionCreateModify subscription = new() { Key = Requests.ApiKey, Serial = sPSerial, Action = ConsoleTools.Actions[1], Frequency = ConsoleTools.Frequencies[5], CallbackOnModify = ConsoleTools.NullableBolean[OptionLoop(BuildMenu(ConsoleTools.BinaryOptions, $"Callback An Address When Modified", false, false), 3)], CallbackUrl = GetUrl(), StartFrom = ParseAndGetDateTime(), Name = GetName(), Custom = GetJson() };
                                        Tip($"Frequency: auto-selected {subscription.Frequency} for the example.");
                                        Tip($"Action: auto-selected {subscription.Action} for the example."); Requests.CreateSubscription(subscription);

                                    }
                                    else
                                    { Requests.CreateSubscription(new SubscriptionCreateModify() { Key = Requests.ApiKey, Serial = sPSerial, Name = GetName(), Frequency = ConsoleTools.Frequencies[OptionLoop(BuildMenu(ConsoleTools.Frequencies, $"Subscription Frequency", false, false), 7)], Action = ConsoleTools.Actions[OptionLoop(BuildMenu(ConsoleTools.Actions, $"Select Action", false, false), 3)], Custom = GetJson(), CallbackOnModify = ConsoleTools.NullableBolean[OptionLoop(BuildMenu(ConsoleTools.BinaryOptions, $"Callback An Address When Modified", false, false), 3)], CallbackUrl = GetUrl(), StartFrom = ParseAndGetDateTime() }); }
                                }
                                break;
                            case 2:
                                shortcuteTo = -1;
                                break;
                            case 3:
                                Exit();
                                break;
                        }
                        break;
                    case 1:
                        switch (OptionLoop(BuildMenu(ConsoleTools.Operations, "Find", true, true), 4))
                        {
                            case 0:
                                //*THIS* Get Product
                                if (Requests.SandboxMode) { Tip($"Get ready to paste that movie SERIAL"); }
                                Requests.GetProduct(GetSerial(EnterXSerial("Product")));
                                shortcuteTo = -1;
                                if (Requests.SandboxMode)
                                {
                                    Tip($"Well done! Notice that this time, we have extra information:");
                                    Tip($"Aha! We can see who has rented (subscribed to) this movie,");
                                    Tip($"Results vary depending on the Product, try different ones.");
                                    Tip($"Next you can try to Find SUBSCRIPTIONS. Good luck!");
                                    Tip($"-- END OF TUTORIAL --");
                                }
                                break;
                            //*THIS* Get Subscription
                            case 1:
                                Requests.GetSubscription(GetSerial(EnterXSerial("Subscription")));
                                shortcuteTo = -1;
                                break;
                            //*THIS* Get Key
                            case 2:
                                Requests.GetKey(GetSerial(EnterXSerial("Key")));
                                shortcuteTo = -1;
                                break;
                            case 3:
                                shortcuteTo = -1;
                                break;
                            case 4:
                                Exit();
                                break;
                        }
                        break;
                    case 0:
                        //*THIS* Lists
                        if (Requests.SandboxMode) { Tip($"Great!"); Tip($"In this example; We are an Online Movie Rental Company."); Tip($"Each PRODUCT we have in our catalogue is a MOVIE."); Tip("Choose <0> again to List PRODUCTS"); }
                        // List submenu: 0 lists products, 1 lists subscriptions for a product, 2
                        // is Back and 3 is Quit.
                        switch (OptionLoop(BuildMenu(ConsoleTools.Lists, "List", true, true), 3))
                        {
                            //*THIS* Get All Products
                            case 0:
                                // A count of -1 skips the list request. Up to PageSize items are
                                // fetched in one call without a page number; a larger set asks for
                                // a page through PageCount.
                                int productCount = Requests.CountProducts();
                                if ( productCount != -1)
                                {
                                    if ( productCount > PageSize)
                                    {
                                        Requests.GetProductList(PageCount(productCount));
                                    }
                                    else
                                    {
                                        Requests.GetProductList();
                                    }
                                    
                                }
                                shortcuteTo = -1;
                                if (Requests.SandboxMode)
                                {
                                    Tip($"Awesome! Above is a List of Products.");
                                    Tip($"COPY any Product SERIAL (We'll need it for later)");
                                    Tip($"Next choose <1> to FIND");
                                }
                                break;
                            //*THIS* Get All Subscriptions for Product
                            case 1:
                                Requests.CountSubscriptions();
                                Guid lsPSerial = GetSerial(EnterXSerial("Product"));
                                // The same paging rule as for products, applied to the
                                // subscriptions of the product entered.
                                int subscriptionCount = Requests.CountSubscriptions(lsPSerial);
                                if (subscriptionCount != -1)
                                {
                                    if (subscriptionCount > PageSize)
                                    {
                                        Requests.GetSubscriptionList(lsPSerial, PageCount(subscriptionCount));
                                    }
                                    else
                                    {
                                        Requests.GetSubscriptionList(lsPSerial);
                                    }

                                }
                                shortcuteTo = -1;
                                break;
                            case 2:
                                shortcuteTo = -1;
                                break;
                            case 3:
                                Exit();
                                break;
                        }
                        break;
                    // Any other value just shows the menu again.
                    default:
                        break;

                }
            }
            #endregion
            #endregion
        }
    }
}
