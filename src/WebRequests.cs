using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Timers;

namespace ObleVel
{
	/// <summary>
	/// Make web requests to an Api service
	/// </summary>
	public class WebRequests : RequestBroker
	{
		/// <summary>
		/// One client is shared by every request method, so its timeout, headers and connection
		/// settings apply to all calls.
		/// </summary>
		private readonly System.Net.Http.HttpClient client;

		/// <summary>
		/// Constructor
		/// </summary>
		public WebRequests()
		{
			// Each blocking call waits at most 16 seconds; a timeout surfaces as an exception and
			// is reported as an empty response.
			client = new System.Net.Http.HttpClient()
			{
				Timeout = TimeSpan.FromSeconds(16)
			};

			// Every request asks for JSON, which is the only body format the generated api clients
			// read back.
			client.DefaultRequestHeaders.Accept.Add(
				MediaTypeWithQualityHeaderValue.Parse("application/json"));

			//Keep alive is not as desired
			client.DefaultRequestHeaders.ConnectionClose = true;
		}

		/// <summary>
		/// Dispose
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Dispose may be called more than once; after the first call this returns at once.
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				// Each cleanup step has its own try so a failure in one does not stop the timer or
				// the client from being released.
				try
				{
					// The timer belongs to the base broker and may never have been created, so
					// each step checks for null.
					if (timer != null)
					{
						timer.Stop();
					}
				}
				catch
				{
				}

				try
				{
					if (timer != null)
					{
						timer.Close();
					}
				}
				catch
				{
				}

				try
				{
					if (timer != null)
					{
						timer.Dispose();
					}
				}
				catch
				{
				}

				try
				{
					// Pending requests are cancelled before the client is disposed, so calls still
					// in flight end with an exception instead of hanging.
					client.CancelPendingRequests();
				}
				catch
				{
				}

				try
				{
					client.Dispose();
				}
				catch
				{
				}
			}

