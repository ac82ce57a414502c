/*
 * Ties a dish name to the order id and number it belongs to.
 */
namespace pRRO.Stamps.Models
{
    interface IMarkInOrder
    {
        string SyrveOrderId { get; set; }
        string SyrveOrderNumber { get; set; }

        string DishName { get; set; }
    }
}
