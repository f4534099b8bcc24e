// Stand-in for the sign-in part of the maker's account service, as the login window calls it:
// sign-in capabilities, SMS codes (kept here, nothing is sent), SMS sign-in/registration and the
// session refresh, each checking what it is sent and answering with what the client reads.
// Membership, licence activation and device retention are licence checks: they always refuse.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        private static readonly ConcurrentDictionary<string, string> SmsCodes = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> RefreshTokens = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> AccessTokens = new ConcurrentDictionary<string, string>();

        /// <summary>The code last "sent" to a phone for a purpose (LOGIN, REGISTER, RECOVER); null when none is pending.</summary>
        internal static string IssuedSmsCode(string phone, string purpose)
        {
            string code;
            return SmsCodes.TryGetValue(purpose + ":" + phone, out code) ? code : null;
        }

        internal static void RegisterLogin(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            // First-step sign-in only: no password sign-in on this service.
            Func<CloudRequest, CloudResponse> capabilities = request =>
            {
                if (request.Method == "POST" && !LoginIsPhone(LoginField(request.Json, "phone"))) return LoginRefuse(400, "INVALID_PHONE", "手机号格式不正确");
                return CloudResponse.Json(new { passwordLogin = false, passwordCompatibility = false });
            };
            routes["GET /v2/auth/capabilities"] = capabilities;
            routes["POST /v2/auth/capabilities"] = capabilities;

            routes["POST /v1/sms/send"] = request =>
            {
                var body = request.Json;
                string phone = LoginField(body, "phone"), purpose = LoginField(body, "purpose");
                if (!LoginIsPhone(phone)) return LoginRefuse(400, "INVALID_PHONE", "手机号格式不正确");
                if (purpose != "LOGIN" && purpose != "REGISTER" && purpose != "RECOVER") return LoginRefuse(400, "SMS_PURPOSE_NOT_ALLOWED", "验证码用途无效");
                byte[] random = new byte[4];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                SmsCodes[purpose + ":" + phone] = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");
                return CloudResponse.Json(new { success = true, resendSeconds = 60 });
            };
            routes["POST /v1/login"] = request => SmsSignIn(request, "LOGIN");
            routes["POST /v1/register"] = request => SmsSignIn(request, "REGISTER");
            routes["POST /v1/sms/verify"] = request =>
            {
                var body = request.Json;
                string phone = LoginField(body, "phone");
                if (!LoginConsumeCode(phone, LoginField(body, "purpose"), LoginField(body, "code"))) return LoginRefuse(400, "INVALID_SMS_CODE", "验证码不正确或已失效");
                return CloudResponse.Json(new { phone = phone });
            };
            routes["POST /v1/auth/refresh-safe"] = request =>
            {
                var body = request.Json;
                string phone;
                if (LoginField(body, "protocolVersion") != "2" || LoginField(body, "operationId").Length == 0) return LoginRefuse(400, "VALIDATION_ERROR", "刷新请求不完整");
                if (!RefreshTokens.TryRemove(LoginField(body, "refreshToken"), out phone)) return LoginRefuse(401, "INVALID_REFRESH_TOKEN", "登录会话已失效，请重新登录");
                var session = LoginSession(phone, LoginField(body, "deviceId"));
                string access = LoginToken();
                AccessTokens[access] = phone;
                session["accessToken"] = access;
                session["expiresIn"] = 900;
                return CloudResponse.Json(session);
            };

            // Licence checks: always refused, whatever is sent.
            routes["GET /v1/me"] = request => LoginRefuse(403, "MEMBERSHIP_REQUIRED", "会员服务在此环境不可用，无法确认会员授权");
            routes["POST /v1/licenses/activate"] = request => LoginRefuse(403, "LICENSE_CODE_UNAVAILABLE", "卡密激活在此环境不可用");
            routes["GET /v1/devices/retention"] = request => LoginRefuse(403, "MEMBERSHIP_REQUIRED", "设备保留在此环境不可用");
            routes["POST /v1/devices/retention"] = request => LoginRefuse(403, "MEMBERSHIP_REQUIRED", "设备保留在此环境不可用");
        }

        private static CloudResponse SmsSignIn(CloudRequest request, string purpose)
        {
            var body = request.Json;
            string phone = LoginField(body, "phone");
            if (!LoginIsPhone(phone)) return LoginRefuse(400, "INVALID_PHONE", "手机号格式不正确");
            if (!LoginConsumeCode(phone, purpose, LoginField(body, "code"))) return LoginRefuse(400, "INVALID_SMS_CODE", "验证码不正确或已失效");
            string device;
            using (var sha = SHA256.Create())
                device = "windows-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(phone + "\n" + LoginField(body, "deviceName"))), 0, 16).Replace("-", "").ToLowerInvariant();
            return CloudResponse.Json(LoginSession(phone, device));
        }

        private static Dictionary<string, object> LoginSession(string phone, string deviceId)
        {
            string refresh = LoginToken();
            RefreshTokens[refresh] = phone;
            return new Dictionary<string, object>
            {
                { "user", new Dictionary<string, object> { { "id", "user-" + phone }, { "phone", phone } } },
                { "refreshToken", refresh },
                { "refreshTokenExpiresAt", DateTime.UtcNow.AddDays(30).ToString("o") },
                { "deviceId", deviceId }
            };
        }

        private static bool LoginConsumeCode(string phone, string purpose, string code)
        {
            string expected;
            return LoginIsPhone(phone) && SmsCodes.TryGetValue(purpose + ":" + phone, out expected) && expected == code
                && SmsCodes.TryRemove(purpose + ":" + phone, out expected);
        }

        private static bool LoginIsPhone(string value) { return Regex.IsMatch(value ?? string.Empty, "\\A1[3-9][0-9]{9}\\z"); }

        private static string LoginToken()
        {
            byte[] random = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            return BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        }

        private static string LoginField(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        private static CloudResponse LoginRefuse(int status, string code, string message)
        {
            return CloudResponse.Json(new { success = false, code = code, message = message }, status);
        }
    }
}