			// Set even when not disposing, so a finalizer pass does not try to release managed
			// objects again.
			disposed = true;
		}

		/// <summary>
		/// Disable a resource
		/// </summary>
		public void Disable(Guid serial)
		{
			// Every public call starts with this gate; when it refuses, the method does nothing
			// and prints nothing, and counts return -1 and lookups return false.
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
			var findCredentials = new KeyServerApi.FindCredentials()
			{
				Key = ApiKey,
				Serial = serial
			};

			try
			{
				// Waiting on Result blocks the caller; any failure, including a timeout or an
				// error status, arrives as an exception and lands in the catch.
				result = apiClient.Disable2Async(findCredentials).Result;

				if (result)
				{
					Console.WriteLine(Disabled);
				}
				else
				{
					// A false reply means the server handled the call but changed nothing, which
					// is reported differently from a failed call.
					ErrorMessage(NotModified);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Enable a resource
		/// </summary>
		public void Enable(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
			var findCredentials = new KeyServerApi.FindCredentials()
			{
				Key = ApiKey,
				Serial = serial
			};

			try
			{
				result = apiClient.Enable2Async(findCredentials).Result;

				if (result)
				{
					Console.WriteLine(Enabled);
				}
				else
				{
					ErrorMessage(NotModified);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Create a Product
		/// </summary>
		/// <param name="productCreateModify">Product</param>
		public void CreateProduct(KeyServerApi.ProductCreateModify productCreateModify)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.ProductView view;
			try
			{
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				view = apiClient.SaveAsync(productCreateModify).Result;

				// A null index prints the view without a list number.
				ConsoleTools.PrintProductView(null, view, false);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Update a Product
		/// </summary>
		/// <param name="productCreateModify">Product</param>
		public void UpdateProduct(KeyServerApi.ProductCreateModify productCreateModify)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			try
			{
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				result = apiClient.PatchProductAsync(productCreateModify).Result;

				if (result)
				{
					Console.WriteLine(Modified);
				}
				else
				{
					ErrorMessage(NotModified);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Create a Subscription
		/// </summary>
		/// <param name="subscriptionCreateModify">Subscription</param>
		public void CreateSubscription(KeyServerApi.SubscriptionCreateModify subscriptionCreateModify)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.SubscriptionView view;
			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				view = apiClient.SaveAsync(subscriptionCreateModify).Result;

				// A created subscription is printed as a key view, not a subscription view.
				ConsoleTools.PrintKeyView(null, view);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Update a Subscription
		/// </summary>
		/// <param name="subscriptionCreateModify">Subscription</param>
		public void UpdateSubscription(KeyServerApi.SubscriptionCreateModify subscriptionCreateModify)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				result = apiClient.PutSubscription2Async(subscriptionCreateModify).Result;

				if (result)
				{
					Console.WriteLine(Modified);
				}
				else
				{
					ErrorMessage(NotModified);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Get Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void GetCurrent(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.CurrentView result;
			try
			{
				var apiClient = new KeyServerApi.KeysApiClient(client);
				result = apiClient.CurrentAsync(serial).Result;

				ConsoleTools.PrintCurrentKey(result);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Get Custom
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void GetCustom(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.FileResponse response;
			try
			{
				var apiClient = new KeyServerApi.KeysApiClient(client);
				response = apiClient.CustomAsync(serial).Result;

				// Both the response and the reader are disposed when the block ends, even if
				// reading fails.
				using (response)
				using (var sr = new StreamReader(response.Stream, Encoding.UTF8))
				{
					// Starts as the empty response text so the error path still has something to
					// print if reading throws before any text arrives.
					string result = EmptyResponse;
					try
					{
						// Reads the whole body synchronously on the calling thread.
						result = sr.ReadToEnd(); //Blocking call
						Console.WriteLine("\r\nCustom: " + Prettify(result) + "\r\n");
					}
					catch
					{
						ErrorMessage(Prettify(result));
					}
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Get Expiry
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void GetExpiry(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.ExpiryView view;
			try
			{
				var apiClient = new KeyServerApi.KeysApiClient(client);
				view = apiClient.ExpiryAsync(serial).Result;

				ConsoleTools.PrintExpiry(view);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Count products
		/// </summary>
		public int CountProducts()
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				// -1 is the value every count path uses for "no usable count", whether refused,
				// failed or reported as nothing found.
				return -1;
			}

			int result;
			try
			{
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				KeyServerApi.TotalView view =
					apiClient.CountAsync(new KeyServerApi.ApiKey()
					{
						Key = ApiKey
					}).Result;

				result = view.Count;

				// The server's count of -1 is treated as nothing found and is still returned to
				// the caller unchanged.
				if (result == -1)
				{
					ErrorMessage(NothingFound);
				}
				else
				{
					Console.WriteLine($"Total Products: {result}");
				}
			}
			catch
			{
				ErrorMessage("Unknown Amount Of Products");
				return -1;
			}

			return result;
		}

		/// <summary>
		/// Count subscriptions
		/// Optionally for a provided serial number
		/// </summary>
		/// <param name="serial">Optional serial number</param>
		public int CountSubscriptions(Guid? serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return -1;
			}

			int result;
			try
			{
				var credentials = new KeyServerApi.ApiCredentials()
				{
					Key = ApiKey
				};

				// With no serial the count covers all subscriptions; with one it is narrowed to
				// that serial, and the printed label changes to match.
				if (serial.HasValue)
				{
					credentials.Serial = serial;
				}

				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				KeyServerApi.TotalView view = apiClient.CountAsync(credentials).Result;

				result = view.Count;

				if (result == -1)
				{
					ErrorMessage(NothingFound);
				}
				else
				{
					if (serial.HasValue)
					{
						Console.WriteLine($"Subscriptions Found: {result}");
					}
					else
					{
						Console.WriteLine($"Total Subscriptions: {result}");
					}
				}
			}
			catch
			{
				ErrorMessage("Unknown Amount Of Subscriptions");
				return -1;
			}

			return result;
		}

		/// <summary>
		/// Get a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		public bool GetSubscription(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return false;
			}

			KeyServerApi.SubscriptionView result;
			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				result = apiClient.FindAsync(new KeyServerApi.FindCredentials
				{
					Key = ApiKey,
					Serial = serial
				}).Result;

				ConsoleTools.PrintSubscriptionView(null, result, true);
				// True only when the lookup returned and the view was printed; any exception gives
				// false.
				return true;
			}
			catch
			{
				ErrorMessage(EmptyResponse);
				return false;
			}
		}

		/// <summary>
		/// Get a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		public Tuple<bool, KeyServerApi.SubscriptionView> GetSubscriptionResult(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				// The view is null whenever the flag is false, so callers must check the flag
				// before using it.
				return new Tuple<bool, KeyServerApi.SubscriptionView>(false, null);
			}

			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				KeyServerApi.SubscriptionView result = apiClient.FindAsync(new KeyServerApi.FindCredentials
				{
					Key = ApiKey,
					Serial = serial
				}).Result;

				ConsoleTools.PrintSubscriptionView(null, result, true);
				return new Tuple<bool, KeyServerApi.SubscriptionView>(true, result);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
				return new Tuple<bool, KeyServerApi.SubscriptionView>(false, null);
			}
		}

		/// <summary>
		/// Page through a list of subscriptions
		/// </summary>
		/// <param name="serial">Serial number</param>
		/// <param name="page">Page to start at</param>
		public void GetSubscriptionList(Guid serial, int? page)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			try
			{
				// Printed list numbers start at 1 and run on within this page only, so page 2
				// restarts at 1.
				int count = 1;
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				// A null page is passed through as is, leaving the starting page to the server.
				List<KeyServerApi.SubscriptionView> view = apiClient.ListAsync(page, new KeyServerApi.FindCredentials()
				{
					Key = ApiKey,
					Serial = serial
				}).Result;

				// An empty list prints nothing and reports no error.
				foreach (var item in view)
				{
					ConsoleTools.PrintSubscriptionView(count++, item, true);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Get a Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void GetKey(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			KeyServerApi.SubscriptionView view;
			try
			{
				var apiClient = new KeyServerApi.KeysApiClient(client);
				view = apiClient.FindAsync(serial).Result;

				ConsoleTools.PrintKeyView(null, view);
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Get a Product
		/// </summary>
		/// <param name="serial">Serial number</param>
		public bool GetProduct(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return false;
			}

			KeyServerApi.ProductView result;
			try
			{
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				// The first argument is passed as null, so only the credentials pick the product.
				result = apiClient.FindAsync(null, new KeyServerApi.FindCredentials
				{
					Key = ApiKey,
					Serial = serial
				}).Result;

				ConsoleTools.PrintProductView(null, result, true);
				return true;
			}
			catch
			{
				ErrorMessage(EmptyResponse);
				return false;
			}
		}

		/// <summary>
		/// Page through a list of products
		/// </summary>
		/// <param name="page">Page to start at</param>
		public void GetProductList(int? page)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			try
			{
				int count = 1;
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				List<KeyServerApi.ProductView> view = apiClient.ListAsync(page, new KeyServerApi.ApiKey()
				{
					Key = ApiKey
				}).Result;

				foreach (var item in view)
				{
					ConsoleTools.PrintProductView(count++, item, false);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Delete a Product
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void DeleteProduct(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			try
			{
				var apiClient = new KeyServerApi.ProductsApiClient(client);
				result = apiClient.DeleteProduct2Async(ApiKey, serial).Result;

				if (result)
				{
					Console.WriteLine(Deleted);
				}
				else
				{
					// A false reply on delete is reported as possibly failed, since the server
					// gave no confirmation.
					ErrorMessage(OperationMayHaveFailed);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Delete a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void DeleteSubscription(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				// The third argument is null here, which is the only difference from deleting a
				// key.
				result = apiClient.DeleteSubscription2Async(ApiKey, serial, null).Result;

				if (result)
				{
					Console.WriteLine(Deleted);
				}
				else
				{
					ErrorMessage(OperationMayHaveFailed);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}

		/// <summary>
		/// Delete a Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		public void DeleteKey(Guid serial)
		{
			if (!PermitRequest()) //Do not clean up this instruction!
			{
				return;
			}

			bool result;
			try
			{
				var apiClient = new KeyServerApi.SubscriptionsApiClient(client);
				// Same endpoint as subscription delete, but passing true makes this the key
				// delete.
				result = apiClient.DeleteSubscription2Async(ApiKey, serial, true).Result;

				if (result)
				{
					Console.WriteLine(Deleted);
				}
				else
				{
					ErrorMessage(OperationMayHaveFailed);
				}
			}
			catch
			{
				ErrorMessage(EmptyResponse);
			}
		}
	}
}
