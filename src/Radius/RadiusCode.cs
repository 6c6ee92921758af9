namespace Ixrivex.AuthProxy.Radius;

/// <summary>The packet codes the proxy takes or sends (RFC 2865, 2866, 5997).</summary>
public enum RadiusCode : byte
{
    AccessRequest = 1,
    AccessAccept = 2,
    AccessReject = 3,
    AccountingRequest = 4,
    AccountingResponse = 5,
    AccessChallenge = 11,
    StatusServer = 12,
}
