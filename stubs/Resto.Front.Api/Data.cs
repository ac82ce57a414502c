// Stands in for the host SDK Resto.Front.Api: products, orders, payments, restaurant, users, dialog results.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string ForeignName { get; }
        string DescriptionForeign { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Assortment;

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        /// <summary>The dishes of the order.</summary>
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    /// <summary>A dish of an order: its name as the order shows it, and the cashier's comment.</summary>
    public interface IOrderItem
    {
        Guid Id { get; }
        string Name { get; }
        string Comment { get; }
        IProduct Product { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public abstract class PaymentItemAdditionalData { }

    public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CompanyName { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }

    public interface ICafeSession { }
}

namespace Resto.Front.Api.Data.View
{
    public abstract class InputDialogResult { }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
        public string Barcode { get; }
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }
}
