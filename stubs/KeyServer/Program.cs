// Stand-in for the licence-key service that live mode calls; it is not the real service. A small
// ASP.NET Core program that keeps accounts, products, subscriptions and keys in memory and answers
// only the routes that src/KeyServerApi.cs calls, with the JSON shapes that those clients read.
// The service's sign-in is not rebuilt: any API key is accepted, and each API key is an account
// that sees only its own products and subscriptions. Keys are read by their serial alone.
// Start: dotnet run --project stubs/KeyServer -- --urls http://127.0.0.1:5080

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

var app = WebApplication.Create(args);
var service = new KeyService();

app.MapPost("/api/Products", (ProductCreateModify body) => service.Run(() => service.CreateProduct(body)));
app.MapPatch("/api/Products", (ProductCreateModify body) => service.Run(() => service.PatchProduct(body)));
app.MapPost("/api/Products/Count", (ApiCredentials body) => service.Run(() => new TotalView(service.Products(body.Key).Count)));
app.MapPost("/api/Products/Find", (int? page, FindCredentials body) => service.Run(() => service.FindProduct(body, page)));
app.MapPost("/api/Products/List", (int? page, ApiCredentials body) => service.Run(() => KeyService.Page(service.Products(body.Key), page)));
app.MapDelete("/api/Products/{key}/{serial}", (Guid key, Guid serial) => service.Run(() => service.DeleteProduct(key, serial)));

app.MapPost("/api/Subscriptions", (SubscriptionCreateModify body) => service.Run(() => service.CreateSubscription(body)));
app.MapPut("/api/Subscriptions", (SubscriptionCreateModify body) => service.Run(() => service.PutSubscription(body)));
app.MapPost("/api/Subscriptions/Count", (ApiCredentials body) => service.Run(() => service.CountSubscriptions(body)));
app.MapPost("/api/Subscriptions/Find", (FindCredentials body) => service.Run(() => service.FindSubscription(body.Key, body.Serial)));
app.MapPost("/api/Subscriptions/List", (int? page, FindCredentials body) => service.Run(() => service.ListSubscriptions(body, page)));
app.MapPost("/api/Subscriptions/Disable", (FindCredentials body) => service.Run(() => service.SetEnabled(body, false)));
app.MapPost("/api/Subscriptions/Enable", (FindCredentials body) => service.Run(() => service.SetEnabled(body, true)));
app.MapDelete("/api/Subscriptions/{key}/{serial}", (Guid key, Guid serial, [FromQuery(Name = "key")] bool? keyOnly) => service.Run(() => service.DeleteSubscription(key, serial, keyOnly == true)));

app.MapGet("/api/Keys/{serial}", (Guid serial) => service.Run(() => service.FindKey(serial)?.Owner));
app.MapGet("/api/Keys/{serial}/Current", (Guid serial) => service.Run(() => service.FindKey(serial) is Key k ? new CurrentView(k.Current) : null));
app.MapGet("/api/Keys/{serial}/Expiry", (Guid serial) => service.Run(() => service.FindKey(serial) is Key k ? new ExpiryView(k.Expires, k.Expires - DateTimeOffset.Now) : null));
app.MapGet("/api/Keys/{serial}/Custom", (Guid serial) => service.Run<IResult?>(() => service.FindKey(serial) is Key k ? Results.Text(k.Custom ?? "{}", "application/json") : null));

app.Run();

/// <summary>
/// The accounts and everything in them; one lock serialises every request.
/// </summary>
class KeyService
{
	/// <summary>
	/// Records on a page of a list, as the client's PageSize.
	/// </summary>
	public const int PageSize = 500;

	private readonly Dictionary<Guid, List<Product>> accounts = new();

	/// <summary>
	/// Run a request under the lock: a null result is not found, an ArgumentException a bad request.
	/// </summary>
	public IResult Run<T>(Func<T?> request)
	{
		try
		{
			lock (accounts)
			{
				T? result = request();
				return result switch { null => Results.NotFound(), IResult r => r, _ => Results.Ok(result) };
			}
		}
		catch (ArgumentException e)
		{
			return Results.BadRequest(e.Message);
		}
	}

	/// <summary>
	/// Page N holds records 500×(N−1)+1 to 500×N; no page or page 0 gives the first.
	/// </summary>
	public static List<T> Page<T>(List<T> records, int? page)
	{
		return records.Skip(PageSize * (Math.Max(page ?? 1, 1) - 1)).Take(PageSize).ToList();
	}

