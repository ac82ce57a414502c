/*
 * Result records for a fiscal operation; the online variant also carries the tax server's
 * response.
 */
using DFS;

namespace Resto.Front.Api.pRRO
{
    public class OperationResult
    {
        public bool isSuccess;
        public string id;
        public string hashSum;
    }

    public class OnlineOperationResult : OperationResult
    {
        public TaxResponse taxResponse;
    }
}
