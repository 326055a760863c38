using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using Amazon.IoT;
using Amazon.IoT.Model;
using Amazon.Runtime;
using Xunit;

namespace AWSIoTAccountConfiguration.Tests
{
    /// <summary>
    /// AWSIoTConfig の各ジョブを、呼び出し側と同じ使い方でスタンドインのアカウントに対して試す。
    /// テストごとにアクセスキー（つまりアカウント）と一時フォルダが別になる。
    /// </summary>
    public class AWSIoTConfigTests : IDisposable
    {
        private const string PolicyDocument = "{\"Version\":\"2012-10-17\",\"Statement\":[{\"Effect\":\"Allow\",\"Action\":\"iot:Connect\",\"Resource\":\"*\"}]}";
        private const string CaPem = "-----BEGIN CERTIFICATE-----\nTEST-CA\n-----END CERTIFICATE-----\n";

        private static readonly Uri Endpoint = new Uri("https://example-ats.iot.ap-northeast-1.amazonaws.com");

        private readonly string accessKey = Guid.NewGuid().ToString("N");
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private AWSIoTConfig Connect()
        {
            return new AWSIoTConfig(accessKey, "secret", Endpoint, Endpoint, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// 同じアカウントを AWSIoTConfig を通さずに操作するクライアント
        /// </summary>
        private AmazonIoTClient StandIn()
        {
            return new AmazonIoTClient(accessKey, "secret", new AmazonIoTConfig { RegionEndpoint = RegionEndpoint.APNortheast1 });
        }

        private string CaUri()
        {
            var path = Path.Combine(folder, "AmazonRootCA1.pem");
            File.WriteAllText(path, CaPem);
            return new Uri(path).AbsoluteUri;
        }

        private string FileOf(string thingName, string file)
        {
            return Path.Combine(folder, thingName, file);
        }

        private void Create(AWSIoTConfig config, string thingName, string caUri)
        {
            config.createThing(thingName,
                FileOf(thingName, "ca.pem"), FileOf(thingName, "cert.pem"), FileOf(thingName, "private.key"), FileOf(thingName, "public.key"),
                caUri, PolicyDocument);
        }

        [Fact]
        public void Connect_TakesTheRegionFromTheHost_AndRejectsAHostWithoutOne()
        {
            StandIn().CreateThing(new CreateThingRequest { ThingName = "InTokyo" });
            using (var config = Connect())
            {
                Assert.Equal(new[] { "InTokyo" }, config.getThingList());
            }

            var e = Assert.Throws<FormatException>(() => new AWSIoTConfig(accessKey, "secret", new Uri("https://example.com"), Endpoint, TimeSpan.FromSeconds(30)));
            Assert.Equal("AWSクラウドのホスト名が不正です、Proxy接続の場合は接続を許可しているエンドポイントであるか確認してください", e.Message);
        }

        [Fact]
        public void CreateThing_WritesItsFiles_AndAttachesANewCertificateWithItsPolicy()
        {
            using (var config = Connect())
            {
                var caUri = CaUri();
                Create(config, "sensor1", caUri);
                Create(config, "sensor2", caUri);

                var iot = StandIn();
                foreach (var thing in new[] { "sensor1", "sensor2" })
                {
                    Assert.Equal(CaPem, File.ReadAllText(FileOf(thing, "ca.pem")));
                    Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(FileOf(thing, "cert.pem")));
                    Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", File.ReadAllText(FileOf(thing, "private.key")));
                    Assert.StartsWith("-----BEGIN PUBLIC KEY-----", File.ReadAllText(FileOf(thing, "public.key")));

                    var certArn = Assert.Single(iot.ListThingPrincipals(thing).Principals);
                    Assert.Equal(thing + "Policy", Assert.Single(iot.ListPrincipalPolicies(certArn).Policies).PolicyName);
                }
                Assert.Equal(2, iot.ListCertificates().Certificates.Count);
            }
        }

        [Fact]
        public void CreateThing_RejectsAnExistingName_AndRollsBackWhenTheCaCannotBeRead()
        {
            using (var config = Connect())
            {
                Create(config, "sensor1", CaUri());

                var e = Assert.Throws<ArgumentException>(() => Create(config, "sensor1", CaUri()));
                Assert.StartsWith("MyThing　と名前の付いたThingは既に存在しています", e.Message);
                Assert.Equal("thingName", e.ParamName);

                var missingCa = new Uri(Path.Combine(folder, "missing", "ca.pem")).AbsoluteUri;
                Assert.Throws<WebException>(() => Create(config, "sensor2", missingCa));

                Assert.Equal(new[] { "sensor1" }, config.getThingList());
                Assert.Equal(new[] { "sensor1Policy" }, config.getPolicyList());
                Assert.Single(config.getCertList());
            }
        }

        [Fact]
        public void RemoveThing_RemovesItsCertificateAndPolicy_AndRejectsAnUnknownName()
        {
            using (var config = Connect())
            {
                var caUri = CaUri();
                Create(config, "sensor1", caUri);
                Create(config, "sensor2", caUri);

                config.removeThing("sensor1");

                var iot = StandIn();
                Assert.Equal(new[] { "sensor2" }, config.getThingList());
                Assert.Equal(new[] { "sensor2Policy" }, config.getPolicyList());
                var certArn = Assert.Single(iot.ListThingPrincipals("sensor2").Principals);
                Assert.Equal(certArn, Assert.Single(iot.ListCertificates().Certificates).CertificateArn);
                Assert.Equal("sensor2Policy", Assert.Single(iot.ListPrincipalPolicies(certArn).Policies).PolicyName);

                var e = Assert.Throws<ArgumentException>(() => config.removeThing("sensor1"));
                Assert.StartsWith("YourThing　と名前の付いたThingは存在しません", e.Message);

                // 一覧が一ページに収まらないときも、後ろのページの thing と証明書を見つけて削除する
                for (var i = 0; i < 25; i++)
                {
                    iot.CreateThing(new CreateThingRequest { ThingName = "filler" + i });
                    iot.CreateKeysAndCertificate(new CreateKeysAndCertificateRequest { SetAsActive = true });
                    iot.CreatePolicy(new CreatePolicyRequest { PolicyName = "filler" + i, PolicyDocument = PolicyDocument });
                }
                Create(config, "sensor3", caUri);
                config.removeThing("sensor3");
                Assert.Equal(26, config.getThingList().Count);
                Assert.Equal(26, config.getPolicyList().Count);
                Assert.Equal(26, config.getCertList().Count);
            }
        }

        [Fact]
        public void Lists_ShowThingsPoliciesAndCertificates_AndNoThingsAfterDispose()
        {
            var config = Connect();
            Create(config, "sensor1", CaUri());

            var cert = Assert.Single(StandIn().ListCertificates().Certificates);
            Assert.Equal(new[] { "sensor1" }, config.getThingList());
            Assert.Equal(new[] { "sensor1Policy" }, config.getPolicyList());
            Assert.Equal(new[] { $"{cert.CertificateId.Substring(0, 5)}...:{cert.CreationDate}, ACTIVE" }, config.getCertList());

            config.Dispose();
            Assert.Empty(config.getThingList());
        }

        [Fact]
        public void AWSIoTCertGC_DeletesUnattachedCertificates_AndKeepsTheThings()
        {
            using (var config = Connect())
            {
                Create(config, "sensor1", CaUri());
                var iot = StandIn();
                var kept = Assert.Single(iot.ListThingPrincipals("sensor1").Principals);
                // 一ページに収まらない数の、thing に付いていない証明書
                for (var i = 0; i < 26; i++)
                {
                    iot.CreateKeysAndCertificate(new CreateKeysAndCertificateRequest { SetAsActive = true });
                }

                config.AWSIoTCertGC();

                Assert.Equal(kept, Assert.Single(iot.ListCertificates().Certificates).CertificateArn);
                Assert.Equal("sensor1Policy", Assert.Single(iot.ListPrincipalPolicies(kept).Policies).PolicyName);
            }
        }

        [Fact]
        public void AWSIoTPolicyGC_DeletesUnusedPolicies_AndKeepsTheThings()
        {
            using (var config = Connect())
            {
                Create(config, "sensor1", CaUri());
                // 一ページに収まらない数の、使われていないポリシー
                for (var i = 0; i < 26; i++)
                {
                    StandIn().CreatePolicy(new CreatePolicyRequest { PolicyName = "Unused" + i, PolicyDocument = PolicyDocument });
                }

                config.AWSIoTPolicyGC();

                Assert.Equal(new[] { "sensor1Policy" }, config.getPolicyList());
            }
        }

        [Fact]
        public async Task CreateThing_FetchesTheCaThroughAProxyOnAnotherHost()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var proxy = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var requestLine = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    var response = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {CaPem.Length}\r\nConnection: close\r\n\r\n{CaPem}");
                    stream.Write(response, 0, response.Length);
                    return requestLine;
                }
            });

            try
            {
                using (var config = new AWSIoTConfig(accessKey, "secret", Endpoint, new Uri($"http://127.0.0.1:{port}"), TimeSpan.FromSeconds(30)))
                {
                    Create(config, "sensor1", "http://ca.invalid/AmazonRootCA1.pem");
                }
                Assert.StartsWith("GET http://ca.invalid/AmazonRootCA1.pem ", await proxy.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.Equal(CaPem, File.ReadAllText(FileOf("sensor1", "ca.pem")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AssertHttpStatus_ThrowsWebExceptionNamingAnyStatusButOK()
        {
            using (var config = Connect())
            {
                var e = Assert.Throws<WebException>(() => config.assertHttpStatus(new AmazonWebServiceResponse { HttpStatusCode = HttpStatusCode.Accepted }));
                Assert.Equal("HTTPステータスが想定外?でした。Accepted", e.Message);
            }
        }
    }
}
