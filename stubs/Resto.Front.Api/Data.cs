// Stands in for the host SDK Resto.Front.Api: products, orders, payments, restaurant, users, dialog results.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        string ForeignName { get; }
        string DescriptionForeign { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        IReadOnlyList<IPaymentItem> Payments { get; }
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
