/*
 * Builds and checks the messages of a signed, multi-step video upload against a VOD gateway.
 * Temporary credentials come from TryParseCredentials. CreateApplyParameters and Sign then form
 * the apply request, and TryParseApplyResponse picks an upload host, store URI, authorization and
 * session key. After the raw upload, ValidateRawUploadResponse compares the returned CRC32 with
 * ComputeCrc32 of the local file. Finally, CreateCommitParameters, BuildCommitBody (or the audio
 * variant) and Sign form the commit, whose response TryParseCommitResponse matches by video id and
 * file size. The session key and video id from the apply step must be carried into the commit
 * step. Apart from constants, the only shared state is the read-only CRC table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Filled only from one upload node and one store entry that both passed the checks in
    /// TryParseApplyResponse.
    /// </summary>
    internal sealed class QianchuanVodApplyUploadResult
    {
        public string VideoId { get; set; }
        public string UploadHost { get; set; }
        public string StoreUri { get; set; }
        public string UploadAuthorization { get; set; }
        public string SessionKey { get; set; }
    }

    /// <summary>
    /// Copied from the commit result item whose Vid matched, and returned only after its size
    /// equalled the expected local size.
    /// </summary>
    internal sealed class QianchuanVodCommitUploadResult
    {
        public string VideoId { get; set; }
        public string StoreUri { get; set; }
        public string PosterUri { get; set; }
        public string Md5 { get; set; }
        public string Format { get; set; }
        public string Codec { get; set; }
        public long Size { get; set; }
        public long BitRate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Duration { get; set; }
    }

    /// <summary>
    /// CanonicalQuery is the sorted, encoded query that went into the signature, so the query sent
    /// on the wire must match it for the signature to verify. ContentSha256 is empty when no body
    /// was signed.
    /// </summary>
    internal sealed class QianchuanVodSignedRequest
    {
        public string Authorization { get; set; }
        public string AmzDate { get; set; }
        public string SecurityToken { get; set; }
        public string ContentSha256 { get; set; }
        public string CanonicalQuery { get; set; }
    }

    internal static class QianchuanVodProtocol
    {
        public const string Region = "cn-north-1";
        public const string ServiceName = "vod";
        public const string SpaceName = "ecom_markting";
        public const string VodGateway = "https://vod.bytedanceapi.com/";
        /// <summary>
        /// Computed once when the type initializes and read by ComputeCrc32 for every byte.
        /// </summary>
        private static readonly uint[] Crc32Table = CreateCrc32Table();

        /// <summary>
        /// Requires the success envelope read by TryReadSuccess, then data.result, then both
        /// platform times. On any failure, credentials stay null and error holds a message, so
        /// callers never receive a half-filled object.
        /// </summary>
        public static bool TryParseCredentials(
            string json,
            DateTime receivedAtUtc,
            out QianchuanVodCredentials credentials,
            out string error)
        {
            credentials = null;
            error = string.Empty;
            Dictionary<string, object> root;
            if (!QianchuanImageProtocolParser.TryReadSuccess(json, out root, out error))
            {
                return false;
            }

            Dictionary<string, object> data = Object(root, "data");
            Dictionary<string, object> result = Object(data, "result");
            if (result == null)
            {
                error = "临时上传凭证响应缺少 data.result。";
                return false;
            }

            DateTime currentUtc;
            DateTime expiresUtc;
            // A missing field reads as an empty string, which fails to parse, so both times are
            // mandatory.
            if (!TryParsePlatformTime(Scalar(result, "CurrentTime"), out currentUtc)
                || !TryParsePlatformTime(Scalar(result, "ExpiredTime"), out expiresUtc))
            {
                error = "临时上传凭证缺少有效时间。";
                return false;
            }

            credentials = new QianchuanVodCredentials
            {
                AccessKeyId = Scalar(result, "AccessKeyId"),
                SecretAccessKey = Scalar(result, "SecretAccessKey"),
                SessionToken = Scalar(result, "SessionToken"),
                ExpiresUtc = expiresUtc,
                ServerTimeOffset = currentUtc - DateTime.SpecifyKind(receivedAtUtc, DateTimeKind.Utc)
            };
            if (!credentials.IsUsable(DateTime.SpecifyKind(receivedAtUtc, DateTimeKind.Utc)))
            {
                // Cleared so a rejected object cannot leak to the caller.
                credentials = null;
                error = "千川返回的临时上传凭证无效或即将过期。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws instead of returning an error. fileSize must be positive, and nonce must be 6 to
        /// 32 lowercase letters or digits. The size is written with the invariant culture, so
        /// 1048576 becomes "1048576" with no group separators.
        /// </summary>
        public static Dictionary<string, string> CreateApplyParameters(long fileSize, string nonce)
        {
            if (fileSize <= 0)
            {
                throw new ArgumentOutOfRangeException("fileSize");
            }
            if (!Regex.IsMatch(nonce ?? string.Empty, "^[a-z0-9]{6,32}$"))
            {
                throw new ArgumentException("invalid upload nonce", "nonce");
            }

            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Action", "ApplyUploadInner" },
                { "Version", "2020-11-19" },
                { "SpaceName", SpaceName },
                { "FileType", "video" },
                { "IsInner", "1" },
                { "NeedFallback", "true" },
                { "FileSize", fileSize.ToString(CultureInfo.InvariantCulture) },
                { "s", nonce }
            };
        }

        /// <summary>
        /// Carries no body fields; the session key travels in the JSON built by BuildCommitBody.
        /// </summary>
        public static Dictionary<string, string> CreateCommitParameters()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Action", "CommitUploadInner" },
                { "Version", "2020-11-19" },
                { "SpaceName", SpaceName }
            };
        }

        /// <summary>
        /// Returns an empty string for a blank session key, so callers can detect that case before
        /// signing. The video body asks for the GetMeta and Snapshot functions; the audio variant
        /// below asks only for GetMeta.
        /// </summary>
        public static string BuildCommitBody(string sessionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                return string.Empty;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "SessionKey", sessionKey },
                {
                    "Functions",
                    new object[]
                    {
                        new Dictionary<string, object> { { "name", "GetMeta" } },
                        new Dictionary<string, object>
                        {
                            { "name", "Snapshot" },
                            { "input", new Dictionary<string, object> { { "SkipBlackDetect", true } } }
                        }
                    }
                },
                { "EnableDuplicationStrategy", true }
            });
        }

        /// <summary>
        /// Same envelope as BuildCommitBody but without Snapshot. It uses the serializer's default
        /// limits.
        /// </summary>
        public static string BuildAudioCommitBody(string sessionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                return string.Empty;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "SessionKey", sessionKey },
                {
                    "Functions",
                    new object[]
                    {
                        new Dictionary<string, object> { { "name", "GetMeta" } }
                    }
                },
                { "EnableDuplicationStrategy", true }
            });
        }

        /// <summary>
        /// Pairs keep the dictionary's enumeration order, and a null value becomes an empty string.
        /// An empty or null dictionary gives an empty string rather than the bare gateway URL.
        /// </summary>
        public static string BuildGatewayUrl(IDictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }

            return VodGateway + "?" +
                string.Join("&", parameters.Select(pair => EncodeQueryComponent(pair.Key)
                    + "=" + EncodeQueryComponent(pair.Value)).ToArray());
        }

        /// <summary>
        /// Builds an AWS4-HMAC-SHA256 signature: a canonical request is hashed into a string to
        /// sign, which is then signed with a key derived from the secret, date, region and service.
        /// It throws when credentials are null or unusable at the current clock time, or when the
        /// method is neither GET nor POST after trimming and upper-casing, so " post " is accepted.
        /// </summary>
        public static QianchuanVodSignedRequest Sign(
            string method,
            string path,
            IDictionary<string, string> parameters,
            string body,
            QianchuanVodCredentials credentials,
            DateTime signingTimeUtc)
        {
            if (credentials == null || !credentials.IsUsable(DateTime.UtcNow))
            {
                throw new InvalidOperationException("VOD credentials are unavailable or expired.");
            }
            method = (method ?? string.Empty).Trim().ToUpperInvariant();
            if (method != "GET" && method != "POST")
            {
                throw new ArgumentException("unsupported VOD method", "method");
            }
            // A blank path is signed as "/".
            path = string.IsNullOrWhiteSpace(path) ? "/" : path;
            signingTimeUtc = signingTimeUtc.ToUniversalTime();
            string amzDate = signingTimeUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string shortDate = signingTimeUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // A null body means no payload header. An empty string body still gets the hash of
            // zero bytes and the x-amz-content-sha256 header.
            string contentHash = body == null ? string.Empty : Sha256Hex(Encoding.UTF8.GetBytes(body));
            // The ordinal sorted dictionary keeps header names in the order the canonical form
            // needs. The names are already lowercase, so the later ToLowerInvariant calls do not
            // reorder them.
            SortedDictionary<string, string> signedHeaders = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "x-amz-date", amzDate },
                { "x-amz-security-token", credentials.SessionToken }
            };
            if (body != null)
            {
                signedHeaders.Add("x-amz-content-sha256", contentHash);
            }

            // Each header becomes "name:value" with whitespace runs collapsed. The lines are
            // joined by newlines and end with a trailing newline, which leaves an empty line
            // before the signed header names in the canonical request.
            string canonicalHeaders = string.Join("\n", signedHeaders.Select(header =>
                header.Key.ToLowerInvariant() + ":" + CanonicalHeaderValue(header.Value)).ToArray()) + "\n";
            string signedHeaderNames = string.Join(";", signedHeaders.Keys
                .Select(key => key.ToLowerInvariant()).ToArray());
            string queryString = CanonicalQuery(parameters);
            // When no body is sent, the payload hash is still required and is the hash of zero
            // bytes.
            string payloadHash = body == null ? Sha256Hex(new byte[0]) : contentHash;
            string canonicalRequest = string.Join("\n", new[]
            {
                method,
                path,
                queryString,
                canonicalHeaders,
                signedHeaderNames,
                payloadHash
            });
            // The date part comes from the same signing time as amzDate, so the scope and the
            // x-amz-date header always agree.
            string credentialScope = shortDate + "/" + Region + "/" + ServiceName + "/aws4_request";
            string stringToSign = string.Join("\n", new[]
            {
                "AWS4-HMAC-SHA256",
                amzDate,
                credentialScope,
                Sha256Hex(Encoding.UTF8.GetBytes(canonicalRequest))
            });

            // Each step uses the previous step's output as its HMAC key: secret then date, then
            // region, then service, then "aws4_request". The last key signs stringToSign.
            byte[] dateKey = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + credentials.SecretAccessKey), shortDate);
            byte[] regionKey = HmacSha256(dateKey, Region);
            byte[] serviceKey = HmacSha256(regionKey, ServiceName);
            byte[] signingKey = HmacSha256(serviceKey, "aws4_request");
            string signature = ToHex(HmacSha256(signingKey, stringToSign));
            return new QianchuanVodSignedRequest
            {
                Authorization = "AWS4-HMAC-SHA256 Credential=" + credentials.AccessKeyId + "/" + credentialScope
                    + ", SignedHeaders=" + signedHeaderNames + ", Signature=" + signature,
                AmzDate = amzDate,
                SecurityToken = credentials.SessionToken,
                ContentSha256 = body == null ? string.Empty : contentHash,
                CanonicalQuery = queryString
            };
        }

        /// <summary>
        /// A platform error object in ResponseMetadata fails the whole response before any node is
        /// read. Otherwise, the first node with a Vid of 8 to 80 characters from [A-Za-z0-9_-], an
        /// allowed host, a session key and StoreInfos is used together with its first store whose
        /// URI is safe and whose Auth is present. Entries that are not objects are skipped, and a
        /// store that is not an object reads as empty fields and is skipped too.
        /// </summary>
        public static bool TryParseApplyResponse(
            string json,
            out QianchuanVodApplyUploadResult result,
            out string error)
        {
            result = null;
            error = string.Empty;
            Dictionary<string, object> root;
            if (!TryReadObject(json, out root))
            {
                error = "VOD 申请上传响应无法解析。";
                return false;
            }
            Dictionary<string, object> metadata = Object(root, "ResponseMetadata");
            Dictionary<string, object> platformError = Object(metadata, "Error");
            if (platformError != null)
            {
                // Message is preferred; Code is used only when Message is blank.
                error = "VOD 申请上传失败：" + FirstNonEmpty(Scalar(platformError, "Message"), Scalar(platformError, "Code"));
                return false;
            }

            Dictionary<string, object> payload = Object(root, "Result");
            Dictionary<string, object> address = Object(payload, "InnerUploadAddress");
            object[] nodes = Array(address, "UploadNodes");
            if (nodes == null)
            {
                error = "VOD 申请上传没有返回可用节点。";
                return false;
            }
            foreach (object nodeValue in nodes)
            {
                Dictionary<string, object> node = nodeValue as Dictionary<string, object>;
                if (node == null)
                {
                    continue;
                }
                string videoId = Scalar(node, "Vid");
                string host = Scalar(node, "UploadHost");
                string sessionKey = Scalar(node, "SessionKey");
                object[] storeInfos = Array(node, "StoreInfos");
                if (!Regex.IsMatch(videoId ?? string.Empty, "^[A-Za-z0-9_-]{8,80}$")
                    || !IsAllowedUploadHost(host)
                    || string.IsNullOrWhiteSpace(sessionKey)
                    || storeInfos == null)
                {
                    continue;
                }
                foreach (object storeValue in storeInfos)
                {
                    Dictionary<string, object> store = storeValue as Dictionary<string, object>;
                    string storeUri = Scalar(store, "StoreUri");
                    string authorization = Scalar(store, "Auth");
                    if (!IsSafeStoreUri(storeUri) || string.IsNullOrWhiteSpace(authorization))
                    {
                        continue;
                    }
                    result = new QianchuanVodApplyUploadResult
                    {
                        VideoId = videoId,
                        UploadHost = host,
                        StoreUri = storeUri,
                        UploadAuthorization = authorization,
                        SessionKey = sessionKey
                    };
                    return true;
                }
            }

            // Reached when no node and store pair passed every check, including when the node list
            // is empty.
            error = "VOD 申请上传没有返回完整的上传地址、授权或会话键。";
            return false;
        }

        /// <summary>
        /// The code must read exactly "2000". Because Scalar converts numbers, a JSON number 2000
        /// passes as well as the string "2000". The CRC comparison ignores case, so "ABCDEF01"
        /// matches the lowercase output of ComputeCrc32.
        /// </summary>
        public static bool ValidateRawUploadResponse(string json, string expectedCrc32, out string error)
        {
            error = string.Empty;
            Dictionary<string, object> root;
            if (!TryReadObject(json, out root))
            {
                error = "VOD 文件流响应无法解析。";
                return false;
            }
            if (!string.Equals(Scalar(root, "code"), "2000", StringComparison.Ordinal))
            {
                error = "VOD 文件流上传失败：" + FirstNonEmpty(Scalar(root, "message"), Scalar(root, "code"));
                return false;
            }
            Dictionary<string, object> data = Object(root, "data");
            string returnedCrc = Scalar(data, "crc32");
            if (!string.Equals(returnedCrc, expectedCrc32 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                error = "VOD 返回的 CRC32 与本地文件不一致。";
                return false;
            }
            return true;
        }

        public static bool TryParseCommitResponse(
            string json,
            string expectedVideoId,
            long expectedSize,
            out QianchuanVodCommitUploadResult result,
            out string error)
        {
            return TryParseMediaCommitResponse(json, expectedVideoId, expectedSize, false, out result, out error);
        }

        public static bool TryParseAudioCommitResponse(
            string json,
            string expectedVideoId,
            long expectedSize,
            out QianchuanVodCommitUploadResult result,
            out string error)
        {
            return TryParseMediaCommitResponse(json, expectedVideoId, expectedSize, true, out result, out error);
        }

        /// <summary>
        /// Uses the first Results item whose Vid equals expectedVideoId, ignoring case. If that
        /// item's size is wrong, the method fails at once and does not look at later items. A
        /// returned size of 1048575 against an expected 1048576 fails, and an expected size of 0
        /// always fails.
        /// </summary>
        private static bool TryParseMediaCommitResponse(
            string json,
            string expectedVideoId,
            long expectedSize,
            bool audioOnly,
            out QianchuanVodCommitUploadResult result,
            out string error)
        {
            result = null;
            error = string.Empty;
            Dictionary<string, object> root;
            if (!TryReadObject(json, out root))
            {
                error = "VOD 完成上传响应无法解析。";
                return false;
            }
            Dictionary<string, object> metadata = Object(root, "ResponseMetadata");
            Dictionary<string, object> platformError = Object(metadata, "Error");
            if (platformError != null)
            {
                error = "VOD 完成上传失败：" + FirstNonEmpty(Scalar(platformError, "Message"), Scalar(platformError, "Code"));
                return false;
            }

            Dictionary<string, object> payload = Object(root, "Result");
            object[] commitResults = Array(payload, "Results");
            if (commitResults == null)
            {
                error = "VOD 完成上传没有返回视频结果。";
                return false;
            }
            foreach (object resultValue in commitResults)
            {
                Dictionary<string, object> item = resultValue as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                if (!string.Equals(Scalar(item, "Vid"), expectedVideoId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Dictionary<string, object> meta = Object(item, "VideoMeta");
                long returnedSize = LongInteger(meta, "Size");
                if (returnedSize <= 0 || expectedSize <= 0 || returnedSize != expectedSize)
                {
                    error = "VOD 完成上传返回的文件大小与本地文件不一致。";
                    return false;
                }
                result = new QianchuanVodCommitUploadResult
                {
                    VideoId = Scalar(item, "Vid"),
                    StoreUri = Scalar(meta, "Uri"),
                    PosterUri = Scalar(item, "PosterUri"),
                    Md5 = Scalar(meta, "Md5"),
                    Format = Scalar(meta, "Format"),
                    Codec = Scalar(meta, "Codec"),
                    Size = returnedSize,
                    BitRate = LongInteger(meta, "Bitrate"),
                    Width = Integer(meta, "Width"),
                    Height = Integer(meta, "Height"),
                    Duration = Double(meta, "Duration")
                };
                // Audio results skip the width and height check, but both kinds need a positive
                // duration and a store URI taken from VideoMeta.Uri.
                if ((!audioOnly && (result.Width <= 0 || result.Height <= 0)) || result.Duration <= 0
                    || string.IsNullOrWhiteSpace(result.StoreUri))
                {
                    // The partially filled result is dropped so it cannot be returned with an
                    // error.
                    result = null;
                    error = audioOnly ? "VOD 完成上传没有返回完整的音频元数据。" : "VOD 完成上传没有返回完整的视频元数据。";
                    return false;
                }
                return true;
            }
            // No item carried the expected Vid, or Results held no objects at all.
            error = "VOD 完成上传没有返回本次视频 VID。";
            return false;
        }

        /// <summary>
        /// Reads from the stream's current position to its end in 1 MiB chunks, leaving the
        /// position at the end and the stream open. It uses the reflected polynomial with an
        /// initial and final XOR of all ones and returns eight lowercase hex digits. An empty
        /// stream gives "00000000", because 0xffffffff ^ 0xffffffff is 0.
        /// </summary>
        public static string ComputeCrc32(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                throw new ArgumentException("readable stream required", "stream");
            }

            uint crc = 0xffffffff;
            byte[] buffer = new byte[1048576];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    // The low byte of the running value XOR the input byte selects a table entry,
                    // which is folded into the value shifted right by 8 bits.
                    crc = (crc >> 8) ^ Crc32Table[(crc ^ buffer[i]) & 0xff];
                }
            }
            return (crc ^ 0xffffffff).ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The trimmed host must be two or more dot-separated labels of letters, digits and inner
        /// hyphens, so a scheme, port, path or trailing dot fails. It must then be vodupload.com,
        /// end in ".vodupload.com", or equal one of the two listed hosts. "up-1.vodupload.com"
        /// passes, while "vodupload.com.other.net" fails the suffix test.
        /// </summary>
        public static bool IsAllowedUploadHost(string host)
        {
            string value = (host ?? string.Empty).Trim();
            if (!Regex.IsMatch(value, @"^[A-Za-z0-9]+(?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9]+(?:[A-Za-z0-9-]*[A-Za-z0-9])?)+$"))
            {
                return false;
            }
            return value.EndsWith(".vodupload.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "vodupload.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "tos-lq-x.bytedancevod.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "tos-lf-x.snssdk.com", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSafeStoreUri(string value)
        {
            // Exactly one slash is allowed. The prefix needs at least one character from
            // [A-Za-z0-9_-] and the rest needs 8 to 256 of them, so "bucket/abcd1234" passes but
            // "a/b/cdefghij" and "bucket/short" fail.
            if (!Regex.IsMatch(value ?? string.Empty, "^[A-Za-z0-9_-]+/[A-Za-z0-9_-]{8,256}$"))
            {
                return false;
            }
            return (value ?? string.Empty).IndexOf("..", StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Drops pairs with null values, sorts by key ordinally (uppercase letters before
        /// lowercase) and encodes each side. For the apply parameters this gives Action, FileSize,
        /// FileType, IsInner, NeedFallback, SpaceName, Version and then s.
        /// </summary>
        private static string CanonicalQuery(IDictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }
            return string.Join("&", parameters
                .Where(pair => pair.Value != null)
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => EncodeQueryComponent(pair.Key) + "=" + EncodeQueryComponent(pair.Value))
                .ToArray());
        }

        /// <summary>
        /// Null becomes an empty string. The replacements make the result independent of how
        /// EscapeDataString treats these characters: "~" always ends up literal, and ! ' ( ) *
        /// always end up as uppercase percent escapes.
        /// </summary>
        private static string EncodeQueryComponent(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty)
                .Replace("%7E", "~")
                .Replace("!", "%21")
                .Replace("'", "%27")
                .Replace("(", "%28")
                .Replace(")", "%29")
                .Replace("*", "%2A");
        }

        private static string CanonicalHeaderValue(string value)
        {
            // Collapses each whitespace run to one space and trims, so "a  b " becomes "a b".
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Lowercase hex digest; a null input is hashed as zero bytes.
        /// </summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(bytes ?? new byte[0]));
            }
        }

        private static byte[] HmacSha256(byte[] key, string value)
        {
            // A null key is used as an empty key, and the value is hashed as UTF-8.
            using (HMACSHA256 hmac = new HMACSHA256(key ?? new byte[0]))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte; null gives an empty string.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder((bytes == null ? 0 : bytes.Length) * 2);
            if (bytes != null)
            {
                foreach (byte value in bytes)
                {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Each entry is its index run through eight shift-and-conditional-XOR steps. Entry 0 stays
        /// 0, and entry 128 shifts down to 1 after seven steps, so the last step gives 0xedb88320.
        /// </summary>
        private static uint[] CreateCrc32Table()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < table.Length; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        /// <summary>
        /// Accepts any layout DateTimeOffset parses in the invariant culture and converts it to
        /// UTC. A value without an offset is read as local time. Empty input fails and leaves utc
        /// at DateTime.MinValue.
        /// </summary>
        private static bool TryParsePlatformTime(string value, out DateTime utc)
        {
            utc = DateTime.MinValue;
            DateTimeOffset parsed;
            if (!DateTimeOffset.TryParse(value ?? string.Empty, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out parsed))
            {
                return false;
            }
            utc = parsed.UtcDateTime;
            return true;
        }

        /// <summary>
        /// Rejects blank input and anything over 8 * 1024 * 1024 = 8,388,608 characters before
        /// parsing. It also returns false when parsing throws or when the top level is not an
        /// object, such as a bare array.
        /// </summary>
        private static bool TryReadObject(string json, out Dictionary<string, object> root)
        {
            root = null;
            if (string.IsNullOrWhiteSpace(json) || json.Length > 8 * 1024 * 1024)
            {
                return false;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 160 };
                root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                return root != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null when the key is missing or the value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return TryValue(dictionary, key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Null when the key is missing or the value is not a JSON array, which the serializer
        /// yields as object[].
        /// </summary>
        private static object[] Array(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return TryValue(dictionary, key, out value) ? value as object[] : null;
        }

        /// <summary>
        /// Returns empty for a missing key, null, an array or an object. Numbers and booleans are
        /// converted with the invariant culture, so 2000 becomes "2000" and true becomes "True".
        /// </summary>
        private static string Scalar(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (!TryValue(dictionary, key, out value) || value == null || value is object[]
                || value is Dictionary<string, object>)
            {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static int Integer(Dictionary<string, object> dictionary, string key)
        {
            int result;
            // An empty or non-integer text such as "12.5" yields 0, as does a value outside the
            // int range.
            return int.TryParse(Scalar(dictionary, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                ? result : 0;
        }

        private static long LongInteger(Dictionary<string, object> dictionary, string key)
        {
            long result;
            // Same rules as Integer, widened to long; an empty or unparsable value yields 0.
            return long.TryParse(Scalar(dictionary, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                ? result : 0;
        }

        private static double Double(Dictionary<string, object> dictionary, string key)
        {
            double result;
            // NumberStyles.Float accepts forms such as "12.5" and "1e3". Anything unparsable
            // yields 0, which the commit parser treats as a missing duration.
            return double.TryParse(Scalar(dictionary, key), NumberStyles.Float,
                CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Linear scan with case-insensitive keys, so "vid" finds "Vid". If several keys differ
        /// only in case, the first one in enumeration order wins. A null dictionary or blank key
        /// returns false.
        /// </summary>
        private static bool TryValue(Dictionary<string, object> dictionary, string key, out object value)
        {
            value = null;
            if (dictionary == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            foreach (KeyValuePair<string, object> item in dictionary)
            {
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = item.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when all are blank or the
        /// array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }
    }
}
