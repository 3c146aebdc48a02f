using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace KeyServerApi
{
	/// <summary>
	/// Plumbing shared by the key service clients. The service address is read from the
	/// KEYSERVER_URL setting on every call, bodies travel as JSON, and a non-success status is
	/// thrown as an exception.
	/// </summary>
	public abstract class ApiClientBase
	{
		/// <summary>
		/// Name of the environment variable that holds the key service address.
		/// </summary>
		public const string BaseUrlSetting = "KEYSERVER_URL";

		private readonly HttpClient httpClient;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="httpClient">Client the requests are sent on</param>
		protected ApiClientBase(HttpClient httpClient)
		{
			this.httpClient = httpClient;
		}

		/// <summary>
		/// Send a request and return the successful response, which the caller disposes.
		/// </summary>
		/// <param name="method">HTTP method</param>
		/// <param name="route">Route below the service address</param>
		/// <param name="body">Body sent as JSON, or null for none</param>
		protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body)
		{
			string? baseUrl = Environment.GetEnvironmentVariable(BaseUrlSetting);
			if (string.IsNullOrWhiteSpace(baseUrl))
			{
				throw new InvalidOperationException($"{BaseUrlSetting} is not set");
			}

			using var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), route));
			if (body != null)
			{
				request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
			}

			HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				response.Dispose();
				throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
			}

			return response;
		}

		/// <summary>
		/// Send a request and read the JSON reply as T.
		/// </summary>
		/// <param name="method">HTTP method</param>
		/// <param name="route">Route below the service address</param>
		/// <param name="body">Body sent as JSON, or null for none</param>
		protected async Task<T> SendAsync<T>(HttpMethod method, string route, object? body = null)
		{
			using HttpResponseMessage response = await SendAsync(method, route, body).ConfigureAwait(false);
			string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			return JsonConvert.DeserializeObject<T>(json) ?? throw new JsonSerializationException("Empty reply");
		}

		/// <summary>
		/// Add the page to a route when one is given.
		/// </summary>
		protected static string Paged(string route, int? page)
		{
			return page.HasValue ? $"{route}?page={page.Value}" : route;
		}
	}

	/// <summary>
	/// Products of an account
	/// </summary>
	public class ProductsApiClient : ApiClientBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="httpClient">Client the requests are sent on</param>
		public ProductsApiClient(HttpClient httpClient) : base(httpClient)
		{
		}

		/// <summary>
		/// Create a Product
		/// </summary>
		public Task<ProductView> SaveAsync(ProductCreateModify body)
		{
			return SendAsync<ProductView>(HttpMethod.Post, "api/Products", body);
		}

		/// <summary>
		/// Change a Product's name and custom JSON
		/// </summary>
		public Task<bool> PatchProductAsync(ProductCreateModify body)
		{
			return SendAsync<bool>(HttpMethod.Patch, "api/Products", body);
		}

		/// <summary>
		/// Count Products
		/// </summary>
		public Task<TotalView> CountAsync(ApiKey body)
		{
			return SendAsync<TotalView>(HttpMethod.Post, "api/Products/Count", body);
		}

		/// <summary>
		/// Find a Product with its subscriptions
		/// </summary>
		/// <param name="page">Page of the product's subscriptions, or null for the first</param>
		/// <param name="body">Credentials and product serial</param>
		public Task<ProductView> FindAsync(int? page, FindCredentials body)
		{
			return SendAsync<ProductView>(HttpMethod.Post, Paged("api/Products/Find", page), body);
		}

		/// <summary>
		/// Page through Products
		/// </summary>
		/// <param name="page">Page, or null for the first</param>
		/// <param name="body">Credentials</param>
		public Task<List<ProductView>> ListAsync(int? page, ApiKey body)
		{
			return SendAsync<List<ProductView>>(HttpMethod.Post, Paged("api/Products/List", page), body);
		}

		/// <summary>
		/// Delete a Product with its subscriptions
		/// </summary>
		public Task<bool> DeleteProduct2Async(Guid key, Guid serial)
		{
			return SendAsync<bool>(HttpMethod.Delete, $"api/Products/{key}/{serial}");
		}
	}

	/// <summary>
	/// Subscriptions of an account, found through their keys' serials
	/// </summary>
	public class SubscriptionsApiClient : ApiClientBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="httpClient">Client the requests are sent on</param>
		public SubscriptionsApiClient(HttpClient httpClient) : base(httpClient)
		{
		}

		/// <summary>
		/// Create a Subscription and its first key for the product whose serial is given
		/// </summary>
		public Task<SubscriptionView> SaveAsync(SubscriptionCreateModify body)
		{
			return SendAsync<SubscriptionView>(HttpMethod.Post, "api/Subscriptions", body);
		}

		/// <summary>
		/// Change the given fields of the Subscription that holds the key serial
		/// </summary>
		public Task<bool> PutSubscription2Async(SubscriptionCreateModify body)
		{
			return SendAsync<bool>(HttpMethod.Put, "api/Subscriptions", body);
		}

		/// <summary>
		/// Count Subscriptions, all of them or one product's
		/// </summary>
		public Task<TotalView> CountAsync(ApiCredentials body)
		{
			return SendAsync<TotalView>(HttpMethod.Post, "api/Subscriptions/Count", body);
		}

		/// <summary>
		/// Find the Subscription that holds a key serial
		/// </summary>
		public Task<SubscriptionView> FindAsync(FindCredentials body)
		{
			return SendAsync<SubscriptionView>(HttpMethod.Post, "api/Subscriptions/Find", body);
		}

		/// <summary>
		/// Page through a product's Subscriptions
		/// </summary>
		/// <param name="page">Page, or null for the first</param>
		/// <param name="body">Credentials and product serial</param>
		public Task<List<SubscriptionView>> ListAsync(int? page, FindCredentials body)
		{
			return SendAsync<List<SubscriptionView>>(HttpMethod.Post, Paged("api/Subscriptions/List", page), body);
		}

		/// <summary>
		/// Disable a key; false when it was not current
		/// </summary>
		public Task<bool> Disable2Async(FindCredentials body)
		{
			return SendAsync<bool>(HttpMethod.Post, "api/Subscriptions/Disable", body);
		}

		/// <summary>
		/// Enable a key; false when it was current already
		/// </summary>
		public Task<bool> Enable2Async(FindCredentials body)
		{
			return SendAsync<bool>(HttpMethod.Post, "api/Subscriptions/Enable", body);
		}

		/// <summary>
		/// Delete the Subscription that holds a key serial
		/// </summary>
		/// <param name="key">API key</param>
		/// <param name="serial">Key serial</param>
		/// <param name="keyOnly">True deletes only that key</param>
		public Task<bool> DeleteSubscription2Async(Guid key, Guid serial, bool? keyOnly)
		{
			string route = $"api/Subscriptions/{key}/{serial}";
			return SendAsync<bool>(HttpMethod.Delete, keyOnly == true ? route + "?key=true" : route);
		}
	}

	/// <summary>
	/// Keys, read by their serial alone
	/// </summary>
	public class KeysApiClient : ApiClientBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="httpClient">Client the requests are sent on</param>
		public KeysApiClient(HttpClient httpClient) : base(httpClient)
		{
		}

		/// <summary>
		/// Find the Subscription that holds a key
		/// </summary>
		public Task<SubscriptionView> FindAsync(Guid serial)
		{
			return SendAsync<SubscriptionView>(HttpMethod.Get, $"api/Keys/{serial}");
		}

		/// <summary>
		/// Whether a key is current
		/// </summary>
		public Task<CurrentView> CurrentAsync(Guid serial)
		{
			return SendAsync<CurrentView>(HttpMethod.Get, $"api/Keys/{serial}/Current");
		}

		/// <summary>
		/// When a key expires
		/// </summary>
		public Task<ExpiryView> ExpiryAsync(Guid serial)
		{
			return SendAsync<ExpiryView>(HttpMethod.Get, $"api/Keys/{serial}/Expiry");
		}

		/// <summary>
		/// A key's custom JSON as a stream
		/// </summary>
		public async Task<FileResponse> CustomAsync(Guid serial)
		{
			HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"api/Keys/{serial}/Custom", null).ConfigureAwait(false);
			return new FileResponse(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), response);
		}
	}

	/// <summary>
	/// A response body read as a stream; disposing it releases the response.
	/// </summary>
	public class FileResponse : IDisposable
	{
		private readonly IDisposable response;

		/// <summary>
		/// Constructor
		/// </summary>
		public FileResponse(Stream stream, IDisposable response)
		{
			Stream = stream;
			this.response = response;
		}

		/// <summary>
		/// The body
		/// </summary>
		public Stream Stream { get; }

		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
			Stream.Dispose();
			response.Dispose();
		}
	}

	/// <summary>
	/// API key of an account
	/// </summary>
	public class ApiKey
	{
		public Guid Key { get; set; }
	}

	/// <summary>
	/// API key and an optional product serial
	/// </summary>
	public class ApiCredentials
	{
		public Guid Key { get; set; }
		public Guid? Serial { get; set; }
	}

	/// <summary>
	/// API key and the serial looked for
	/// </summary>
	public class FindCredentials
	{
		public Guid Key { get; set; }
		public Guid Serial { get; set; }
	}

	/// <summary>
	/// A count; -1 when nothing was found
	/// </summary>
	public class TotalView
	{
		public int Count { get; set; }
	}

	/// <summary>
	/// Product model; Serial names the product to modify
	/// </summary>
	public class ProductCreateModify
	{
		public Guid Key { get; set; }
		public Guid Serial { get; set; }
		public string? Name { get; set; }
		public object? Custom { get; set; }
	}

	/// <summary>
	/// Subscription model; Serial is the product's on create and a key's on modify
	/// </summary>
	public class SubscriptionCreateModify
	{
		public Guid Key { get; set; }
		public Guid Serial { get; set; }
		public string? Name { get; set; }
		public string? Frequency { get; set; }
		public string? Action { get; set; }
		public object? Custom { get; set; }
		public bool? CallbackOnModify { get; set; }
		public Uri? CallbackUrl { get; set; }
		public string? StartFrom { get; set; }
	}

	/// <summary>
	/// A product with its subscriptions
	/// </summary>
	public class ProductView
	{
		public Guid Serial { get; set; }
		public string? Name { get; set; }
		public DateTimeOffset Created { get; set; }
		public string? Custom { get; set; }
		public List<SubscriptionView> Subscriptions { get; set; } = new();
	}

	/// <summary>
	/// A subscription with its keys
	/// </summary>
	public class SubscriptionView
	{
		public string? Name { get; set; }
		public string? Frequency { get; set; }
		public string? Action { get; set; }
		public DateTimeOffset Created { get; set; }
		public DateTimeOffset Commenced { get; set; }
		public DateTimeOffset? Updated { get; set; }
		public string? Custom { get; set; }
		public bool CallbackOnModify { get; set; }
		public Uri? CallbackUrl { get; set; }
		public List<KeyView> Keys { get; set; } = new();
	}

	/// <summary>
	/// A key of a subscription
	/// </summary>
	public class KeyView
	{
		public Guid Serial { get; set; }
		public bool Current { get; set; }
		public string? Name { get; set; }
		public string? Frequency { get; set; }
		public string? Action { get; set; }
		public DateTimeOffset Created { get; set; }
		public DateTimeOffset Commenced { get; set; }
		public DateTimeOffset? Updated { get; set; }
		public string? Custom { get; set; }
		public bool CallbackOnModify { get; set; }
		public Uri? CallbackUrl { get; set; }
	}

	/// <summary>
	/// Whether a key is current
	/// </summary>
	public class CurrentView
	{
		public bool Current { get; set; }
	}

	/// <summary>
	/// When a key expires and the time left until then
	/// </summary>
	public class ExpiryView
	{
		public DateTimeOffset Expires { get; set; }
		public TimeSpan Time { get; set; }
	}
}
