using System;
using KeyServerApi;

namespace ObleVel
{
	/// <summary>
	/// The set of operations a request broker offers; each method reports its own outcome on the
	/// console rather than throwing.
	/// </summary>
	public interface IRequest
	{
		/// <summary>
		/// Create a Product
		/// </summary>
		/// <param name="productCreateModify">Product model</param>
		void CreateProduct(ProductCreateModify productCreateModify);

		/// <summary>
		/// Create a Subscription
		/// </summary>
		/// <param name="subscriptionCreateModify">Subscription model</param>
		void CreateSubscription(SubscriptionCreateModify subscriptionCreateModify);

		/// <summary>
		/// Update a Product
		/// </summary>
		/// <param name="productCreateModify">Product model</param>
		void UpdateProduct(ProductCreateModify productCreateModify);

		/// <summary>
		/// Update a Subscription
		/// </summary>
		/// <param name="subscriptionCreateModify">Subscription model</param>
		void UpdateSubscription(SubscriptionCreateModify subscriptionCreateModify);

		/// <summary>
		/// Get Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		void GetCurrent(Guid serial);

		/// <summary>
		/// Get Custom
		/// </summary>
		/// <param name="serial">Serial number</param>
		void GetCustom(Guid serial);

		/// <summary>
		/// Get Expiry
		/// </summary>
		/// <param name="serial">Serial number</param>
		void GetExpiry(Guid serial);

		/// <summary>
		/// Count products
		/// </summary>
		int CountProducts();

		/// <summary>
		/// Count subscriptions
		/// </summary>
		/// <param name="serial">Optional serial number</param>
		int CountSubscriptions(Guid? serial);

		/// <summary>
		/// Get a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		bool GetSubscription(Guid serial);

		/// <summary>
		/// Get a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		Tuple<bool, SubscriptionView> GetSubscriptionResult(Guid serial);

		/// <summary>
		/// Page through a list of subscriptions
		/// </summary>
		/// <param name="serial">Serial number</param>
		/// <param name="page">Page</param>
		void GetSubscriptionList(Guid serial, int? page);

		/// <summary>
		/// Get a Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		void GetKey(Guid serial);

		/// <summary>
		/// Get a Product
		/// </summary>
		/// <param name="serial">Serial number</param>
		bool GetProduct(Guid serial);

		/// <summary>
		/// Page through a list of products
		/// </summary>
		/// <param name="page">Page</param>
		void GetProductList(int? page);

		/// <summary>
		/// Delete a Product
		/// </summary>
		/// <param name="serial">Serial number</param>
		void DeleteProduct(Guid serial);

		/// <summary>
		/// Delete a Subscription
		/// </summary>
		/// <param name="serial">Serial number</param>
		void DeleteSubscription(Guid serial);

		/// <summary>
		/// Delete a Key
		/// </summary>
		/// <param name="serial">Serial number</param>
		void DeleteKey(Guid serial);

		/// <summary>
		/// Disable a resource
		/// </summary>
		/// <param name="serial">Serial number</param>
		void Disable(Guid serial);

		/// <summary>
		/// Enable a resource
		/// </summary>
		/// <param name="serial">Serial number</param>
		void Enable(Guid serial);
	}
}
