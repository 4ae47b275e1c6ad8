namespace TorteFen.Licensing;

public interface IResponseVerifier
{
    bool Verify(string payloadJson, string signatureBase64);
}
