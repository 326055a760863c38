// Stand-in for the AWS SDK's IoT client (NuGet package AWSSDK.IoT) and for AWS IoT, which can't
// be had here: the request, response and model types that AWSIoTConfig uses, with only the
// properties that it reads or sets.
using System;
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.IoT
{
    /// <summary>
    /// 証明書の状態
    /// </summary>
    public class CertificateStatus : ConstantClass
    {
        public static readonly CertificateStatus ACTIVE = new CertificateStatus("ACTIVE");
        public static readonly CertificateStatus INACTIVE = new CertificateStatus("INACTIVE");

        public CertificateStatus(string value) : base(value)
        {
        }
    }
}

namespace Amazon.IoT.Model
{
    public class ThingAttribute
    {
        public string ThingName { get; set; }
    }

    public class Policy
    {
        public string PolicyName { get; set; }
    }

    public class KeyPair
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
    }

    public class Certificate
    {
        public string CertificateArn { get; set; }
        public string CertificateId { get; set; }
        public DateTime CreationDate { get; set; }
        public CertificateStatus Status { get; set; }
    }

    public class CreateThingRequest
    {
        public string ThingName { get; set; }
    }

    public class CreateKeysAndCertificateRequest
    {
        public bool SetAsActive { get; set; }
    }

    public class CreatePolicyRequest
    {
        public string PolicyName { get; set; }
        public string PolicyDocument { get; set; }
    }

    public class AttachThingPrincipalRequest
    {
        public string ThingName { get; set; }
        public string Principal { get; set; }
    }

    public class AttachPrincipalPolicyRequest
    {
        public string PolicyName { get; set; }
        public string Principal { get; set; }
    }

    public class ListThingsRequest
    {
        public string NextToken { get; set; }
    }

    public class ListPoliciesRequest
    {
        public string Marker { get; set; }
    }

    public class ListCertificatesRequest
    {
        public string Marker { get; set; }
    }

    public class ListPolicyPrincipalsRequest
    {
        public string PolicyName { get; set; }
    }

    public class CreateThingResponse : AmazonWebServiceResponse
    {
        public string ThingName { get; set; }
    }

    public class CreateKeysAndCertificateResponse : AmazonWebServiceResponse
    {
        public string CertificateArn { get; set; }
        public string CertificatePem { get; set; }
        public KeyPair KeyPair { get; set; }
    }

    public class CreatePolicyResponse : AmazonWebServiceResponse
    {
        public string PolicyName { get; set; }
    }

    public class ListThingsResponse : AmazonWebServiceResponse
    {
        public List<ThingAttribute> Things { get; set; }
        public string NextToken { get; set; }
    }

    public class ListPoliciesResponse : AmazonWebServiceResponse
    {
        public List<Policy> Policies { get; set; }
        public string NextMarker { get; set; }
    }

    public class ListCertificatesResponse : AmazonWebServiceResponse
    {
        public List<Certificate> Certificates { get; set; }
        public string NextMarker { get; set; }
    }

    public class ListThingPrincipalsResponse : AmazonWebServiceResponse
    {
        public List<string> Principals { get; set; }
    }

    public class ListPolicyPrincipalsResponse : AmazonWebServiceResponse
    {
        public List<string> Principals { get; set; }
    }

    public class ListPrincipalThingsResponse : AmazonWebServiceResponse
    {
        public List<string> Things { get; set; }
    }

    public class ListPrincipalPoliciesResponse : AmazonWebServiceResponse
    {
        public List<Policy> Policies { get; set; }
    }

    public class DescribeEndpointResponse : AmazonWebServiceResponse
    {
    }

    public class AttachThingPrincipalResponse : AmazonWebServiceResponse
    {
    }

    public class AttachPrincipalPolicyResponse : AmazonWebServiceResponse
    {
    }

    public class DetachThingPrincipalResponse : AmazonWebServiceResponse
    {
    }

    public class DetachPrincipalPolicyResponse : AmazonWebServiceResponse
    {
    }

    public class UpdateCertificateResponse : AmazonWebServiceResponse
    {
    }

    public class DeleteThingResponse : AmazonWebServiceResponse
    {
    }

    public class DeleteCertificateResponse : AmazonWebServiceResponse
    {
    }

    public class DeletePolicyResponse : AmazonWebServiceResponse
    {
    }
}
