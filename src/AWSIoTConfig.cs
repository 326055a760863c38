/*
 * Wraps one AWS IoT client to set up and tear down devices. The constructor picks a region from
 * the endpoint host, sets proxy and timeouts, and makes one test call. createThing then creates a
 * thing, an active certificate with a key pair and a policy, writes the CA and key files to disk
 * and links the three together. Teardown runs the other way: removeThing detaches each principal
 * and hands it to removeCert, which removes its policies through removePolicy before deactivating
 * and deleting the certificate, while removeCert and removePolicy leave alone anything still
 * attached elsewhere. Every SDK response goes through assertHttpStatus, and list calls are
 * followed across all pages by the generic listAllPages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon.IoT;
using Amazon.IoT.Model;
using Amazon.Runtime;
using AWSIoTAccountConfiguration.Properties;

namespace AWSIoTAccountConfiguration
{
    public class AWSIoTConfig : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so a second Dispose or the finalizer after Dispose does nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// amazon Iotクライアント
        /// </summary>
        AmazonIoTClient awsIoT;

        /// <summary>
        /// </summary>
        /// <param name="accessKey">AWSアカウントのアクセスキー。</param>
        /// <param name="scretAccessKey">AWSアカウントのシークレットアクセスキー。</param>
        /// <param name="endpointUri">AWSリージョン固有のエンドポイント。</param>
        /// <param name="proxy">プロキシURI</param>
        /// <param name="timeout">タイムアウト時間</param>
        public AWSIoTConfig(string accessKey, string scretAccessKey, Uri endpointUri, Uri proxy, TimeSpan timeout)
        {
            // The region is the first SDK region whose system name appears anywhere in the host,
            // e.g. host "iot.ap-northeast-1.amazonaws.com" contains "ap-northeast-1" and selects
            // that region.
            var region = Amazon.RegionEndpoint.EnumerableAllRegions.Where(r => endpointUri.Host.Contains(r.SystemName)).FirstOrDefault();
            // A host naming no known region cannot be mapped to a RegionEndpoint, so construction
            // stops before any client exists.
            if (region == null)
            {
                throw new FormatException(Resources.InvalidEndpointUrlError);
            }

            var config = new AmazonIoTConfig
            {
                RegionEndpoint = region,
                ReadWriteTimeout = timeout,
                Timeout = timeout
            };

            // Passing the endpoint URI itself as the proxy means a direct connection, because the
            // proxy settings are only filled when the hosts differ.
            if (endpointUri.Host != proxy.Host)
            {
                config.ProxyHost = proxy.Host;
                config.ProxyPort = proxy.Port;
            }

            // The client is built before the DescribeEndpoint call, so bad credentials or an
            // unreachable endpoint fail here in the constructor, after disposing the client.
            awsIoT = new AmazonIoTClient(accessKey, scretAccessKey, config);
            try
            {
                // 繋がっているかの確認を兼ねて一回叩く
                awsIoT.DescribeEndpoint();
            }
            catch
            {
                awsIoT.Dispose();
                throw;
            }
        }

        /// <summary>
        /// IoT Thingを作成
        /// 作成できない場合は例外を発生させる
        /// </summary>
        /// <param name="thingName">AWS IoT thingName.</param>
        public void createThing(
            string thingName,
            string caPath, string certPath, string privateKeyPath, string publicKeyPath,
            string CaDownloadURI, string policySetting) 
        {
            // The name is checked against every page of ListThings.
            if (getThingList().Contains(thingName))
            {
                // Thrown before anything is created, so there is nothing to roll back here.
                throw new ArgumentException(Resources.ThingAlreadyExistError, nameof(thingName));
            }

            // The policy name is derived from the thing name, e.g. "Sensor1" gives
            // "Sensor1Policy", which is how the rollback below can find it again.
            var policyName = thingName + "Policy";
            // Stays empty until the certificate exists, so a failure in CreateThing hands an empty
            // ARN to removeCert during rollback.
            var certArn = "";
            try
            {
                // thingを作っちゃいます
                var tmpCreateThingResponse = awsIoT.CreateThing(new CreateThingRequest
                {
                    ThingName = thingName
                });
                assertHttpStatus(tmpCreateThingResponse);

                // 証明書を作る
                var tmpCreateCertResponse = awsIoT.CreateKeysAndCertificate(new CreateKeysAndCertificateRequest { SetAsActive = true });
                assertHttpStatus(tmpCreateCertResponse);
                // Captured right away so the rollback can still reach the certificate if a later
                // step such as the CA download fails.
                certArn = tmpCreateCertResponse.CertificateArn;

                //証明書を保存する
                saveFile(caPath, downloadData(CaDownloadURI));
                // Key files are written before the policy is made; the rollback below deletes only
                // cloud objects, so files already saved stay on disk.
                saveFile(certPath, tmpCreateCertResponse.CertificatePem);
                saveFile(privateKeyPath, tmpCreateCertResponse.KeyPair.PrivateKey);
                saveFile(publicKeyPath, tmpCreateCertResponse.KeyPair.PublicKey);

                // policy（ThingのActionに対する権限）を作る
                var tmpCreateThingPolicyResponse = awsIoT.CreatePolicy(new CreatePolicyRequest
                {
                    PolicyName = policyName,
                    PolicyDocument = policySetting
                });
                assertHttpStatus(tmpCreateThingPolicyResponse);

                // 作った証明書にポリシーをつけて、thingにくっつけます
                attachCertSettings(tmpCreateCertResponse.CertificateArn, tmpCreateThingResponse.ThingName, tmpCreateThingPolicyResponse.PolicyName);
                return;
            }
            catch (Exception  e)
            {
                // Each rollback step has its own try so one failure does not skip the rest.
                // removeThing also detaches and removes the linked certificate, so the later calls
                // cover a certificate or policy that was never linked to the thing.
                try
                { 
                    removeThing(thingName);
                }
                catch { }

                try
                { 
                    removeCert(certArn);
                }
                catch { }

                try
                {
                    removePolicy(policyName);
                }
                catch { }

                // The original failure is rethrown after cleanup, and any exception from the
                // cleanup itself is dropped.
                throw e;
            }
        }

        /// <summary>
        /// IoT Thingを削除する。
        /// 存在しない場合は例外を発生させる
        /// </summary>
        /// <param name="thingName">AWS IoT thingName.</param>
        public void removeThing(string thingName)
        {
            // Unlike createThing's rollback, a direct call for an unknown name fails instead of
            // doing nothing.
            if (!getThingList().Contains(thingName))
            {
                throw new ArgumentException(Resources.ThingNotFoundError, nameof(thingName));
            }

            // thingにくっつけたものを外していきます
            var listThingPrincipalsResponse = awsIoT.ListThingPrincipals(thingName);
            assertHttpStatus(listThingPrincipalsResponse);
            // Each principal must be detached first, because removeCert returns early for a
            // certificate that any thing still uses.
            foreach (var principal in listThingPrincipalsResponse.Principals)
            {
                var detachThingPrincipalResponse = awsIoT.DetachThingPrincipal(thingName, principal);
                assertHttpStatus(detachThingPrincipalResponse);

                removeCert(principal);
            }

            //thingを削除
            var tmpdeleteThingResponse = awsIoT.DeleteThing(thingName);
            assertHttpStatus(tmpdeleteThingResponse);
        }

        /// <summary>
        /// Things一覧を取得
        /// </summary>
        public List<string> getThingList()
        {
            // After Dispose the client field is null, so the call yields null and an empty list is
            // returned instead of a request.
            var listThingsResponse = awsIoT?.ListThings();
            if (listThingsResponse == null)
            {
                return new List<string>();
            }
            assertHttpStatus(listThingsResponse);
            return listAllPages(listThingsResponse).Select(thing =>
            {
                return thing.ThingName;
            }).ToList();
        }

        /// <summary>
        /// Policy一覧を取得
        /// </summary>
        public List<string> getPolicyList()
        {
            var listPolicyResponse = awsIoT?.ListPolicies();

            assertHttpStatus(listPolicyResponse);
            return listAllPages(listPolicyResponse).Select(policy =>
            {
                return policy.PolicyName;
            }).ToList();
        }

        /// <summary>
        /// 証明書一覧を取得
        /// </summary>
        public List<string> getCertList()
        {
            var listCertificatesResponse = awsIoT?.ListCertificates();
            assertHttpStatus(listCertificatesResponse);
            return listAllPages(listCertificatesResponse).Select(cert =>
            {
                // Each entry shows only the first five characters of the ID, e.g.
                // "a1b2c...:<creation date>, ACTIVE".
                return $"{cert.CertificateId.Substring(0, 5)}...:{cert.CreationDate.ToString()}, {cert.Status}";
            }).ToList();
        }

        /// <summary>
        /// 全証明書を削除
        /// </summary>
        public void AWSIoTCertGC()
        {
            // Despite the name, certificates still attached to a thing survive, because removeCert
            // returns early for them.
            var listCertificatesResponse = awsIoT.ListCertificates();
            assertHttpStatus(listCertificatesResponse);
            foreach (var cert in listAllPages(listCertificatesResponse))
            {
                removeCert(cert.CertificateArn);
            }
        }

        /// <summary>
        /// 全ポリシーを削除
        /// </summary>
        public void AWSIoTPolicyGC()
        {
            // Only policies with no attached principal are deleted; the rest are kept by
            // removePolicy.
            var listPoliciesResponse = awsIoT.ListPolicies();
            assertHttpStatus(listPoliciesResponse);
            foreach (var policy in listAllPages(listPoliciesResponse))
            {
                removePolicy(policy.PolicyName);
            }
        }

        /// <summary>
        /// ThingにA証明書とポリシーを付けます
        /// </summary>
        private void attachCertSettings(string certArn, string thingName, string policyName)
        {
            // The certificate is attached to the thing first and then gets the policy; both calls
            // need the certificate ARN as principal.
            var attachThingPrincipalResponse = awsIoT.AttachThingPrincipal(new AttachThingPrincipalRequest
            {
                ThingName = thingName,
                Principal = certArn
            });
            assertHttpStatus(attachThingPrincipalResponse);

            // 新規証明書にポリシーをアタッチ
            var attachPrincipalPolicyResponse = awsIoT.AttachPrincipalPolicy(new AttachPrincipalPolicyRequest()
            {
                PolicyName = policyName,
                Principal = certArn
            });
            assertHttpStatus(attachPrincipalPolicyResponse);
        }

        /// <summary>
        /// 証明書と結びついたポリシーをすべて削除、証明書を失効、削除
        /// </summary>
        private void removeCert(string certArn)
        {
            // 証明書に属するインスタンスを調べ、なけれといを進める
            var listPrincipalThingsResponse = awsIoT.ListPrincipalThings(certArn);
            assertHttpStatus(listPrincipalThingsResponse);
            // A certificate any thing still uses is left untouched, together with its policies.
            if (1 <= listPrincipalThingsResponse.Things.Count())
            {
                return;
            }

            // 該当の証明書をつかっているポリシーを探す
            var listPrincipalPoliciesResponse = awsIoT.ListPrincipalPolicies(certArn);
            assertHttpStatus(listPrincipalPoliciesResponse);
            
            // 検出したポリシーはすべて外し、削除していく
            foreach (var policy in listPrincipalPoliciesResponse.Policies)
            {
                // Detaching first lets removePolicy see the policy as unused; a policy still
                // attached to another certificate is kept.
                var detachPrincipalPolicyResponse = awsIoT.DetachPrincipalPolicy(policy.PolicyName, certArn);
                assertHttpStatus(detachPrincipalPolicyResponse);

                // 本体を削除
                removePolicy(policy.PolicyName);
            }

            //  該当の証明書を探す
            var listCertificatesResponse = awsIoT.ListCertificates();
            // UpdateCertificate and DeleteCertificate take the certificate ID rather than the ARN,
            // so every page of certificates is scanned to map the ARN to its ID.
            assertHttpStatus(listCertificatesResponse);

            // 該当の証明書を見つけたときだけ、失効して削除していく
            foreach (var tmpCertId in listAllPages(listCertificatesResponse).Where((tmpCert) => tmpCert.CertificateArn == certArn).Select((tmpCert) => tmpCert.CertificateId))
            {
                // 失効
                var updateCertificateResponse = awsIoT.UpdateCertificate(tmpCertId, CertificateStatus.INACTIVE);
                // The certificate is set INACTIVE first because AWS IoT does not delete an active
                // certificate.
                assertHttpStatus(updateCertificateResponse);

                //　削除
                var deleteCertificateResponse = awsIoT.DeleteCertificate(tmpCertId);
                assertHttpStatus(deleteCertificateResponse);
            }
        }

        /// <summary>
        /// 引数のドキュメント名のポリシーを削除
        /// </summary>
        private void removePolicy(string policyName)
        {
            // ポリシーを使っているものがなにもなかったら削除
            var listPolicyPrincipalsResponse = awsIoT.ListPolicyPrincipals(new ListPolicyPrincipalsRequest
            {
                PolicyName = policyName
            });
            assertHttpStatus(listPolicyPrincipalsResponse);
            // Deleted only when no principal uses it; otherwise the call succeeds without changing
            // anything.
            if (listPolicyPrincipalsResponse.Principals.Count() == 0) 
            {
                var deletePolicyResponse = awsIoT.DeletePolicy(policyName);
                assertHttpStatus(deletePolicyResponse);
            }
        }

        /// <summary>
        /// Thing一覧の全ページ
        /// </summary>
        private List<ThingAttribute> listAllPages(ListThingsResponse response)
        {
            // Things page with NextToken, while the policy and certificate overloads below page
            // with NextMarker.
            return listAllPages(response, r => r.Things, r => r.NextToken, token => awsIoT.ListThings(new ListThingsRequest { NextToken = token }));
        }

        /// <summary>
        /// Policy一覧の全ページ
        /// </summary>
        private List<Policy> listAllPages(ListPoliciesResponse response)
        {
            return listAllPages(response, r => r.Policies, r => r.NextMarker, marker => awsIoT.ListPolicies(new ListPoliciesRequest { Marker = marker }));
        }

        /// <summary>
        /// 証明書一覧の全ページ
        /// </summary>
        private List<Certificate> listAllPages(ListCertificatesResponse response)
        {
            return listAllPages(response, r => r.Certificates, r => r.NextMarker, marker => awsIoT.ListCertificates(new ListCertificatesRequest { Marker = marker }));
        }

        /// <summary>
        /// 一覧の最初のページに、続くページ（NextToken・NextMarker）の項目をすべてつなげる
        /// </summary>
        private List<TItem> listAllPages<TResponse, TItem>(TResponse response, Func<TResponse, List<TItem>> items, Func<TResponse, string> nextPage, Func<string, TResponse> listPage) where TResponse : AmazonWebServiceResponse
        {
            // The first page was already checked by the caller, so only follow-up pages are
            // asserted in the loop.
            var all = new List<TItem>(items(response));
            // Runs until a page has no marker, e.g. a first page returning marker "m1" and a
            // second returning none makes one extra call and joins both pages.
            while (!string.IsNullOrEmpty(nextPage(response)))
            {
                response = listPage(nextPage(response));
                assertHttpStatus(response);
                all.AddRange(items(response));
            }
            return all;
        }

        /// <summary>
        /// CaをDownloadする
        /// </summary>
        private byte[] downloadData(string url)
        {
            // プロキシ設定なども、エンドポイントの設定から流用する
            using (WebClient wc = new WebClient()
            {
                Proxy = awsIoT.Config.GetWebProxy()
            })
            {
                // The bytes are later decoded as ASCII by saveFile and written as UTF-8 without a
                // BOM, so ASCII text keeps every byte while any byte above 0x7F becomes '?'.
                return wc.DownloadData(url);
            }
        }

        /// <summary>
        /// ファイルの保存
        /// </summary>
        private void saveFile(string fileName, string content)
        {
            // A relative name resolves against the process's current directory, and missing parent
            // folders are created first.
            var filePath = Path.GetFullPath(fileName);
            var dirName = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            // UTF-8で保存
            using (StreamWriter sw = new StreamWriter(filePath, false, new UTF8Encoding(false)))
            {
                // Existing files are overwritten, and the output has no byte order mark.
                sw.Write(content);
            }
        }

        /// <summary>
        ///  ファイルの保存
        /// </summary>
        private void saveFile(string fileName, byte[] content)
        {
            // Ascii で保存
            saveFile(fileName, Encoding.ASCII.GetString(content));
        }

        /// <summary>
        /// HTTPステータスが想定外だった時にエラーを発生させる
        /// </summary>
        /// <param name="response"></param>
        public void assertHttpStatus(AmazonWebServiceResponse response)
        {
            var httpStatus = response.HttpStatusCode;
            // Any status other than 200, including other 2xx codes, raises a WebException whose
            // message carries the status name.
            if (httpStatus != HttpStatusCode.OK)
            {
                throw new WebException(string.Format(Resources.HttpStatusError, httpStatus.ToString()));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Resources are already released, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false (from the finalizer), no managed object such as the client is
        /// touched; only the flag is set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (awsIoT != null)
                {
                    awsIoT.Dispose();
                    // Clearing the field makes getThingList return an empty list after disposal.
                    awsIoT = null;
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Only runs if Dispose was never called.
        /// </summary>
        ~AWSIoTConfig()
        {
            Dispose(false);
        }
    }
}
