/*
 * Decides whether a platform reply is an explicit material-size rejection and, if it is, attaches
 * a hashed evidence record to an exception; it also reads an auto-repair flag from a JSON settings
 * document. IsExplicitSizeMessage is the text test that gates Attach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    internal static class MaterialPlatformVerdict {
        internal const string EvidenceKey = "MaterialPlatformSizeResponse";
        internal static bool IsExplicitSizeMessage(string message) {
            // ASCII spaces and ideographic spaces (U+3000) are removed first, so phrases split by
            // either kind of space still match, and both full-width and ASCII parentheses are
            // accepted; null never matches.
            message = (message ?? "").Replace(" ", "").Replace("\u3000", "");
            return message.Contains("视频尺寸错误") || message.Contains("素材尺寸比例不符合规范")
                || message.Contains("素材尺寸（宽度）不符合规范") || message.Contains("素材尺寸(宽度)不符合规范")
                || message.Contains("素材尺寸（高度）不符合规范") || message.Contains("素材尺寸(高度)不符合规范");
        }
        internal static void Attach(Exception error, string stage, int http, string code, string message, string body) {
            if (http < 200 || http >= 300 || string.IsNullOrWhiteSpace(code) || code == "0" || string.IsNullOrEmpty(body)
                || !IsExplicitSizeMessage(message)) return;
            string hash;
            // Only the 64-character lowercase hex SHA-256 of the UTF-8 body goes into the
            // evidence, not the body itself.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(body)))
                .Replace("-", "").ToLowerInvariant();
            error.Data[EvidenceKey] = new JavaScriptSerializer().Serialize(new OneCutRemoteEvidence {
                AtUtc = DateTime.UtcNow, Stage = stage, HttpStatus = http, PlatformCode = code, ResponseSha256 = hash,
                FailureType = "PLATFORM_SIZE_REJECTED", FailureReason = message, Accepted = false
            });
        }
        internal static bool Automatic(string json) {
            try {
                // A parse failure, a non-object root or a false Owns check all end in false; only
                // a literal boolean true enables automatic repair.
                Dictionary<string, object> dto = new JavaScriptSerializer().DeserializeObject(json ?? "{}") as Dictionary<string, object>;
                object value; return MaterialManagerPolicy.Owns(json) && dto.TryGetValue("material_auto_repair_on_rejection", out value) && Equals(value, true);
            } catch { return false; }
        }
    }
}
