using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace YysHelper.Core.Licensing;

/// <summary>验证 ECDSA P-256 签名的 license token（公钥为 JWK）。</summary>
public static class LicenseTokenValidator
{
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static bool TryValidate(
        string? token,
        string? publicKeyJwk,
        out LicenseTokenPayload? payload,
        out string error)
    {
        payload = null;
        error = "";
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyJwk))
        {
            error = "授权信息不完整";
            return false;
        }

        var parts = token.Split('.');
        if (parts.Length != 2)
        {
            error = "授权令牌格式错误";
            return false;
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Base64UrlDecode(parts[0]);
            signatureBytes = Base64UrlDecode(parts[1]);
        }
        catch
        {
            error = "授权令牌编码错误";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(publicKeyJwk);
            var root = doc.RootElement;
            if (!string.Equals(root.GetProperty("crv").GetString(), "P-256", StringComparison.OrdinalIgnoreCase))
            {
                error = "公钥曲线不支持";
                return false;
            }

            var x = Base64UrlDecode(root.GetProperty("x").GetString() ?? "");
            var y = Base64UrlDecode(root.GetProperty("y").GetString() ?? "");
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y }
            };
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportParameters(parameters);

            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                error = "授权签名无效";
                return false;
            }
        }
        catch
        {
            error = "公钥或签名校验失败";
            return false;
        }

        try
        {
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes, PayloadOptions);
        }
        catch
        {
            error = "授权内容无法解析";
            return false;
        }

        if (payload is null || payload.V != 1)
        {
            error = "授权版本不支持";
            return false;
        }

        return true;
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        var pad = (4 - s.Length % 4) % 4;
        s += new string('=', pad);
        return Convert.FromBase64String(s);
    }
}
