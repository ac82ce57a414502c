/*
 * Adds to IButton a callback that takes one tuple of order, operation service and view manager,
 * the three types listed in its own doc comment.
 */
using System;

namespace pRRO
{
    public interface IOrderScreenButton: IButton
    {
        /// <summary>
        /// Очікувані типи данних:
        /// Resto.Front.Api.Data.Orders.IOrder,
        /// Resto.Front.Api.IOperationService,
        /// Resto.Front.Api.UI.IViewManager
        /// </summary>
        Action<(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.UI.IViewManager manager)> ButtonCallback {get;}
    }
}
