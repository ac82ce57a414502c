/*
 * Single entry point: takes tax request data and returns an operation result.
 */
using DFS;

namespace Resto.Front.Api.pRRO
{
    public interface IOperationHandler
    {
        OperationResult AcceptDocumentToHandle(TaxRequestData sendData);
    }
}
