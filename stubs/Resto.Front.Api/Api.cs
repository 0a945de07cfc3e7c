// Stand-in for the host's plugin API (namespace Resto.Front.Api): only the members that the plug-in
// calls, written from those calls. The host itself is not rebuilt; Host.cs holds a plain in-memory one.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// Set by the host before it constructs a plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders();
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        ICredentials GetDefaultCredentials();
        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        bool TryRemoveCustomData(string key);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The attribute alone: nothing here checks a licence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        decimal ResultSum { get; }
        OrderStatus Status { get; }
    }

    public interface IOrderItem
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        decimal Amount { get; }
        bool Deleted { get; }
    }

    public enum OrderStatus
    {
        New,
        Bill,
        Closed
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Updated,
        Deleted
    }

    public sealed class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message)
        {
        }
    }
}
