/*
 * Runs the DFS client and the EDS signer against a tax server at TAX_SERVER_URL. Each test
 * instance draws its own fiscal number, so tests don't share a document chain. Doc builds a
 * document whose MAC carries the previous document's hash, Hash computes that hash, and Send signs
 * a text and sends it as a TaxRequestData. Together the tests show that the server keeps a chain
 * by MAC, issues offline IDs signed and accepts each one only once, and that signatures round-trip
 * and detect damage.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using DFS;
using EDS;
using ExceptionsLibrary;
using Xunit;

namespace pRRO.Tests
{
    /// <summary>
    /// The tax service client (DFS) and the signer (EDS) against the tax server stand-in
    /// (stubs/TaxServer, at TAX_SERVER_URL), each test with its own fiscal number.
    /// </summary>
    public class TaxServiceTests
    {
        /// <summary>
        /// Falls back to a local address when the environment variable is unset.
        /// </summary>
        static readonly string ServerUrl = Environment.GetEnvironmentVariable("TAX_SERVER_URL") ?? "http://127.0.0.1:8609/";
        static readonly string KeyPath = Path.Combine(Path.GetDirectoryName(typeof(TaxServiceTests).Assembly.Location), "data", "device-key.p12");
        static readonly Random Random = new Random();

        /// <summary>
        /// Drawn from 1,000,000,000 up to int.MaxValue, so the number always has ten digits.
        /// </summary>
        readonly string fn = Random.Next(1_000_000_000, int.MaxValue).ToString();
        readonly SignerWrap signer = new SignerWrap(KeyPath, "test");
        readonly DFSconnector dfs = new DFSconnector(ServerUrl);

        /// <summary>
        /// The first document of a shift has an empty MAC; each later one carries Hash of the one
        /// before. An offlineId, when given, becomes the MAC's ID attribute. TS is the local time
        /// at the call.
        /// </summary>
        string Doc(string body, string mac, string offlineId = null) =>
            $"<?xml version=\"1.0\" encoding=\"windows-1251\"?><RQ V=\"1\"><DAT FN=\"{fn}\" TN=\"ПН 1234567890\" ZN=\"\" DI=\"1\" V=\"1\" DT=\"0\">{body}" +
            $"<TS>{DateTime.Now:yyyyMMddHHmmss}</TS></DAT><MAC{(offlineId == null ? "" : $" ID=\"{offlineId}\"")}>{mac}</MAC></RQ>";

        /// <summary>
        /// Hashes the unsigned text as UTF-8 bytes; the server's newHash in a refusal below equals
        /// this value.
        /// </summary>
        static string Hash(string doc) => DFSconnector.getHash(Encoding.UTF8.GetBytes(doc));

        async Task<TaxResponse> Send(PacketFormat format, string text)
        {
            var signed = (await signer.DoSignAsync(text)).SignData;
            // Info and last-document requests carry only the fiscal number and signature. Every
            // other format also passes the current time, the plain text and 1.
            var request = format == PacketFormat.fmtInfoRequest || format == PacketFormat.fmtOutOfflineIdRetailRQ
                ? new TaxRequestData(fn, format, signed)
                : new TaxRequestData(fn, format, signed, DateTime.Now.ToString("yyyyMMddHHmmss"), "", text, 1, "");
            return await dfs.SendAnyRequestAsync(request);
        }

        [Fact]
        public async Task ChainOfTwoDocumentsGetsFiscalIds()
        {
            // The shift opens with an empty MAC and the cheque chains to it by hash. Each accepted
            // document gets its own fiscal id.
            string open = Doc("<C T=\"108\" />", "");
            var first = await Send(PacketFormat.fmtOpenShiftDoc, open);
            var second = await Send(PacketFormat.fmtCheckDoc, Doc("<C T=\"0\"><P N=\"1\" NM=\"Кава\" SM=\"4500\" /></C>", Hash(open)));

            Assert.NotEmpty(first.id);
            Assert.NotEmpty(second.id);
            Assert.NotEqual(first.id, second.id);
        }

        [Fact]
        public async Task WrongMacIsRefusedWithTheServersLastHash()
        {
            string open = Doc("<C T=\"108\" />", "");
            await Send(PacketFormat.fmtOpenShiftDoc, open);

            // A MAC that doesn't match the last accepted document is refused with
            // BadHashException. Its newHash is the hash of the document the server last accepted.
            var refusal = await Assert.ThrowsAsync<BadHashException>(() => Send(PacketFormat.fmtCheckDoc, Doc("<C T=\"0\" />", "00ff")));
            Assert.Equal(Hash(open), refusal.newHash);
            // The last-document request gives that document back, signed by the server.
            var last = await Send(PacketFormat.fmtOutOfflineIdRetailRQ, fn);
            // The answer's signData wraps the exact text of the open-shift document.
            Assert.Equal(open, Encoding.UTF8.GetString(signer.GetDataFromSign(last.signData)));
        }

        [Fact]
        public async Task OfflineIdsComeSignedAndOnlyIssuedOnesAreAccepted()
        {
            // Asks for five offline IDs. The signed answer is an RS document whose first child
            // lists one ID per node.
            string request = Doc("<C T=\"112\"><H SIZE=\"5\" /></C>", "");
            var answer = await Send(PacketFormat.fmtOfflineIdRetailRQ, request);

            var rs = new XmlDocument();
            rs.LoadXml(Encoding.UTF8.GetString(EDS_Handler.GetDataFromSign(answer.signData)));
            Assert.Equal("RS", rs.DocumentElement.Name);
            var ids = rs.DocumentElement.ChildNodes[0].ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToList();
            Assert.Equal(5, ids.Distinct().Count());

            // Going offline uses the first issued ID. An ID never issued ("0.0") or one already
            // used is refused. Refusals don't move the chain, so the accepted document still
            // chains to goOffline.
            string goOffline = Doc("<C T=\"109\" />", Hash(request), ids[0]);
            await Send(PacketFormat.OfflineBegin, goOffline);
            await Assert.ThrowsAsync<ErrorOfflineIdException>(() => Send(PacketFormat.fmtOpenShiftDoc, Doc("<C T=\"108\" />", Hash(goOffline), "0.0")));
            await Assert.ThrowsAsync<ErrorOfflineIdException>(() => Send(PacketFormat.fmtOpenShiftDoc, Doc("<C T=\"108\" />", Hash(goOffline), ids[0])));
            await Send(PacketFormat.fmtOpenShiftDoc, Doc("<C T=\"108\" />", Hash(goOffline), ids[1]));
        }

        [Fact]
        public async Task InfoRequestGivesTheDeviceState()
        {
            await Send(PacketFormat.fmtOpenShiftDoc, Doc("<C T=\"108\" />", ""));

            // For an info request the signed text is the fiscal number itself. LastSigner matches
            // this signer's public key id.
            var info = (await Send(PacketFormat.fmtInfoRequest, fn)).RroInfo;
            Assert.True(info.Online);
            Assert.True(info.OpenShift);
            Assert.Equal(signer.Initalize().keyInfo.publicKeyId, info.LastSigner);
        }

        [Fact]
        public async Task SignatureVerifiesAndDamagedBytesAreRefused()
        {
            Assert.True(signer.Initalize().keyInfo.expirationDate > DateTime.Now.AddYears(9));
            // A wrong password must throw during construction or Initalize.
            Assert.ThrowsAny<Exception>(() => new SignerWrap(KeyPath, "wrong").Initalize());

            byte[] text = Encoding.UTF8.GetBytes("Чек № 1");
            byte[] signed = (await signer.DoSignAsync("Чек № 1")).SignData;
            // The static EDS_Handler and the signer instance unwrap the same text from one
            // signature.
            Assert.Equal(text, EDS_Handler.GetDataFromSign(signed));
            Assert.Equal(text, signer.GetDataFromSign(signed));

            // Finds where the plain text sits inside the signed bytes and flips the low bit of its
            // last byte, damaging only the payload.
            int at = Enumerable.Range(0, signed.Length - text.Length).First(i => signed.Skip(i).Take(text.Length).SequenceEqual(text));
            signed[at + text.Length - 1] ^= 1;
            // The signer reports the damaged payload as certificate not found. EDS_Handler, given
            // unsigned bytes, reports damaged data or wrong format.
            Assert.Contains("Сертифікат не знайдено", Assert.Throws<Exception>(() => signer.GetDataFromSign(signed)).Message);
            Assert.Contains("пошкоджені дані чи невірний формат", Assert.Throws<Exception>(() => EDS_Handler.GetDataFromSign(text)).Message);
        }
    }
}