	public List<Product> Products(Guid key)
	{
		if (!accounts.TryGetValue(key, out List<Product>? products))
		{
			accounts[key] = products = new List<Product>();
		}
		return products;
	}

	/// <summary>
	/// An account's product, or null when it has none with that serial.
	/// </summary>
	private Product? ProductOf(Guid key, Guid serial)
	{
		return Products(key).Find(p => p.Serial == serial);
	}

	public Product CreateProduct(ProductCreateModify body)
	{
		var product = new Product { Serial = Guid.NewGuid(), Created = DateTimeOffset.Now, Custom = Json(body.Custom) };
		product.Name = string.IsNullOrWhiteSpace(body.Name) ? product.Serial.ToString() : body.Name;
		Products(body.Key).Add(product);
		return product;
	}

	public bool? PatchProduct(ProductCreateModify body)
	{
		Product? product = ProductOf(body.Key, body.Serial);
		if (product == null) { return null; }
		if (!string.IsNullOrWhiteSpace(body.Name)) { product.Name = body.Name; }
		if (body.Custom != null) { product.Custom = Json(body.Custom); }
		return !string.IsNullOrWhiteSpace(body.Name) || body.Custom != null;
	}

	public Product? FindProduct(FindCredentials body, int? page)
	{
		Product? product = ProductOf(body.Key, body.Serial);
		return product == null ? null : product with { Subscriptions = Page(product.Subscriptions, page) };
	}

	public bool? DeleteProduct(Guid key, Guid serial)
	{
		return Products(key).RemoveAll(p => p.Serial == serial) == 1 ? true : null;
	}

	public Subscription? CreateSubscription(SubscriptionCreateModify body)
	{
		Product? product = ProductOf(body.Key, body.Serial);
		if (product == null) { return null; }
		DateTimeOffset now = DateTimeOffset.Now;
		var subscription = new Subscription { Created = now, Commenced = now };
		var key = new Key { Serial = Guid.NewGuid(), Owner = subscription, Enabled = true };
		subscription.Keys.Add(key);
		subscription.Name = key.Serial.ToString();
		Modify(subscription, body);
		product.Subscriptions.Add(subscription);
		return subscription;
	}

	public bool? PutSubscription(SubscriptionCreateModify body)
	{
		Subscription? subscription = FindSubscription(body.Key, body.Serial);
		if (subscription == null) { return null; }
		Modify(subscription, body);
		subscription.Updated = DateTimeOffset.Now;
		return true;
	}

	/// <summary>
	/// Change the fields that are given; a frequency the service does not know is refused.
	/// </summary>
	private static void Modify(Subscription subscription, SubscriptionCreateModify body)
	{
		if (body.Frequency != null && Key.End(DateTimeOffset.Now, body.Frequency) == null)
		{
			throw new ArgumentException($"Unknown frequency {body.Frequency}");
		}
		if (!string.IsNullOrWhiteSpace(body.Name)) { subscription.Name = body.Name; }
		subscription.Frequency = body.Frequency ?? subscription.Frequency;
		subscription.Action = body.Action ?? subscription.Action;
		subscription.Custom = Json(body.Custom) ?? subscription.Custom;
		subscription.CallbackOnModify = body.CallbackOnModify ?? subscription.CallbackOnModify;
		subscription.CallbackUrl = body.CallbackUrl ?? subscription.CallbackUrl;
		if (body.StartFrom != null)
		{
			subscription.Commenced = DateTimeOffset.Parse(body.StartFrom, CultureInfo.InvariantCulture);
		}
	}

	public TotalView CountSubscriptions(ApiCredentials body)
	{
		List<Product> products = Products(body.Key);
		if (body.Serial == null) { return new TotalView(products.Sum(p => p.Subscriptions.Count)); }
		return new TotalView(products.Find(p => p.Serial == body.Serial)?.Subscriptions.Count ?? -1);
	}

	public Subscription? FindSubscription(Guid key, Guid serial)
	{
		return Products(key).SelectMany(p => p.Subscriptions).FirstOrDefault(s => s.Keys.Any(k => k.Serial == serial));
	}

	public List<Subscription>? ListSubscriptions(FindCredentials body, int? page)
	{
		Product? product = ProductOf(body.Key, body.Serial);
		return product == null ? null : Page(product.Subscriptions, page);
	}

