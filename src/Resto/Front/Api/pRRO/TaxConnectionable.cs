/*
 * Wraps a DFSconnector for tax-server calls. Every public method forwards its TaxRequestData
 * unchanged to the same SendAnyRequestAsync call, so the calls differ only in the request data
 * each caller builds. The abstract base just holds the connector.
 */
using DFS;
using System.Threading.Tasks;
namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// The method names only label call sites. Ping, document send, last-document and info queries
    /// all go through one identical path and return the server's TaxResponse.
    /// </summary>
    public class TaxConnectionWrapper : TaxConnectionable
    {
        public TaxConnectionWrapper(DFSconnector taxConnect) : base(taxConnect) { }

        QueueHandler queueHandlerContext;
        SqlConnector sqlConnector;

        public async Task<TaxResponse> SendDocumentAsync(TaxRequestData sendData)
        {
            return await dfs_connector.SendAnyRequestAsync(sendData);
        }

        public async Task<TaxResponse> PingAsync(TaxRequestData pingPacket)
        {
            return await dfs_connector.SendAnyRequestAsync(pingPacket);
        }

        public async Task<TaxResponse> GetLastDocumentAsync(TaxRequestData sendData)
        {
            return await dfs_connector.SendAnyRequestAsync(sendData);
        }

        #region Старый код

        public async Task<TaxResponse> DeleteLastChkAsync(TaxRequestData sendData)
        {
            return await dfs_connector.SendAnyRequestAsync(sendData);
        }

        public async Task<TaxResponse> DeleteLastChkByIdAsync(TaxRequestData sendData)
        {
            return await dfs_connector.SendAnyRequestAsync(sendData);
        }

        #endregion

        public async Task<TaxResponse> GetPrroInfo(TaxRequestData sendData)
        {
            return await dfs_connector.SendAnyRequestAsync(sendData);
        }
    }

    /// <summary>
    /// Stores the connector passed to the constructor; derived classes use it through the protected
    /// field.
    /// </summary>
    public abstract class TaxConnectionable
    {
        protected DFSconnector dfs_connector;

        public TaxConnectionable(DFSconnector taxConnector)
        {
            dfs_connector = taxConnector;
        }
    }
}
