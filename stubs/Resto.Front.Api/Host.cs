// Stand-in for the host program: a plain in-memory host behind the stand-in plugin API, playing the
// host's side (orders, their external data, custom data, bills) so that the plug-in's code can run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// An order snapshot: every change makes a new one, so a kept snapshot still shows the old order.
    /// </summary>
    public sealed class Order : IOrder
    {
        public Order(Guid id, OrderStatus status, IReadOnlyList<IOrderItem> items)
        {
            Id = id;
            Status = status;
            Items = items;
        }

        public static Order Open()
        {
            return new Order(Guid.NewGuid(), OrderStatus.New, new IOrderItem[0]);
        }

        public Guid Id { get; }
        public OrderStatus Status { get; }
        public IReadOnlyList<IOrderItem> Items { get; }
        public decimal ResultSum => Items.OfType<ProductItem>().Where(i => !i.Deleted).Sum(i => i.Amount * i.Price);

        public Order AddItem(decimal amount, decimal price)
        {
            return new Order(Id, Status, Items.Concat(new[] { new ProductItem(amount, price, false) }).ToList());
        }

        /// <summary>
        /// Marks the item at the zero-based index deleted; throws ArgumentOutOfRangeException when there is none.
        /// </summary>
        public Order DeleteItem(int index)
        {
            var items = Items.ToList();
            var item = (ProductItem)items[index];
            items[index] = new ProductItem(item.Amount, item.Price, true);
            return new Order(Id, Status, items);
        }

        public Order WithStatus(OrderStatus status)
        {
            return new Order(Id, status, Items);
        }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(decimal amount, decimal price, bool deleted)
        {
            Amount = amount;
            Price = price;
            Deleted = deleted;
        }

        public decimal Amount { get; }
        public decimal Price { get; }
        public bool Deleted { get; }
    }

    public sealed class NotificationService : INotificationService
    {
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;

        internal void RaiseOrderChanged(IOrder order, EntityEventType eventType)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, eventType));
        }

        /// <summary>
        /// Raised with no user and no view manager: this host has neither sign-in nor screens.
        /// </summary>
        public void RaiseBeforeOrderBill(IOrder order, IOperationService operationService)
        {
            _beforeOrderBill.OnNext((order, null, operationService, null));
        }
    }

    public sealed class OperationService : IOperationService
    {
        private const string TotalTimeKey = "TotalTimeStamp";

        private readonly NotificationService _notifications;
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<Guid, Dictionary<string, string>> _externalData = new Dictionary<Guid, Dictionary<string, string>>();
        private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
        private readonly HashSet<Guid> _heldOrderIds = new HashSet<Guid>();

        public OperationService(NotificationService notifications)
        {
            _notifications = notifications;
        }

        /// <summary>
        /// Makes the snapshot the order's current one and raises OrderChanged: Created the first time, Updated after.
        /// </summary>
        public void StoreOrder(Order order)
        {
            var eventType = _orders.ContainsKey(order.Id) ? EntityEventType.Updated : EntityEventType.Created;
            _orders[order.Id] = order;
            _notifications.RaiseOrderChanged(order, eventType);
        }

        public void RemoveOrder(Guid orderId)
        {
            var order = _orders[orderId];
            _orders.Remove(orderId);
            _notifications.RaiseOrderChanged(order, EntityEventType.Deleted);
        }

        /// <summary>
        /// Printing the pre-check stamps the order's total time in its external data.
        /// </summary>
        public void PrintPreCheck(Guid orderId)
        {
            var session = CreateEditSession();
            session.AddOrderExternalData(TotalTimeKey, DateTime.UtcNow.ToString("o"), true, _orders[orderId]);
            SubmitChanges(session, GetDefaultCredentials());
        }

        public void PrintBill(Guid orderId)
        {
            _notifications.RaiseBeforeOrderBill(_orders[orderId], this);
            StoreOrder(_orders[orderId].WithStatus(OrderStatus.Bill));
        }

        /// <summary>
        /// Holds the order as if another terminal were editing it, until released.
        /// </summary>
        public void Hold(Guid orderId)
        {
            _heldOrderIds.Add(orderId);
        }

        public void Release(Guid orderId)
        {
            _heldOrderIds.Remove(orderId);
        }

        public IReadOnlyDictionary<string, string> GetOrderExternalData(Guid orderId)
        {
            return ExternalDataOf(orderId);
        }

        public IReadOnlyList<IOrder> GetOrders()
        {
            return _orders.Values.ToList();
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return _orders[orderId];
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            return ExternalDataOf(order.Id).TryGetValue(key, out var value) ? value : null;
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        /// <summary>
        /// Applies all that the session holds, or nothing when one of its orders is held or was built on a
        /// snapshot that is no longer current.
        /// </summary>
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var changes = ((EditSession)editSession).Changes;
            foreach (var change in changes)
            {
                if (_heldOrderIds.Contains(change.Order.Id))
                {
                    throw new EntityAlreadyInUseException($"Order {change.Order.Id} is in use at another terminal");
                }

                if (_orders[change.Order.Id] != change.Order)
                {
                    throw new EntityModifiedException($"Order {change.Order.Id} was modified");
                }
            }

            foreach (var change in changes)
            {
                ExternalDataOf(change.Order.Id)[change.Key] = change.Value;
            }
        }

        /// <summary>
        /// Null: this host has no sign-in, so it takes no credentials.
        /// </summary>
        public ICredentials GetDefaultCredentials()
        {
            return null;
        }

        public string TryGetCustomData(string key)
        {
            return _customData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrUpdateCustomData(string key, string value)
        {
            _customData[key] = value;
        }

        public bool TryRemoveCustomData(string key)
        {
            return _customData.Remove(key);
        }

        private Dictionary<string, string> ExternalDataOf(Guid orderId)
        {
            if (!_externalData.TryGetValue(orderId, out var data))
            {
                data = new Dictionary<string, string>();
                _externalData[orderId] = data;
            }

            return data;
        }

        private sealed class EditSession : IEditSession
        {
            public List<(string Key, string Value, IOrder Order)> Changes { get; } = new List<(string Key, string Value, IOrder Order)>();

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order)
            {
                Changes.Add((key, value, order));
            }
        }
    }

    /// <summary>
    /// The host's log: writes the message and the exception to standard error.
    /// </summary>
    public sealed class ErrorLog : ILog
    {
        public void Error(string message, Exception exception)
        {
            Console.Error.WriteLine($"{message} {exception}");
        }
    }
}
