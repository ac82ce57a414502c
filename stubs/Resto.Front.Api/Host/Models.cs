// The stand-in host: simple host objects (orders, payments, products, users, printers) with settable properties.
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;

namespace StubHost
{
    public class StubOrder : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public List<StubOrderItem> Items { get; set; } = new List<StubOrderItem>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        public List<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public class StubOrderItem : IOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Comment { get; set; }
        public StubProduct Product { get; set; }
        IProduct IOrderItem.Product => Product;
    }

    public class StubPaymentItem : IPaymentItem
    {
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    public class StubProduct : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ForeignName { get; set; }
        public string DescriptionForeign { get; set; }
    }

    public class StubRestaurant : IRestaurant
    {
        /// <summary>
        /// CompanyName is a fixed default until a caller sets it; nothing reads it from any
        /// configuration.
        /// </summary>
        public string CompanyName { get; set; } = "Ресторан";
    }

    public class StubUser : IUser
    {
        public string Name { get; set; }
    }

    public class StubCafeSession : ICafeSession { }

    public class StubPrinter : IPrinterRef
    {
        public StubPrinter(string name) { Name = name; }
        public string Name { get; }
    }

    public class StubReceiptPrinter : IReceiptPrinter { }
}