	/// <summary>
	/// Disable or enable a key; false when it already was.
	/// </summary>
	public bool? SetEnabled(FindCredentials body, bool enabled)
	{
		Key? key = FindSubscription(body.Key, body.Serial)?.Keys.Find(k => k.Serial == body.Serial);
		if (key == null) { return null; }
		bool changed = key.Enabled != enabled;
		key.Enabled = enabled;
		return changed;
	}

	/// <summary>
	/// Delete the subscription that holds a key, or with keyOnly only that key.
	/// </summary>
	public bool? DeleteSubscription(Guid key, Guid serial, bool keyOnly)
	{
		Subscription? subscription = FindSubscription(key, serial);
		if (subscription == null) { return null; }
		if (keyOnly) { return subscription.Keys.RemoveAll(k => k.Serial == serial) == 1; }
		return Products(key).Any(p => p.Subscriptions.Remove(subscription));
	}

	public Key? FindKey(Guid serial)
	{
		return accounts.Values.SelectMany(products => products).SelectMany(p => p.Subscriptions).SelectMany(s => s.Keys).FirstOrDefault(k => k.Serial == serial);
	}

	/// <summary>
	/// Custom JSON as indented text, or null when none is given.
	/// </summary>
	private static string? Json(JsonNode? custom)
	{
		return custom?.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
	}
}

record ApiCredentials(Guid Key, Guid? Serial);

record FindCredentials(Guid Key, Guid Serial);

record TotalView(int Count);

record CurrentView(bool Current);

record ExpiryView(DateTimeOffset Expires, TimeSpan Time);

record ProductCreateModify(Guid Key, Guid Serial, string? Name, JsonNode? Custom);

record SubscriptionCreateModify(Guid Key, Guid Serial, string? Name, string? Frequency, string? Action, JsonNode? Custom,
	bool? CallbackOnModify, Uri? CallbackUrl, string? StartFrom);

record Product
{
	public Guid Serial { get; init; }
	public string? Name { get; set; }
	public DateTimeOffset Created { get; init; }
	public string? Custom { get; set; }
	public List<Subscription> Subscriptions { get; init; } = new();
}

/// <summary>
/// A subscription has no serial of its own: it is found through its keys' serials.
/// </summary>
class Subscription
{
	public string? Name { get; set; }
	public string? Frequency { get; set; }
	public string? Action { get; set; }
	public DateTimeOffset Created { get; init; }
	public DateTimeOffset Commenced { get; set; }
	public DateTimeOffset? Updated { get; set; }
	public string? Custom { get; set; }
	public bool CallbackOnModify { get; set; }
	public Uri? CallbackUrl { get; set; }
	public List<Key> Keys { get; } = new();
}

/// <summary>
/// A key of a subscription, shown with its subscription's terms.
/// </summary>
class Key
{
	[JsonIgnore] public Subscription Owner { get; init; } = null!;
	[JsonIgnore] public bool Enabled { get; set; }
	public Guid Serial { get; init; }
	public bool Current => Enabled && DateTimeOffset.Now < Expires;
	[JsonIgnore] public DateTimeOffset Expires => End(Owner.Commenced, Owner.Frequency ?? string.Empty) ?? Owner.Commenced;
	public string? Name => Owner.Name;
	public string? Frequency => Owner.Frequency;
	public string? Action => Owner.Action;
	public DateTimeOffset Created => Owner.Created;
	public DateTimeOffset Commenced => Owner.Commenced;
	public DateTimeOffset? Updated => Owner.Updated;
	public string? Custom => Owner.Custom;
	public bool CallbackOnModify => Owner.CallbackOnModify;
	public Uri? CallbackUrl => Owner.CallbackUrl;

	/// <summary>
	/// The end of the period that a frequency names, from its start; null for an unknown one.
	/// </summary>
	public static DateTimeOffset? End(DateTimeOffset start, string frequency) => frequency switch
	{
		"Yearly" => start.AddYears(1),
		"Half-Yearly" => start.AddMonths(6),
		"Quarterly" => start.AddMonths(3),
		"Monthly" => start.AddMonths(1),
		"Weekly" => start.AddDays(7),
		"Daily" => start.AddDays(1),
		"Hourly" => start.AddHours(1),
		"Minutely" => start.AddMinutes(1),
		_ => null
	};
}
