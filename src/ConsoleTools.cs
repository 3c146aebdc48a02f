using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObleVel
{
	/// <summary>
	/// Menus, labels and the printing of views shared by the menu and both backends.
	/// </summary>
	public static class ConsoleTools
	{
		/// <summary>
		/// Shown after the label of a field that may be left blank.
		/// </summary>
		public const string Optional = "(optional, press ENTER to skip)";

		/// <summary>
		/// Label of the custom JSON field.
		/// </summary>
		public const string CustomJson = "Custom Json:";

		/// <summary>
		/// Main menu, numbered as Program's switch handles it; 10 is Exit.
		/// </summary>
		public static readonly Dictionary<int, string> Options = new()
		{
			{ 0, "List" }, { 1, "Find" }, { 2, "Create" }, { 3, "Update" }, { 4, "Delete" }, { 5, "Disable" },
			{ 6, "Enable" }, { 7, "Current" }, { 8, "Expiry" }, { 9, "Custom" }, { 10, "Exit" }
		};

		public static readonly Dictionary<int, string> Lists = new() { { 0, "Products" }, { 1, "Subscriptions" } };

		public static readonly Dictionary<int, string> Operations = new() { { 0, "Product" }, { 1, "Subscription" }, { 2, "Key" } };

		public static readonly Dictionary<int, string> CreateUpdate = new() { { 0, "Product" }, { 1, "Subscription" } };

		/// <summary>
		/// How long each period of a subscription lasts; the Sandbox's examples are all Daily.
		/// </summary>
		public static readonly Dictionary<int, string> Frequencies = new()
		{
			{ 0, "Yearly" }, { 1, "Half-Yearly" }, { 2, "Quarterly" }, { 3, "Monthly" },
			{ 4, "Weekly" }, { 5, "Daily" }, { 6, "Hourly" }, { 7, "Minutely" }
		};

		/// <summary>
		/// What happens to a key when its period ends.
		/// </summary>
		public static readonly Dictionary<int, string> Actions = new() { { 0, "Renew" }, { 1, "Disable" }, { 2, "Delete" }, { 3, "Notify" } };

		/// <summary>
		/// Answers to a yes or no question; NullableBolean gives the value of each.
		/// </summary>
		public static readonly Dictionary<int, string> BinaryOptions = new() { { 0, "Yes" }, { 1, "No" }, { 2, "Default" }, { 3, "Skip" } };

		public static readonly Dictionary<int, bool?> NullableBolean = new() { { 0, true }, { 1, false }, { 2, null }, { 3, null } };

		/// <summary>
		/// A time in the form Sandbox.CreateSubscription parses; now when none is given.
		/// </summary>
		public static string DateTimeString(DateTimeOffset? dateTime = null)
		{
			return (dateTime ?? DateTimeOffset.Now).ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Print a product; with subscriptions, also each subscription and its keys.
		/// </summary>
		public static void PrintProductView(int? index, ProductView view, bool subscriptions)
		{
			Console.WriteLine();
			if (index.HasValue) { Console.WriteLine($"<{index}>"); }
			Console.WriteLine($"Product: {view.Name}");
			Console.WriteLine($"Serial: {view.Serial}");
			Console.WriteLine($"Created: {DateTimeString(view.Created)}");
			if (view.Custom != null) { Console.WriteLine($"{CustomJson} {view.Custom}"); }
			if (!subscriptions) { return; }
			Console.WriteLine($"Subscriptions: {view.Subscriptions.Count}");
			int counter = 1;
			foreach (SubscriptionView subscription in view.Subscriptions)
			{
				PrintSubscriptionView(counter++, subscription, true);
			}
		}

		/// <summary>
		/// Print a subscription; with keys, also the serial of each key and whether it is current.
		/// </summary>
		public static void PrintSubscriptionView(int? index, SubscriptionView view, bool keys)
		{
			Console.WriteLine();
			if (index.HasValue) { Console.WriteLine($"<{index}>"); }
			Console.WriteLine($"Subscription: {view.Name}");
			PrintTerms(view.Frequency, view.Action, view.Created, view.Commenced, view.Updated, view.CallbackOnModify, view.CallbackUrl, view.Custom);
			if (!keys) { return; }
			Console.WriteLine($"Keys: {view.Keys.Count}");
			foreach (KeyView key in view.Keys)
			{
				Console.WriteLine($"  Key Serial: {key.Serial} Current: {key.Current}");
			}
		}

		/// <summary>
		/// Print a key.
		/// </summary>
		public static void PrintKeyView(int? index, KeyView view)
		{
			Console.WriteLine();
			if (index.HasValue) { Console.WriteLine($"<{index}>"); }
			Console.WriteLine($"Key Serial: {view.Serial}");
			Console.WriteLine($"Current: {view.Current}");
			Console.WriteLine($"Name: {view.Name}");
			PrintTerms(view.Frequency, view.Action, view.Created, view.Commenced, view.Updated, view.CallbackOnModify, view.CallbackUrl, view.Custom);
		}

		/// <summary>
		/// Print the keys of a subscription.
		/// </summary>
		public static void PrintKeyView(int? index, SubscriptionView view)
		{
			PrintSubscriptionView(index, view, false);
			int counter = 1;
			foreach (KeyView key in view.Keys)
			{
				PrintKeyView(counter++, key);
			}
		}

		public static void PrintCurrentKey(CurrentView view)
		{
			Console.WriteLine($"\r\nCurrent: {view.Current}\r\n");
		}

		public static void PrintExpiry(ExpiryView view)
		{
			Console.WriteLine($"\r\nExpires: {DateTimeString(view.Expires)}");
			Console.WriteLine($"Time Left: {TimeSpan.FromSeconds(Math.Round(view.Time.TotalSeconds)):c}\r\n");
		}

		private static void PrintTerms(string? frequency, string? action, DateTimeOffset created, DateTimeOffset commenced, DateTimeOffset? updated, bool callbackOnModify, Uri? callbackUrl, string? custom)
		{
			Console.WriteLine($"Frequency: {frequency}");
			Console.WriteLine($"Action: {action}");
			Console.WriteLine($"Created: {DateTimeString(created)}");
			Console.WriteLine($"Commenced: {DateTimeString(commenced)}");
			if (updated.HasValue) { Console.WriteLine($"Updated: {DateTimeString(updated)}"); }
			Console.WriteLine($"Callback On Modify: {callbackOnModify}");
			if (callbackUrl != null) { Console.WriteLine($"Callback Url: {callbackUrl}"); }
			if (custom != null) { Console.WriteLine($"{CustomJson} {custom}"); }
		}
	}
}
