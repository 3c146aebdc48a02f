/*
 * Each test installs a new Sandbox with a cap of 60 requests in Program.SRequests and drives the
 * broker against its seeded data of three products and five subscriptions. Helpers look up a
 * product's serial by its name in the printed list, and its key serials from its printed record.
 * Tests check printed fields, counts, "No ... Found" messages and RequestBroker's status strings,
 * and that each change shows up in later reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using KeyServerApi;
using Newtonsoft.Json.Linq;
using Xunit;

// The Sandbox keeps its data in statics and the tests read the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleVel.Tests
{
	/// <summary>
	/// Each menu job in Sandbox mode, through the broker as Program joins it to Program.SRequests.
	/// </summary>
	public class SandboxTests : BrokerTest
	{
		private readonly Sandbox sandbox;

		/// <summary>
		/// The assignment stores the Sandbox in Program.SRequests and hands it to BrokerTest. A cap
		/// of 60 is well above the requests any test here makes.
		/// </summary>
		public SandboxTests() : base(Program.SRequests = new Sandbox { RequestCap = 60, SandboxMode = true })
		{
			sandbox = Program.SRequests;
		}

		private Guid Product(string name)
		{
			// The label binds the name line to the Serial line right after it, so the serial
			// returned is that product's serial.
			return Serial(Printed(() => broker.GetProductList()), $@"Product: {name}\r?\nSerial:");
		}

		private List<Guid> Keys(Guid product)
		{
			// Key serials are collected in printed order, which the tests rely on when they take
			// the element at index 0 or 1.
			return Regex.Matches(Printed(() => broker.GetProduct(product)), @"Key Serial: (\S+)").Select(m => Guid.Parse(m.Groups[1].Value)).ToList();
		}

		[Fact]
		public void ListProductsPrintsEachMovieNumbered()
		{
			Assert.Equal(3, broker.CountProducts());
			// Products are listed and numbered in seeded order.
			Assert.Matches(@"<1>\s+Product: Pulp Fiction[\s\S]*<2>\s+Product: Titanic[\s\S]*<3>\s+Product: Ghostbusters", Printed(() => broker.GetProductList()));
		}

		[Fact]
		public void ListSubscriptionsCountsAndPrintsAProductsSubscriptions()
		{
			Guid pulpFiction = Product("Pulp Fiction");
			Assert.Equal(5, broker.CountSubscriptions());
			// The whole sandbox has five subscriptions; this product has two.
			Assert.Equal(2, broker.CountSubscriptions(pulpFiction));
			string list = Printed(() => broker.GetSubscriptionList(pulpFiction));
			Assert.Contains("Subscription: Mary-Jane Grasser", list);
			Assert.Contains("Subscription: Johnny Walken", list);
			Assert.Equal(-1, broker.CountSubscriptions(Guid.NewGuid()));
		}

		[Fact]
		public void FindProductShowsWhoSubscribedWithTheirKeys()
		{
			Guid titanic = Product("Titanic");
			string found = Printed(() => Assert.True(broker.GetProduct(titanic)));
			Assert.Contains("Subscription: Jim Knoxville", found);
			// This product's record prints two key serials.
			Assert.Equal(2, Regex.Matches(found, "Key Serial:").Count);
			Assert.Contains("No Product Found", Printed(() => Assert.False(broker.GetProduct(Guid.NewGuid()))));
		}

		[Fact]
		public void FindSubscriptionThroughAnyOfItsKeys()
		{
			// The second key of the product still resolves to its subscription.
			Guid key = Keys(Product("Titanic"))[1];
			Assert.Contains("Subscription: Jim Knoxville", Printed(() => Assert.True(broker.GetSubscription(key))));
			Assert.Equal("Jim Knoxville", broker.GetSubscriptionResult(key).Item2.Name);
			Assert.Contains("No Subscription Found", Printed(() => Assert.False(broker.GetSubscriptionResult(Guid.NewGuid()).Item1)));
		}

		[Fact]
		public void FindKeyPrintsIt()
		{
			Guid key = Keys(Product("Titanic"))[1];
			// This seeded key prints as not current.
			Assert.Matches($@"Key Serial: {key}\r?\nCurrent: False", Printed(() => broker.GetKey(key)));
			Assert.Contains("No Key Found", Printed(() => broker.GetKey(Guid.NewGuid())));
		}

		[Fact]
		public void CreateProductWithABlankNameNamesItBySerial()
		{
			string created = Printed(() => broker.CreateProduct(new ProductCreateModify { Name = " ", Custom = JObject.Parse("{\"rating\": 5}") }));
			Match product = Regex.Match(created, @"Product: (\S+)\r?\nSerial: (\S+)");
			// A whitespace-only name is replaced by the product's serial, so both captured groups
			// are equal.
			Assert.Equal(product.Groups[2].Value, product.Groups[1].Value);
			Assert.Contains("\"rating\": 5", created);
			Assert.Equal(4, broker.CountProducts());
		}

		[Fact]
		public void CreateSubscriptionWithEveryFieldThenFindItByItsKey()
		{
			string created = Printed(() => broker.CreateSubscription(new SubscriptionCreateModify
			{
				Serial = Product("Titanic"), Name = "Rose", Action = ConsoleTools.Actions[1], Frequency = ConsoleTools.Frequencies[5],
				CallbackUrl = new Uri("https://example.com/hook"), StartFrom = "2026-01-02T03:04:05+00:00", Custom = JObject.Parse("{\"seat\": 7}")
			}));
			Guid key = Serial(created, "Key Serial:");
			string found = Printed(() => broker.GetSubscription(key));
			Assert.Contains("Subscription: Rose", found);
			Assert.Contains("Commenced: 2026-01-02T03:04:05+00:00", found);
			Assert.Contains("Callback Url: https://example.com/hook", found);
			Assert.Contains("\"seat\": 7", found);
		}

		[Fact]
		public void UpdateSubscriptionRenamesOnlyTheKeysSubscription()
		{
			Guid key = Keys(Product("Titanic"))[0];
			string updated = Printed(() => broker.UpdateSubscription(new SubscriptionCreateModify { Serial = key, Name = "Rose" }));
			// The update output shows one subscription only.
			Assert.Single(Regex.Matches(updated, "Subscription:"));
			Assert.Contains("Subscription: Rose", Printed(() => broker.GetSubscription(key)));
			// A subscription with the same subscriber name under the third product keeps its name,
			// so the update touched only the key's own subscription.
			Assert.Contains("Subscription: Jim Knoxville", Printed(() => broker.GetProduct(Product("Ghostbusters"))));
		}

		[Fact]
		public void UpdateProductChangesNameAndCustomJson()
		{
			Guid ghostbusters = Product("Ghostbusters");
			Assert.Contains(RequestBroker.Modified, Printed(() => broker.UpdateProduct(new ProductCreateModify { Serial = ghostbusters, Name = "Ghostbusters II", Custom = JObject.Parse("{\"sequel\": true}") })));
			string found = Printed(() => broker.GetProduct(ghostbusters));
			Assert.Contains("Product: Ghostbusters II", found);
			Assert.Contains("\"sequel\": true", found);
		}

		[Fact]
		public void DeleteProductRemovesIt()
		{
			Guid titanic = Product("Titanic");
			broker.DeleteProduct(titanic);
			// The deleted product is no longer found, and the count drops from 3 to 2.
			Assert.False(broker.GetProduct(titanic));
			Assert.Equal(2, broker.CountProducts());
		}

		[Fact]
		public void DeleteSubscriptionThroughAKeySerial()
		{
			Guid pulpFiction = Product("Pulp Fiction");
			Guid key = Keys(pulpFiction)[0];
			// Deleting through a key serial removes the whole subscription: the product's count
			// drops from 2 to 1 and the key no longer finds it.
			Assert.Contains(RequestBroker.Deleted, Printed(() => broker.DeleteSubscription(key)));
			Assert.Equal(1, broker.CountSubscriptions(pulpFiction));
			Assert.False(broker.GetSubscription(key));
		}

		[Fact]
		public void DeleteKeyLeavesItsSubscriptionAndReportsOnlyTheDelete()
		{
			Guid pulpFiction = Product("Pulp Fiction");
			List<Guid> keys = Keys(pulpFiction);
			string deleted = Printed(() => broker.DeleteKey(keys[0]));
			Assert.Contains(RequestBroker.Deleted, deleted);
			// Only the delete is reported, with no possible-failure message.
			Assert.DoesNotContain(RequestBroker.OperationMayHaveFailed, deleted);
			Assert.Contains("No Key Found", Printed(() => broker.GetKey(keys[0])));
			// The key is gone, but its subscription remains, so the count stays at 2.
			Assert.Equal(2, broker.CountSubscriptions(pulpFiction));
		}

		[Fact]
		public void DisableAndEnableAKeyOnce()
		{
			Guid key = Keys(Product("Pulp Fiction"))[1];
			DisableAndEnableOnce(key);

			// Two days after the Sandbox started, a disabled key is enabled as on its first day.
			typeof(Sandbox).GetField("dateNow", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTimeOffset.Now.AddDays(-2));
			broker.Disable(key);
			// Disabling again and then enabling must still report Enabled.
			Assert.Contains(RequestBroker.Enabled, Printed(() => broker.Enable(key)));
		}

		[Fact]
		public void CurrentExpiryAndCustomOfAKey()
		{
			Guid key = Keys(Product("Titanic"))[0];
			Assert.Contains("Current: True", Printed(() => broker.GetCurrent(key)));
			TimeSpan left = TimeSpan.Parse(Regex.Match(Printed(() => broker.GetExpiry(key)), @"Time Left: (\S+)").Groups[1].Value);
			Assert.InRange(left, TimeSpan.FromHours(23), TimeSpan.FromDays(1));
			Assert.Contains("\"Favorite\": true", Printed(() => broker.GetCustom(key)));
			Assert.Contains("No Key Found", Printed(() => broker.GetExpiry(Guid.NewGuid())));
		}

		[Fact]
		public void RequestCapRefusesTheRequestPastIt()
		{
			// With a cap of 2, two counts are served and the third is refused with -1.
			sandbox.RequestCap = 2;
			Assert.Equal(3, broker.CountProducts());
			Assert.Equal(3, broker.CountProducts());
			Assert.Contains("Wait a little while", Printed(() => Assert.Equal(-1, broker.CountProducts())));
		}
	}
}
