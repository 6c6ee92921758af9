/*
 * The credential kinds told apart: none, PAP, CHAP, both MS-CHAP versions and EAP.
 */
namespace Ixrivex.AuthProxy.Authentication;

public enum CredentialKind
{
    None,
    Pap,
    Chap,
    MsChap,
    MsChapV2,
    Eap,
}
