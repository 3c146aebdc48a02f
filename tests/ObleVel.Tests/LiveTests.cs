/*
 * Drives RequestBroker through WebRequests against the running key server, one fresh random API
 * key per test. Helpers create products and subscriptions and read the new serial from the printed
 * output. The tests then check counts, paging, printed fields and RequestBroker's status strings
 * through later reads. The last test runs the whole program in a child process, typing menu
 * choices and waiting for each prompt.
 */
using System;
using System.Text.RegularExpressions;
using KeyServerApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObleVel.Tests
{
	/// <summary>
	/// Each menu job in live mode, through WebRequests and the broker as Program joins them, against
	/// the stand-in of the key service. Each test has an account (API key) of its own.
	/// </summary>
	public class LiveTests : BrokerTest, IClassFixture<KeyServerFixture>
	{
		private readonly WebRequests web;

		/// <summary>
		/// The assignment both stores the new client in Program.WRequests and hands it to
		/// BrokerTest, so the broker and this class share one client. A new Guid keeps each test's
		/// records apart from every other test's records. A cap of 2000 is well above the roughly
		/// 505 requests the paging tests make.
		/// </summary>
		public LiveTests(KeyServerFixture server) : base(Program.WRequests = new WebRequests { ApiKey = Guid.NewGuid(), RequestCap = 2000 })
		{
			web = Program.WRequests;
		}

		private Guid CreateProduct(string? name = null)
		{
			// The creation's output is searched for the label "Serial:", and the Guid printed
			// after it is returned.
			return Serial(Printed(() => broker.CreateProduct(new ProductCreateModify { Key = web.ApiKey, Name = name })), "Serial:");
		}

		private Guid CreateSubscription(Guid product, string frequency = "Daily", string? startFrom = null, object? custom = null)
		{
			// Subscriptions are read by "Key Serial:", so callers get the key serial, which
			// GetKey, GetSubscription, DeleteKey and the other key calls take.
			return Serial(Printed(() => broker.CreateSubscription(new SubscriptionCreateModify { Key = web.ApiKey, Serial = product, Frequency = frequency, StartFrom = startFrom, Custom = custom })), "Key Serial:");
		}

		[Fact]
		public void ListProductsPagesBy500()
		{
			// 501 is one more than a page: page 1 holds 500 products and page 2 holds only the
			// 501st.
			for (int i = 1; i <= 501; i++)
			{
				CreateProduct($"Film {i}");
			}
			Assert.Equal(501, broker.CountProducts());
			Assert.Equal(500, Regex.Matches(Printed(() => broker.GetProductList()), "Product: ").Count);
			string second = Printed(() => broker.GetProductList(2));
			Assert.Single(Regex.Matches(second, "Product: "));
			// Numbering restarts at <1> on each page.
			Assert.Matches(@"<1>\r?\nProduct: Film 501\r?\n", second);
		}

		[Fact]
		public void ListSubscriptionsOfAProductPagesBy500()
		{
			Guid product = CreateProduct();
			// A subscription on a second product shows that the per-product count excludes it: 502
			// in total, but 501 for the product.
			CreateSubscription(CreateProduct());
			for (int i = 0; i < 501; i++)
			{
				CreateSubscription(product);
			}
			Assert.Equal(502, broker.CountSubscriptions());
			Assert.Equal(501, broker.CountSubscriptions(product));
			Assert.Equal(500, Regex.Matches(Printed(() => broker.GetSubscriptionList(product)), "Subscription: ").Count);
			Assert.Single(Regex.Matches(Printed(() => broker.GetSubscriptionList(product, 2)), "Subscription: "));
			// An unknown product counts as -1, not 0.
			Assert.Equal(-1, broker.CountSubscriptions(Guid.NewGuid()));
		}

		[Fact]
		public void FindProductSubscriptionAndKey()
		{
			Guid product = CreateProduct("Alien");
			Guid key = CreateSubscription(product);
			// GetProduct returns true when the product is found; its printout also lists each
			// subscription's key serial and current flag.
			string found = Printed(() => Assert.True(broker.GetProduct(product)));
			Assert.Contains("Product: Alien", found);
			Assert.Contains($"Key Serial: {key} Current: True", found);
			Assert.Contains($"Subscription: {key}", Printed(() => Assert.True(broker.GetSubscription(key))));
			// A subscription created without a name takes its key serial as its name.
			Assert.Equal(key.ToString(), broker.GetSubscriptionResult(key).Item2.Name);
			Assert.Matches($@"Key Serial: {key}\r?\nCurrent: True", Printed(() => broker.GetKey(key)));
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => broker.GetKey(Guid.NewGuid())));
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => Assert.False(broker.GetProduct(Guid.NewGuid()))));
		}

		[Fact]
		public void CreateAndUpdateProduct()
		{
			// An empty name is replaced by the product's serial, as the next assertion shows.
			string created = Printed(() => broker.CreateProduct(new ProductCreateModify { Key = web.ApiKey, Name = "", Custom = JObject.Parse("{\"rating\": 5}") }));
			Guid product = Serial(created, "Serial:");
			Assert.Contains($"Product: {product}", created);
			Assert.Contains("\"rating\": 5", created);
			// An update that sets only the name keeps the custom JSON, as the later read shows.
			Assert.Contains(RequestBroker.Modified, Printed(() => broker.UpdateProduct(new ProductCreateModify { Key = web.ApiKey, Serial = product, Name = "Aliens" })));
			string found = Printed(() => broker.GetProduct(product));
			Assert.Contains("Product: Aliens", found);
			Assert.Contains("\"rating\": 5", found);
			// An update with an empty name and no other field reports NotModified.
			Assert.Contains(RequestBroker.NotModified, Printed(() => broker.UpdateProduct(new ProductCreateModify { Key = web.ApiKey, Serial = product, Name = "" })));
		}

		[Fact]
		public void CreateAndUpdateSubscription()
		{
			// The update leaves Action, the callback fields, the start date and the custom JSON
			// unset, so the read shows them as they were created. It shows Actions[1] printed as
			// "Disable" and Frequencies[5] printed as "Daily".
			string created = Printed(() => broker.CreateSubscription(new SubscriptionCreateModify
			{
				Key = web.ApiKey, Serial = CreateProduct(), Name = "Ellen", Frequency = ConsoleTools.Frequencies[6], Action = ConsoleTools.Actions[1],
				Custom = JObject.Parse("{\"seat\": 3}"), CallbackOnModify = true, CallbackUrl = new Uri("https://example.com/hook"), StartFrom = "2026-01-02T03:04:05+00:00"
			}));
			Guid key = Serial(created, "Key Serial:");
			Assert.Contains("Subscription: Ellen", created);
			Assert.Contains(RequestBroker.Modified, Printed(() => broker.UpdateSubscription(new SubscriptionCreateModify { Key = web.ApiKey, Serial = key, Name = "Ripley", Frequency = ConsoleTools.Frequencies[5] })));
			string found = Printed(() => broker.GetSubscription(key));
			Assert.Contains("Subscription: Ripley", found);
			Assert.Contains("Frequency: Daily", found);
			Assert.Contains("Action: Disable", found);
			// StartFrom is printed back as the Commenced time.
			Assert.Contains("Commenced: 2026-01-02T03:04:05+00:00", found);
			Assert.Contains("Updated:", found);
			Assert.Contains("Callback On Modify: True", found);
			Assert.Contains("Callback Url: https://example.com/hook", found);
			Assert.Contains("\"seat\": 3", found);
		}

		[Fact]
		public void DeleteKeySubscriptionAndProduct()
		{
			Guid product = CreateProduct();
			Guid first = CreateSubscription(product);
			Guid second = CreateSubscription(product);
			// Deleting one key leaves its subscription, so the count stays at 2.
			Assert.Contains(RequestBroker.Deleted, Printed(() => broker.DeleteKey(first)));
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => broker.GetKey(first)));
			Assert.Equal(2, broker.CountSubscriptions(product));
			// Deleting through the second key removes its subscription.
			Assert.Contains(RequestBroker.Deleted, Printed(() => broker.DeleteSubscription(second)));
			Assert.Equal(1, broker.CountSubscriptions(product));
			Assert.Contains(RequestBroker.Deleted, Printed(() => broker.DeleteProduct(product)));
			Assert.Equal(0, broker.CountProducts());
			// Deleting an already deleted product gives EmptyResponse.
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => broker.DeleteProduct(product)));
		}

		[Fact]
		public void DisableAndEnableAKeyOnce()
		{
			Guid key = CreateSubscription(CreateProduct());
			DisableAndEnableOnce(key);
		}

		[Fact]
		public void CurrentExpiryAndCustomOfAKey()
		{
			Guid product = CreateProduct();
			// An hourly key started now has between 59 minutes and an hour left.
			Guid key = CreateSubscription(product, "Hourly", null, JObject.Parse("{\"seat\": 3}"));
			Assert.Contains("Current: True", Printed(() => broker.GetCurrent(key)));
			TimeSpan left = TimeSpan.Parse(Regex.Match(Printed(() => broker.GetExpiry(key)), @"Time Left: (\S+)").Groups[1].Value);
			Assert.InRange(left, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
			Assert.Contains("\"seat\": 3", Printed(() => broker.GetCustom(key)));

			// Starting two hours back with an hourly frequency puts the expiry in the past, so the
			// key is not current. With no custom value given, the key prints an empty object.
			Guid expired = CreateSubscription(product, "Hourly", ConsoleTools.DateTimeString(DateTimeOffset.Now.AddHours(-2)));
			Assert.Contains("Current: False", Printed(() => broker.GetCurrent(expired)));
			Assert.Contains("Custom: {}", Printed(() => broker.GetCustom(expired)));
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => broker.GetExpiry(Guid.NewGuid())));
		}

		[Fact]
		public void RequestCapRefusesTheRequestPastIt()
		{
			// With a cap of 1, the first count is served and the second is refused with a wait
			// message and -1.
			web.RequestCap = 1;
			Assert.Equal(0, broker.CountProducts());
			Assert.Contains("Wait a little while", Printed(() => Assert.Equal(-1, broker.CountProducts())));
		}

		[Fact]
		public void AnotherApiKeySeesNoneOfTheAccountsRecords()
		{
			Guid product = CreateProduct();
			Guid key = CreateSubscription(product);
			// Only the client's key changes; the records made under the first key are hidden from
			// the new account.
			web.ApiKey = Guid.NewGuid();
			Assert.Equal(0, broker.CountProducts());
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => Assert.False(broker.GetProduct(product))));
			Assert.Contains(RequestBroker.EmptyResponse, Printed(() => broker.Disable(key)));
			// The current flag is still read under the other account, which shows that the refused
			// Disable left the key enabled.
			Assert.Contains("Current: True", Printed(() => broker.GetCurrent(key)));
		}

		[Fact]
		public void LiveRunFromStartToQuit()
		{
			// The program inherits KEYSERVER_URL from the fixture.
			using var run = new ProgramSession();
			// Each Type sends one line and waits for the given prompt. At the start menu "1"
			// chooses live mode, and a text that is not a Guid asks for the key again.
			run.WaitFor("<2> QUIT");
			run.Type("1", "Enter API Key:");
			run.Type("not a key", "Enter API Key:");
			run.Type(Guid.NewGuid().ToString(), "Enter Option:");
			// "2" opens the create menu and "0" creates a product; a blank custom JSON submits it.
			run.Type("2", "<3> Quit");
			run.Type("0", "Name:");
			run.Type("Alien", "Custom Json:");
			Guid product = Serial(run.Type("", "Enter Option:"), "Serial:");

			run.Type("2", "<3> Quit");
			run.Type("1", "Product Serial:");
			run.Type(product.ToString(), "Name:");
			run.Type("Ellen", "Subscription Frequency");
			// Frequency option 6, action option 1; callback option "0" leads to the URL prompt,
			// and a blank start date submits.
			run.Type("6", "Select Action");
			run.Type("1", "Custom Json:");
			run.Type("{\"seat\": 3}", "Callback An Address When Modified");
			run.Type("0", "Url:");
			run.Type("https://example.com/hook", "Start Date:");
			Guid key = Serial(run.Type("", "Enter Option:"), "Key Serial:");

			// "3" opens the update menu; the blank custom JSON and the blank URL after callback
			// option "2" keep the values from the create.
			run.Type("3", "<3> Quit");
			run.Type("1", "Subscription Serial:");
			run.Type(key.ToString(), "Name:");
			run.Type("Ripley", "Subscription Frequency");
			// Frequency option 5 prints as "Daily" and action option 0 as "Renew", as the find
			// below shows.
			run.Type("5", "Select Action");
			run.Type("0", "Custom Json:");
			run.Type("", "Callback An Address When Modified");
			run.Type("2", "Url:");
			run.Type("", "Start Date:");
			Assert.Contains(RequestBroker.Modified, run.Type("", "Enter Option:"));

			run.Type("1", "<4> Quit");
			// Option 2 of the find menu asks for a key serial, and its output includes the
			// subscription's fields.
			run.Type("2", "Key Serial:");
			string found = run.Type(key.ToString(), "Enter Option:");
			Assert.Contains("Subscription: Ripley", found);
			Assert.Contains("Frequency: Daily", found);
			Assert.Contains("Action: Renew", found);
			Assert.Contains("Callback Url: https://example.com/hook", found);
			Assert.Contains("\"seat\": 3", found);
			run.Type("0", "<3> Quit");
			// "3" quits from this menu, and the process must exit with code 0.
			Assert.Equal(0, run.Exit("3"));
		}
	}
}
