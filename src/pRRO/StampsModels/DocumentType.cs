/*
 * Explicit values fix Invoice at 0 and Preparation at 1.
 */
namespace pRRO.StampsModels
{
    public enum DocumentType
    {
        //Прихідна накладна
        Invoice = 0,

        Preparation = 1
    }
}
