// Stand-in for the AWS SDK's IoT client (NuGet package AWSSDK.IoT) and for AWS IoT, which can't
// be had here. Each access key and region has an in-memory account that lasts as long as the
// process. Lists come in pages of 25. No network call is made and no credentials are checked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Amazon.IoT.Model;
using Amazon.Runtime;

namespace Amazon.IoT
{
    /// <summary>
    /// IoTクライアントの設定。リージョン、タイムアウト、プロキシは Amazon.Runtime.ClientConfig のもの。
    /// </summary>
    public class AmazonIoTConfig : ClientConfig
    {
        public override string RegionEndpointServiceName => "iot";

        public override string ServiceVersion => "2015-05-28";

        public override string UserAgent => "AWSSDK.IoT";
    }

    /// <summary>
    /// AWS IoT のレジストリをメモリ上のアカウントで処理するクライアント
    /// </summary>
    public class AmazonIoTClient : IDisposable
    {
        /// <summary>
        /// アクセスキーとリージョンごとのアカウント
        /// </summary>
        private static readonly ConcurrentDictionary<(string, string), Account> accounts = new ConcurrentDictionary<(string, string), Account>();

        /// <summary>
        /// 一覧の一ページの件数
        /// </summary>
        private const int PageSize = 25;

        private readonly Account account;

        private readonly string region;

        public AmazonIoTClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonIoTConfig clientConfig)
        {
            Config = clientConfig;
            region = clientConfig.RegionEndpoint.SystemName;
            account = accounts.GetOrAdd((awsAccessKeyId, region), key => new Account());
        }

        public IClientConfig Config { get; }

        public DescribeEndpointResponse DescribeEndpoint()
        {
            return Call(a => new DescribeEndpointResponse());
        }

        public CreateThingResponse CreateThing(CreateThingRequest request)
        {
            return Call(a =>
            {
                if (a.Things.Contains(request.ThingName))
                {
                    throw new AmazonServiceException($"Thing {request.ThingName} already exists");
                }
                a.Things.Add(request.ThingName);
                return new CreateThingResponse { ThingName = request.ThingName };
            });
        }

