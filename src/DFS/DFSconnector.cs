using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using ExceptionsLibrary;

using Newtonsoft.Json;

using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Utilities.Encoders;

namespace DFS
{
    /// <summary>
    /// Client of the tax service's fiscal server. Every request is a signed CMS posted as the body:
    /// documents and pings to {url}doc, the device-info request to {url}cmd/info and the
    /// last-document request to {url}cmd/lastdoc (both carry the signed fiscal number). The server
    /// answers 200 with its own signed CMS and the fiscal id in the X-Fiscal-Id header, or refuses
    /// with 400 and the text "Code: message" (for BadHash the chain head in X-Last-Hash), which is
    /// thrown as the matching ExceptionsLibrary exception.
    /// </summary>
    public class DFSconnector
    {
        private static readonly DateTime threeDigitCodesFrom = new DateTime(2022, 1, 1);
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string serverUrl;

        public DFSconnector(string serverUrl)
        {
            this.serverUrl = (serverUrl ?? "").TrimEnd('/') + "/";
        }

        /// <summary>The document-chain hash: lower-case hex of GOST 34.311 over the bytes.</summary>
        public static string getHash(byte[] data)
        {
            var digest = new Gost3411Digest();
            digest.BlockUpdate(data, 0, data.Length);
            var hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return Hex.ToHexString(hash);
        }

        /// <summary>True once the three-digit C@T codes (108..111) are in force.</summary>
        public static bool DateConditionAfter() => DateTime.Now >= threeDigitCodesFrom;

        public async Task<TaxResponse> SendAnyRequestAsync(TaxRequestData request)
        {
            string path = request.format == PacketFormat.fmtInfoRequest ? "cmd/info"
                : request.format == PacketFormat.fmtOutOfflineIdRetailRQ ? "cmd/lastdoc"
                : "doc";
            using (var answer = await http.PostAsync(serverUrl + path, new ByteArrayContent(request.signedData)).ConfigureAwait(false))
            {
                byte[] body = await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (answer.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw Refusal(Encoding.UTF8.GetString(body), Header(answer, "X-Last-Hash"));
                }
                if (!answer.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Сервер ДФС відповів {(int)answer.StatusCode}: {Encoding.UTF8.GetString(body)}");
                }

                var response = new TaxResponse { id = Header(answer, "X-Fiscal-Id"), signData = body };
                if (request.format == PacketFormat.fmtInfoRequest)
                {
                    response.RroInfo = JsonConvert.DeserializeObject<RroInfoResponse>(
                        Encoding.UTF8.GetString(EDS.EDS_Handler.GetDataFromSign(body)));
                }
                return response;
            }
        }

        private static string Header(HttpResponseMessage answer, string name)
            => answer.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() ?? "" : "";

        private static Exception Refusal(string text, string lastHash)
        {
            switch (text.Split(':')[0].Trim())
            {
                case "BadHash": return new BadHashException(text, lastHash);
                case "ErrorVerefy": return new ErrorVerefyException(text);
                case "ErrorType": return new ErrorTypeException(text);
                case "ErrorOfflineId": return new ErrorOfflineIdException(text);
                case "ErrorNotOpenShift": return new ErrorNotOpenShiftException(text);
                case "ErrorNotRegisteredSigner": return new ErrorNotRegisteredSignerException(text);
                case "ErrorXmlZreport": return new ErrorXmlZreportException(text);
                case "ErrorSave": return new ErrorSaveException(text);
                case "ErrorXmlChk": return new ErrorXmlChkException(text);
                case "ErrorCheck": return new ErrorCheckException(text);
                case "ErrorXmlDate": return new ErrorXmlDateException(text);
                case "ErrorXml": return new ErrorXmlException(text);
                default: return new ErrorUnknownException(text);
            }
        }
    }
}