        public CreateKeysAndCertificateResponse CreateKeysAndCertificate(CreateKeysAndCertificateRequest request)
        {
            return Call(a =>
            {
                using (var rsa = RSA.Create(2048))
                {
                    var now = DateTime.UtcNow;
                    var certificateRequest = new CertificateRequest("CN=IoT Certificate", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using (var x509 = certificateRequest.CreateSelfSigned(now, now.AddYears(30)))
                    {
                        var id = Convert.ToHexString(SHA256.HashData(x509.RawData)).ToLowerInvariant();
                        var certificate = new Certificate
                        {
                            CertificateArn = $"arn:aws:iot:{region}::cert/{id}",
                            CertificateId = id,
                            CreationDate = now,
                            Status = request.SetAsActive ? CertificateStatus.ACTIVE : CertificateStatus.INACTIVE
                        };
                        a.Certificates.Add(certificate);
                        return new CreateKeysAndCertificateResponse
                        {
                            CertificateArn = certificate.CertificateArn,
                            CertificatePem = x509.ExportCertificatePem(),
                            KeyPair = new KeyPair
                            {
                                PrivateKey = rsa.ExportRSAPrivateKeyPem(),
                                PublicKey = rsa.ExportSubjectPublicKeyInfoPem()
                            }
                        };
                    }
                }
            });
        }

        public CreatePolicyResponse CreatePolicy(CreatePolicyRequest request)
        {
            return Call(a =>
            {
                if (a.Policies.ContainsKey(request.PolicyName))
                {
                    throw new AmazonServiceException($"Policy {request.PolicyName} already exists");
                }
                a.Policies.Add(request.PolicyName, request.PolicyDocument);
                return new CreatePolicyResponse { PolicyName = request.PolicyName };
            });
        }

        public AttachThingPrincipalResponse AttachThingPrincipal(AttachThingPrincipalRequest request)
        {
            return Call(a =>
            {
                a.RequireThing(request.ThingName);
                a.RequireCertificate(c => c.CertificateArn == request.Principal, request.Principal);
                a.ThingPrincipals.Add((request.ThingName, request.Principal));
                return new AttachThingPrincipalResponse();
            });
        }

        public AttachPrincipalPolicyResponse AttachPrincipalPolicy(AttachPrincipalPolicyRequest request)
        {
            return Call(a =>
            {
                a.RequirePolicy(request.PolicyName);
                a.RequireCertificate(c => c.CertificateArn == request.Principal, request.Principal);
                a.PrincipalPolicies.Add((request.Principal, request.PolicyName));
                return new AttachPrincipalPolicyResponse();
            });
        }

        public ListThingsResponse ListThings()
        {
            return ListThings(new ListThingsRequest());
        }

        public ListThingsResponse ListThings(ListThingsRequest request)
        {
            return Call(a => new ListThingsResponse { Things = Page(a.Things.Select(name => new ThingAttribute { ThingName = name }), request.NextToken, out var next), NextToken = next });
        }

        public ListPoliciesResponse ListPolicies()
        {
            return ListPolicies(new ListPoliciesRequest());
        }

        public ListPoliciesResponse ListPolicies(ListPoliciesRequest request)
        {
            return Call(a => new ListPoliciesResponse { Policies = Page(a.Policies.Keys.Select(name => new Policy { PolicyName = name }), request.Marker, out var next), NextMarker = next });
        }

        public ListCertificatesResponse ListCertificates()
        {
            return ListCertificates(new ListCertificatesRequest());
        }

        public ListCertificatesResponse ListCertificates(ListCertificatesRequest request)
        {
            return Call(a => new ListCertificatesResponse { Certificates = Page(a.Certificates, request.Marker, out var next), NextMarker = next });
        }

        public ListThingPrincipalsResponse ListThingPrincipals(string thingName)
        {
            return Call(a =>
            {
                a.RequireThing(thingName);
                return new ListThingPrincipalsResponse { Principals = a.ThingPrincipals.Where(p => p.Thing == thingName).Select(p => p.Principal).ToList() };
            });
        }

        public ListPrincipalThingsResponse ListPrincipalThings(string principal)
        {
            return Call(a =>
            {
                a.RequireCertificate(c => c.CertificateArn == principal, principal);
                return new ListPrincipalThingsResponse { Things = a.ThingPrincipals.Where(p => p.Principal == principal).Select(p => p.Thing).ToList() };
            });
        }

        public ListPrincipalPoliciesResponse ListPrincipalPolicies(string principal)
        {
            return Call(a =>
            {
                a.RequireCertificate(c => c.CertificateArn == principal, principal);
                return new ListPrincipalPoliciesResponse { Policies = a.PrincipalPolicies.Where(p => p.Principal == principal).Select(p => new Policy { PolicyName = p.Policy }).ToList() };
            });
        }

        public ListPolicyPrincipalsResponse ListPolicyPrincipals(ListPolicyPrincipalsRequest request)
        {
            return Call(a =>
            {
                a.RequirePolicy(request.PolicyName);
                return new ListPolicyPrincipalsResponse { Principals = a.PrincipalPolicies.Where(p => p.Policy == request.PolicyName).Select(p => p.Principal).ToList() };
            });
        }

        public DetachThingPrincipalResponse DetachThingPrincipal(string thingName, string principal)
        {
            return Call(a =>
            {
                a.RequireThing(thingName);
                a.RequireCertificate(c => c.CertificateArn == principal, principal);
                a.ThingPrincipals.Remove((thingName, principal));
                return new DetachThingPrincipalResponse();
            });
        }

        public DetachPrincipalPolicyResponse DetachPrincipalPolicy(string policyName, string principal)
        {
            return Call(a =>
            {
                a.RequirePolicy(policyName);
                a.RequireCertificate(c => c.CertificateArn == principal, principal);
                a.PrincipalPolicies.Remove((principal, policyName));
                return new DetachPrincipalPolicyResponse();
            });
        }

        public UpdateCertificateResponse UpdateCertificate(string certificateId, CertificateStatus newStatus)
        {
            return Call(a =>
            {
                a.RequireCertificate(c => c.CertificateId == certificateId, certificateId).Status = newStatus;
                return new UpdateCertificateResponse();
            });
        }

        public DeleteThingResponse DeleteThing(string thingName)
        {
            return Call(a =>
            {
                a.RequireThing(thingName);
                a.Things.Remove(thingName);
                return new DeleteThingResponse();
            });
        }

        public DeleteCertificateResponse DeleteCertificate(string certificateId)
        {
            return Call(a =>
            {
                var certificate = a.RequireCertificate(c => c.CertificateId == certificateId, certificateId);
                if (certificate.Status == CertificateStatus.ACTIVE)
                {
                    throw new AmazonServiceException($"Certificate {certificateId} is still ACTIVE");
                }
                if (a.ThingPrincipals.Any(p => p.Principal == certificate.CertificateArn) || a.PrincipalPolicies.Any(p => p.Principal == certificate.CertificateArn))
                {
                    throw new AmazonServiceException($"Certificate {certificateId} is still attached");
                }
                a.Certificates.Remove(certificate);
                return new DeleteCertificateResponse();
            });
        }

        public DeletePolicyResponse DeletePolicy(string policyName)
        {
            return Call(a =>
            {
                a.RequirePolicy(policyName);
                if (a.PrincipalPolicies.Any(p => p.Policy == policyName))
                {
                    throw new AmazonServiceException($"Policy {policyName} is still attached");
                }
                a.Policies.Remove(policyName);
                return new DeletePolicyResponse();
            });
        }

        public void Dispose()
        {
            // The account outlives the client, so there is nothing to release.
        }

        /// <summary>
        /// 一覧の一ページ。marker は次のページの先頭の位置で、最後のページでは次の marker が null になる
        /// </summary>
        private static List<T> Page<T>(IEnumerable<T> items, string marker, out string nextMarker)
        {
            var start = string.IsNullOrEmpty(marker) ? 0 : int.Parse(marker);
            var all = items.ToList();
            nextMarker = start + PageSize < all.Count ? (start + PageSize).ToString() : null;
            return all.Skip(start).Take(PageSize).ToList();
        }

        /// <summary>
        /// アカウントをロックして処理し、HTTPステータス OK の応答を返す
        /// </summary>
        private T Call<T>(Func<Account, T> action) where T : AmazonWebServiceResponse
        {
            lock (account)
            {
                var response = action(account);
                response.HttpStatusCode = HttpStatusCode.OK;
                return response;
            }
        }

        /// <summary>
        /// 一つのアカウントの things、証明書、ポリシーと、その結びつき
        /// </summary>
        private class Account
        {
            public readonly List<string> Things = new List<string>();
            public readonly List<Certificate> Certificates = new List<Certificate>();
            public readonly Dictionary<string, string> Policies = new Dictionary<string, string>();
            public readonly HashSet<(string Thing, string Principal)> ThingPrincipals = new HashSet<(string Thing, string Principal)>();
            public readonly HashSet<(string Principal, string Policy)> PrincipalPolicies = new HashSet<(string Principal, string Policy)>();

            public void RequireThing(string thingName)
            {
                if (!Things.Contains(thingName))
                {
                    throw new AmazonServiceException($"Thing {thingName} does not exist");
                }
            }

            public void RequirePolicy(string policyName)
            {
                if (!Policies.ContainsKey(policyName))
                {
                    throw new AmazonServiceException($"Policy {policyName} does not exist");
                }
            }

            public Certificate RequireCertificate(Func<Certificate, bool> match, string name)
            {
                return Certificates.FirstOrDefault(match) ?? throw new AmazonServiceException($"Certificate {name} does not exist");
            }
        }
    }
}
