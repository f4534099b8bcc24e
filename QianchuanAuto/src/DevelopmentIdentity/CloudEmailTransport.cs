/*
 * Sends the desktop client's account and email requests to a fixed cloud API and checks both what
 * goes out and what comes back. CloudEmailEndpoint pins each brand to one base address, allows
 * only a listed set of method-and-path routes and derives a storage key per endpoint.
 * CloudEmailTransport.SendAsync resolves the route, checks the bearer token and filters the body
 * fields. It then runs the exchange on a worker thread and turns the reply into a dictionary or a
 * DevelopmentIdentityException code. EmailAccountTransport puts either this cloud transport or a
 * loopback transport behind one interface, and the default exchange uses an HttpWebRequest with
 * redirects and proxies off and a cap on reply size. SendAsync also updates MailSendAvailable and
 * MailRetryAfterSeconds, which callers read after the task completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto.DevelopmentIdentity
{
    /// <summary>
    /// Validated target of the cloud API: the constructor throws unless brand and base match Bases,
    /// so every instance holds a known Origin, its StorageKey and whether it is the pilot endpoint.
    /// </summary>
    internal sealed class CloudEmailEndpoint
    {
        /// <summary>
        /// Exact issuer and audience a pilot access token must carry; also the tag hashed into
        /// pilot storage keys, which keeps them apart from non-pilot keys.
        /// </summary>
        internal const string PilotIdentity = "cloud-email-pilot-20261029";
        /// <summary>
        /// The only brand keys accepted, each with the single base it must be given; the comparison
        /// is ordinal, so a base with a trailing slash or different case is rejected.
        /// </summary>
        private static readonly Dictionary<string,string> Bases = new Dictionary<string,string>{
            {"dorberel","https://api.cloud.example"},
            {"oem-renvibex","https://api.cloud.example/oem/oem-renvibex"},
            {"pelvefen","https://api.cloud.example/oem/pelvefen"},
            {"velribex","https://api.cloud.example/oem/velribex"}
        };
        /// <summary>
        /// Allowlist keyed as method, one space, path; Route needs an exact ordinal match, so a
        /// path with a query string, a trailing slash or a lowercase method is refused.
        /// </summary>
        private static readonly HashSet<string> Routes = new HashSet<string>(StringComparer.Ordinal){
            "GET /v2/email/capabilities","GET /v2/auth/capabilities","GET /v2/auth/graphic","POST /v2/email/code","POST /v2/email/complete","POST /v2/email/login","POST /v2/auth/password-login","POST /v2/auth/confirm-computer","GET /v1/me","GET /v1/devices","POST /v1/auth/refresh-safe","POST /v1/auth/logout"
        };
        /// <summary>
        /// Base with a trailing slash; for pilot instances this is the pilot base, not the address
        /// the caller passed.
        /// </summary>
        internal readonly Uri Origin;
        /// <summary>
        /// 64 lowercase hex characters; it differs for each brand, base and pilot-flag combination.
        /// </summary>
        internal readonly string StorageKey;
        internal readonly bool Pilot;
        internal CloudEmailEndpoint(string brand, string apiBase) : this(brand,apiBase,false) {}
        /// <summary>
        /// Runs the same validation as the public constructor before switching Origin to the pilot
        /// base.
        /// </summary>
        internal static CloudEmailEndpoint ForPilot(string brand, string signedApiBase)
        {
            return new CloudEmailEndpoint(brand,signedApiBase,true);
        }
        private CloudEmailEndpoint(string brand, string apiBase, bool pilot)
        {
            string expectedBase;
            // An unknown or null brand and a known brand with any other base both fail here with
            // the same code.
            if(brand==null || !Bases.TryGetValue(brand,out expectedBase) || apiBase!=expectedBase)
                throw new DevelopmentIdentityException("CLOUD_ENDPOINT_UNTRUSTED");
            // Pilot mode is limited to the brand whose base has no oem path segment.
            if(pilot && brand!="dorberel")
                throw new DevelopmentIdentityException("CLOUD_ENDPOINT_UNTRUSTED");
            Pilot=pilot;
            // The pilot base replaces expectedBase only after validation, so a pilot caller must
            // still pass the brand's normal base and the pilot address never comes from the
            // caller.
            if(pilot)
                expectedBase="https://pilot.cloud.example/email-pilot";
            // The trailing slash lets relative paths append instead of replacing the last segment.
            // For example, ".../oem/pelvefen/" plus "v1/me" gives ".../oem/pelvefen/v1/me".
            Origin=new Uri(expectedBase+"/");
            // SHA-256 over tag, brand and effective base joined by newlines, printed as hex
            // without dashes and lowercased; the pilot tag and pilot base make the pilot key
            // differ from the normal key for the same brand.
            using(System.Security.Cryptography.SHA256 hash=System.Security.Cryptography.SHA256.Create())
                StorageKey=BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes((pilot?PilotIdentity:"cloud-email-v1")+"\n"+brand+"\n"+expectedBase))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Runs the general token check first; pilot endpoints also need a payload whose iss and
        /// aud both equal PilotIdentity. Null or empty tokens pass, which the cloud path of
        /// SendMailboxAsync relies on.
        /// </summary>
        internal void CheckSessionScope(string token)
        {
            CloudEmailTransport.CheckAccessToken(token);
            if(!Pilot || String.IsNullOrEmpty(token))
                return;
            try
            {
                // Index 1 is the JWT payload; CheckAccessToken has already required three
                // dot-separated parts, so the index exists. Base64url characters are mapped back
                // to standard Base64.
                string segment=token.Split('.')[1].Replace('-','+').Replace('_','/');
                // Restores padding to a multiple of four: a 10-character segment gets length
                // (10+3)/4*4 = 12, adding two '='.
                segment=segment.PadRight((segment.Length+3)/4*4,'=');
                Dictionary<string,object> claims=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(segment)));
                object issuer;
                object audience;
                // Object.Equals needs a claim equal by value to the string; an array aud, a
                // missing claim or another string fails, and the catch turns every failure, decode
                // errors included, into one code.
                if(!claims.TryGetValue("iss",out issuer) || !Object.Equals(issuer,PilotIdentity)
                    || !claims.TryGetValue("aud",out audience) || !Object.Equals(audience,PilotIdentity))
                    throw new FormatException();
            }
            catch { throw new DevelopmentIdentityException("CLOUD_TEST_IDENTITY_BLOCKED"); }
        }
        /// <summary>
        /// Returns the absolute address for an allowlisted route; an unknown route throws before
        /// Substring runs, so an empty path never reaches it.
        /// </summary>
        internal Uri Route(string method, string path)
        {
            if(!Routes.Contains(method+" "+path))
                throw new DevelopmentIdentityException("CLOUD_ROUTE_BLOCKED");
            // Dropping the leading slash makes Uri resolution keep Origin's path prefix instead of
            // replacing it with an absolute path.
            return new Uri(Origin,path.Substring(1));
        }
    }

    /// <summary>
    /// Holds one inner transport chosen by the constructor and routes every call to it, testing the
    /// cloud field first; on the cloud side real mail, any normal address and an attempt budget are
    /// reported as true.
    /// </summary>
    internal sealed class EmailAccountTransport : IDevelopmentTransport
    {
        private readonly LoopbackDevelopmentTransport local;
        private readonly CloudEmailTransport cloud;
        internal EmailAccountTransport(LoopbackDevelopmentTransport value) { local=value; }
        internal EmailAccountTransport(CloudEmailTransport value) { cloud=value; }
        internal bool RealMail { get { return cloud!=null || local.RealMail; } }
        internal bool AllowsAnyNormalEmail { get { return cloud!=null || local.AllowsAnyNormalEmail; } }
        internal bool MailSendAvailable { get { return cloud==null ? local.MailSendAvailable : cloud.MailSendAvailable; } }
        internal bool HasMailAttemptBudget { get { return cloud!=null || local.HasMailAttemptBudget; } }
        internal int MailRetryAfterSeconds { get { return cloud==null ? local.MailRetryAfterSeconds : cloud.MailRetryAfterSeconds; } }
        internal bool AllowsRecipient(string email)
        {
            // With the cloud, any address passing the format check is allowed; the loopback
            // transport applies its own recipient rule.
            return cloud==null ? local.AllowsRecipient(email) : EmailAccountScope.IsEmail(email);
        }
        public Task<Dictionary<string,object>> SendAsync(string method, string path, Dictionary<string,object> body, string token, CancellationToken cancel)
        {
            if(cloud!=null)
                return cloud.SendAsync(method,path,body,token,cancel);
            return local.SendAsync(method,path,body,token,cancel);
        }
        /// <summary>
        /// With the cloud, a named mailbox is refused and the request is sent without a bearer
        /// token.
        /// </summary>
        internal Task<Dictionary<string,object>> SendMailboxAsync(string method, string path, Dictionary<string,object> body, string mailbox, CancellationToken cancel)
        {
            if(cloud!=null)
            {
                if(!String.IsNullOrEmpty(mailbox))
                    throw new DevelopmentIdentityException("CLOUD_TEST_IDENTITY_BLOCKED");
                return cloud.SendAsync(method,path,body,null,cancel);
            }
            return local.SendMailboxAsync(method,path,body,mailbox,cancel);
        }
    }

    /// <summary>
    /// Raw outcome of one exchange before SendAsync interprets it; RetryAfter is the header text as
    /// received, and TestScope is true when the reply carried the test-scope header, which
    /// SendAsync rejects.
    /// </summary>
    internal sealed class CloudEmailReply
    {
        internal int Status;
        internal string Json;
        internal string RetryAfter;
        internal bool TestScope;
    }

    internal sealed partial class CloudEmailTransport : IDevelopmentTransport
    {
        /// <summary>
        /// Prefixed to server codes missing from Errors so callers can tell them from listed ones;
        /// LoginFailureMessage strips it again.
        /// </summary>
        internal const string UnknownServerErrorPrefix="CLOUD_SERVER_ERROR:";
        /// <summary>
        /// Only these body keys may be sent; SendAsync rejects a body holding any other key,
        /// compared ordinally.
        /// </summary>
        private static readonly HashSet<string> RequestFields=new HashSet<string>(StringComparer.Ordinal){
            "username","account","email","password","purpose","emailId","code","requestId","captchaId","captchaAnswer","hardware","installationId","deviceName","appVersion","ticket","revision","replaceDeviceId","keepDeviceIds","deviceId","phone","refreshToken","protocolVersion","operationId","confirm","retainedDeviceIds"
        };
        /// <summary>
        /// User-facing Chinese messages for login-related codes; unlisted codes get the generic
        /// message built in LoginFailureMessage.
        /// </summary>
        private static readonly Dictionary<string,string> LoginErrors=new Dictionary<string,string>(StringComparer.Ordinal){
            {"INSTALLATION_IDENTITY_INVALID","本机安装编号无效，请联系客服修复；请勿删除账号资料。"},
            {"INSTALLATION_IDENTITY_CONFLICT","本机设备身份信息冲突，请联系客服修复。"},
            {"INSTALLATION_IDENTITY_UNAVAILABLE","服务端暂不支持当前安装身份，请稍后重试；仍失败请联系客服。"},
            {"DEVICE_IDENTITY_REQUIRED","缺少本机设备身份信息，请重新打开软件；仍失败请联系客服。"},
            {"DEVICE_DISABLED","这台电脑已被解绑，请联系客服重新绑定。"},
            {"DEVICE_BINDING_REQUIRES_ACTIVE_PLAN","会员尚未生效或已到期，无法绑定这台电脑，请开通或续费后再试。"},
            {"TRIAL_REGISTRATION_COMPUTER_ONLY","试用账号只能在注册时的电脑上使用；开通会员后可在其他电脑使用。"},
            {"DEVICE_RETENTION_TOO_MANY","账号绑定的设备数量过多，暂时无法确认换机，请联系客服。"},
            {"PLAN_DEVICE_LIMIT_INVALID","会员套餐的设备额度配置异常，请联系客服。"},
            {"USER_NOT_FOUND","账号不存在或已被删除，请核对登录账号；仍失败请联系客服。"},
            {"USER_DISABLED","账号已停用，请联系客服。"},
            {"SESSION_SERVICE_UNAVAILABLE","登录会话服务暂不可用，请稍后重试；仍失败请联系客服。"},
            {"INVALID_PHONE","账号关联的手机号信息无效，请联系客服核对。"},
            {"UNAUTHORIZED","登录凭证无效或已过期，请重新登录。"},
            {"DEVICE_REQUIRED","登录凭证缺少设备信息，请重新登录；仍失败请联系客服。"},
            {"INVALID_REFRESH_TOKEN","登录会话已失效，请重新登录。"},
            {"CREDIT_ACCOUNT_DISABLED","账号的积分账户已停用，请联系客服。"},
            {"SUBSCRIPTION_NOT_FOUND","未能找到账号的订阅记录，请重新登录；仍失败请联系客服。"},
            {"ACCOUNT_SECURITY_DISABLED","当前账号暂未开放换机确认，请联系客服。"},
            {"SECURITY_TICKET_INVALID","换机确认凭证无效或已过期，请返回登录页重新登录。"},
            {"INVALID_REQUEST_ID","本次请求编号无效，请返回登录页重新操作；仍失败请联系客服。"},
            {"DEVICE_RETENTION_CONFLICT","会员套餐或设备绑定已发生变化，请返回登录页重新登录并核对设备。"},
            {"INVALID_SELECTION","保留或替换的设备选择无效，请返回登录页重新登录并选择设备。"}
        };
        /// <summary>
        /// Server error codes passed to callers unchanged; any other code gets
        /// UnknownServerErrorPrefix.
        /// </summary>
        private static readonly HashSet<string> Errors=new HashSet<string>(StringComparer.Ordinal){
            "ACCOUNT_SECURITY_DISABLED","ACCOUNT_UNAVAILABLE","ADJUSTMENT_REASON_REQUIRED","ADMIN_CSRF_INVALID","ADMIN_LOGIN_FAILED","ADMIN_ORIGIN_INVALID","ADMIN_PASSWORD_INVALID","ADMIN_UNAUTHORIZED","AGENT_BALANCE_LIMIT","AGENT_CUSTOMER_CONFLICT","AGENT_CUSTOMER_NOT_FOUND","AGENT_DISABLED","AGENT_INSUFFICIENT_POINTS","AGENT_NOT_FOUND","AGENT_PLAN_UNAVAILABLE","AGENT_POINTS_INVALID","AGENT_PRICE_CHANGED","AGENT_REQUIRED","AI_PRICE_INVALID","AI_PRICING_NOT_FOUND","AI_PRICING_UNAVAILABLE","AI_USAGE_ALREADY_SUCCEEDED","AI_USAGE_NOT_FOUND","AI_USAGE_UNAVAILABLE","AI_VIDEO_USAGE_UNAVAILABLE","CLIENT_UPDATE_REQUIRED","CODE_ALREADY_SENT","CREDIT_ACCOUNT_DISABLED","CREDIT_GRANT_COUNT_INVALID","CURRENT_DEVICE_CONFIRM_REQUIRED","DESTRUCTION_QUOTE_CHANGED","DESTRUCTION_REVIEW_REQUIRED","DEVICE_BINDING_REQUIRES_ACTIVE_PLAN","DEVICE_CHANGE_LIMIT_REACHED","DEVICE_DISABLED","DEVICE_IDENTITY_REQUIRED","DEVICE_LIMIT_REACHED","DEVICE_NOT_FOUND","DEVICE_REQUIRED","DEVICE_RETENTION_CONFLICT","DEVICE_RETENTION_INVALID_SELECTION","DEVICE_RETENTION_TICKET_INVALID","DEVICE_RETENTION_TOO_MANY","DEVICE_REVISION_CONFLICT","DISABLE_REASON_REQUIRED","DISPOSABLE_EMAIL","DOUYIN_INVALID_WORKER_RESULT","DOUYIN_LOGIN_STATE_REJECTED","DOUYIN_NO_VERIFIED_VIDEO","DOUYIN_NO_VIDEO_CANDIDATES","DOUYIN_RESOLVER_TIMEOUT","DOUYIN_RESOLVER_UNAVAILABLE","EMAIL_ACCOUNT_UNAVAILABLE","EMAIL_ALREADY_REGISTERED","EMAIL_ALREADY_USED","EMAIL_CODE_EXPIRED","EMAIL_CODE_INVALID","EMAIL_CODE_TOO_FREQUENT","EMAIL_CODE_USED","EMAIL_CONTEXT_CONFLICT","EMAIL_DELIVERY_BUSY","EMAIL_DELIVERY_FAILED","EMAIL_DELIVERY_UNKNOWN","EMAIL_NOT_VERIFIED","EMAIL_PROVIDER_UNAVAILABLE","EMAIL_PROXY_UNSAFE","EMAIL_PURPOSE_INVALID","EMAIL_RECORDS_UNAVAILABLE","EMAIL_RECOVERY_UNAVAILABLE","EMAIL_REGISTRATION_DISABLED","EMAIL_REGISTRATION_NOT_OPEN","EMAIL_REGISTRATION_REQUIRED","EMAIL_SEND_TOO_FREQUENT","EMAIL_SWITCH_CHANGED","EMAIL_SWITCH_INVALID","FEATURE_CONCURRENCY_LIMIT_REACHED","FEATURE_DAILY_LIMIT_REACHED","FEATURE_NOT_ENTITLED","FEATURE_NOT_FOUND","GIFT_REMARK_REQUIRED","GRAPHIC_CHALLENGE_INVALID","GRAPHIC_CHALLENGE_REQUIRED","HARDWARE_REVIEW_REQUIRED","INSTALLATION_IDENTITY_CONFLICT","INSTALLATION_IDENTITY_INVALID","INSTALLATION_IDENTITY_UNAVAILABLE","INSTALLATION_PURPOSE_INVALID","INSUFFICIENT_CREDITS","INTEGER_TOO_LARGE","INTERNAL_ERROR","INVALID_CREDIT_AMOUNT","INVALID_DOUYIN_SOURCE","INVALID_EMAIL","INVALID_EMAIL_BRAND","INVALID_EMAIL_CODE","INVALID_EXPIRY","INVALID_INTEGER","INVALID_LICENSE_CODE","INVALID_LICENSE_PURPOSE","INVALID_PAGINATION","INVALID_PASSWORD","INVALID_PHONE","INVALID_PROVIDER_RANGE","INVALID_PROVIDER_REFRESH","INVALID_REDEEMED_RANGE","INVALID_REFRESH_TOKEN","INVALID_REQUEST_ID","INVALID_SELECTION","INVALID_SHOP","INVALID_SMS_CODE","INVALID_STATUS","INVALID_TICKET","INVALID_TIER","INVALID_TRANSFER_KIND","INVALID_USAGE_QUANTITY","INVALID_USAGE_RANGE","LEGACY_DEVICE_IDENTITY_REQUIRED","LICENSE_ALREADY_REDEEMED","LICENSE_CODE_UNAVAILABLE","LICENSE_DESTROYED","LICENSE_HIDE_FORBIDDEN","LICENSE_HIDE_GENERATOR_FORBIDDEN","LICENSE_NOT_FOUND","MACHINE_ALREADY_REGISTERED","MEMBERSHIP_CHANGED","MEMBERSHIP_FIELDS_REQUIRED","MEMBERSHIP_REQUIRED","NETWORK_DAILY_REGISTRATION_LIMIT","NETWORK_UNVERIFIED","NOT_FOUND","NO_ENTITLEMENT_CHANGE","NO_SUBSCRIPTION_TO_EXTEND","ONECUT_RESOLVE_UNAVAILABLE","ONECUT_ROUTE_INVALID","ONECUT_SYNC_QUEUE_NOT_CONFIGURED","ONECUT_TRIAL_NOT_READY","OWNER_REQUIRED","PASSWORD_ALREADY_SET","PASSWORD_LOCKED","PASSWORD_POLICY","PASSWORD_SETUP_REQUIRED","PASSWORD_TOO_SHORT","PASSWORD_TOO_WEAK","PHONE_ALREADY_REGISTERED","PLAN_DEVICE_LIMIT_INVALID","PLAN_FEATURES_INCOMPLETE","PLAN_FEATURE_INVALID","PLAN_NAME_REQUIRED","PLAN_NOT_FOUND","PLAN_UNAVAILABLE","PRIVATE_MARK_FORBIDDEN","PRIVATE_MARK_UNAVAILABLE","PRIVATE_NOTE_TOO_LONG","RATE_LIMITED","REFRESH_TOKEN_INVALID","REFRESH_TOKEN_REUSED","REFUND_ACCOUNT_UNAVAILABLE","REGISTRATION_ALLOWANCE_USED","REGISTRATION_CONTEXT_CHANGED","REGISTRATION_IN_PROGRESS","REQUEST_CONFLICT","REQUEST_ID_CONFLICT","ROLLOUT_CHANGED","ROLLOUT_INVALID","ROLLOUT_PROXY_UNSAFE","SCHEDULED_SUBSCRIPTION_CONFLICT","SECURITY_TICKET_INVALID","SESSION_RECOVERY_UNAVAILABLE","SESSION_SERVICE_UNAVAILABLE","SHOP_LIMIT_REACHED","SHOP_PROOF_INVALID","SHOP_SYNC_FORBIDDEN","SMS_CODE_ATTEMPTS_EXCEEDED","SMS_CODE_EXPIRED","SMS_CONTEXT_CONFLICT","SMS_DELIVERY_UNAVAILABLE","SMS_PURPOSE_NOT_ALLOWED","SMS_RATE_LIMITED","SUBSCRIPTION_NOT_FOUND","TRIAL_DOWNLOAD_LIMIT_REACHED","TRIAL_REGISTRATION_COMPUTER_ONLY","UNAUTHORIZED","UNLOCK_NOT_NEEDED","UPGRADE_REQUIRED","USERNAME_ALREADY_SET","USERNAME_ALREADY_USED","USERNAME_INVALID","USERNAME_REQUIRED","USERNAME_RESERVED","USERNAME_TAKEN","USER_CHANGED","USER_DESTROYED","USER_DISABLED","USER_IDENTITY_CHANGED","USER_NOT_FOUND","VALIDATION_ERROR"
        };
        /// <summary>
        /// Cleared at the start of each capabilities request and set only from a successful
        /// capabilities reply, so a failed check leaves it false.
        /// </summary>
        internal bool MailSendAvailable { get; private set; }
        /// <summary>
        /// Reset to 0 before every request and set only when the reply has a numeric Retry-After
        /// header.
        /// </summary>
        internal int MailRetryAfterSeconds { get; private set; }
        private readonly CloudEmailEndpoint endpoint;
        /// <summary>
        /// Performs one request given address, method, body bytes (null for GET), token and
        /// cancellation; the second constructor lets a caller supply it in place of HttpExchange.
        /// </summary>
        private readonly Func<Uri,string,byte[],string,CancellationToken,CloudEmailReply> exchange;
        internal CloudEmailTransport(CloudEmailEndpoint endpoint)
            : this(endpoint,HttpExchange) {}
        internal CloudEmailTransport(CloudEmailEndpoint endpoint, Func<Uri,string,byte[],string,CancellationToken,CloudEmailReply> exchange)
        {
            this.endpoint=endpoint;
            this.exchange=exchange;
        }
        /// <summary>
        /// Empty tokens pass. Otherwise the token must be three base64url parts within 32768
        /// characters and its payload must decode to a JSON object. Any iss or aud present must be
        /// strings without the test marker, compared case-insensitively; a missing iss or aud is
        /// accepted.
        /// </summary>
        internal static void CheckAccessToken(string token)
        {
            if(String.IsNullOrEmpty(token))
                return;
            try {
                if(token.Length>32768 || !Regex.IsMatch(token,@"\A[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\z"))
                    throw new FormatException();
                string segment=token.Split('.')[1].Replace('-','+').Replace('_','/');
                segment=segment.PadRight((segment.Length+3)/4*4,'=');
                Dictionary<string,object> claims=Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(segment)));
                if(claims==null) throw new FormatException();
                foreach(string field in new[]{"iss","aud"})
                {
                    object value;
                    if(claims.TryGetValue(field,out value))
                    {
                        // An array claim has each element checked; any other value, such as a
                        // number, is checked as one entry and fails the string test.
                        object[] entries=value as object[] ?? new[]{value};
                        foreach(object entry in entries)
                            if(!(entry is string) || ((string)entry).IndexOf("desktop-identity-test",StringComparison.OrdinalIgnoreCase)>=0)
                                throw new FormatException();
                    }
                }
            } catch { throw new DevelopmentIdentityException("CLOUD_TEST_IDENTITY_BLOCKED"); }
        }
        /// <summary>
        /// A new serializer per call, limited to 262144 characters of JSON and nesting depth 24,
        /// used for both request bodies and replies.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer{MaxJsonLength=262144,RecursionLimit=24};
        }
        /// <summary>
        /// Throws unless caps holds emailDeliveryProtocol equal to a boxed int 1; null caps, a
        /// missing key or another value such as the string "1" fails.
        /// </summary>
        internal static void RequireDeliveryProtocol(Dictionary<string,object> caps)
        {
            object version;
            if(caps==null || !caps.TryGetValue("emailDeliveryProtocol",out version) || !Object.Equals(version,1))
                throw new DevelopmentIdentityException("CLOUD_DELIVERY_PROTOCOL_UNAVAILABLE");
        }
        /// <summary>
        /// Validation runs synchronously, so a bad route, token or body throws from this call
        /// itself rather than from the returned task.
        /// </summary>
        public Task<Dictionary<string,object>> SendAsync(string method, string path, Dictionary<string,object> body, string token, CancellationToken cancel)
        {
            Uri uri=endpoint.Route(method,path);
            endpoint.CheckSessionScope(token);
            // Pilot requests may not carry a phone field, even though RequestFields lists it.
            if(endpoint.Pilot && body!=null && body.ContainsKey("phone"))
                throw new DevelopmentIdentityException("CLOUD_REQUEST_INVALID");
            if(method=="GET" && body!=null)
                throw new DevelopmentIdentityException("CLOUD_REQUEST_INVALID");
            if(body!=null) foreach(string field in body.Keys) if(!RequestFields.Contains(field))
                throw new DevelopmentIdentityException("CLOUD_REQUEST_INVALID");
            // Only POST gets a body, and a null POST body is sent as {}; GET has already been
            // required to carry none.
            byte[] bytes=method=="POST"?Encoding.UTF8.GetBytes(Json().Serialize(body??new Dictionary<string,object>())):null;
            // The 65536 limit applies to the UTF-8 bytes, not the character count.
            if(bytes!=null && bytes.Length>65536)
                throw new DevelopmentIdentityException("CLOUD_REQUEST_INVALID");
            if(path=="/v2/email/capabilities")
                MailSendAvailable=false;
            // Cleared before the call so a value from an earlier request is not read as this
            // request's.
            MailRetryAfterSeconds=0;
            return Task.Run(() => {
                // Identity codes and cancellations leave unchanged; any other failure, such as a
                // network WebException, becomes CLOUD_SERVICE_UNAVAILABLE, or
                // OperationCanceledException if the caller has cancelled. The finally zeroes the
                // request bytes, which can hold a password, once the exchange is over.
                try {
                    // Checked before and after the blocking exchange so a cancellation surfaces as
                    // OperationCanceledException instead of a parsed reply.
                    cancel.ThrowIfCancellationRequested();
                    CloudEmailReply reply=exchange(uri,method,bytes,token,cancel);
                    cancel.ThrowIfCancellationRequested();
                    if(reply==null || reply.TestScope)
                        throw new DevelopmentIdentityException("CLOUD_RESPONSE_INVALID");
                    int retry;
                    // NumberStyles.None accepts digits only, so an HTTP-date, a sign or whitespace
                    // leaves the value at 0; "120" gives 120 and "999999" is capped to 86400.
                    if(Int32.TryParse(reply.RetryAfter,NumberStyles.None,CultureInfo.InvariantCulture,out retry))
                        MailRetryAfterSeconds=Math.Max(0,Math.Min(86400,retry));
                    // CreateRequest turns redirects off, so a 3xx reaches here and is refused
                    // rather than followed.
                    if(reply.Status>=300 && reply.Status<400)
                        throw new DevelopmentIdentityException("CLOUD_REDIRECT_BLOCKED");
                    // Logout may answer 204 with no body; only that route treats an empty reply as
                    // success.
                    if(reply.Status==204 && path=="/v1/auth/logout")
                        return new Dictionary<string,object>();
                    Dictionary<string,object> root=null;
                    // Unparsable or non-object JSON leaves root null; a success reply then fails
                    // below, and an error reply falls back to the HTTP status.
                    try { root=Json().DeserializeObject(reply.Json ?? "") as Dictionary<string,object>; }
                    catch {}
                    object value;
                    if(reply.Status<200 || reply.Status>=300)
                    {
                        // The code comes from an error object if present, else from the top level;
                        // an error value that is not an object leaves err null.
                        Dictionary<string,object> err=root;
                        if(root!=null && root.TryGetValue("error",out value)) err=value as Dictionary<string,object>;
                        string code=err!=null && err.TryGetValue("code",out value) ? value as string : null;
                        // Examples: 429 with error code RATE_LIMITED throws RATE_LIMITED; an
                        // unlisted well-formed NEW_CODE throws CLOUD_SERVER_ERROR:NEW_CODE; a 502
                        // with an HTML body throws CLOUD_SERVER_ERROR:HTTP_502.
                        throw new DevelopmentIdentityException(code!=null && Errors.Contains(code)
                            ? code : UnknownServerErrorPrefix + (IsSafeErrorCode(code) ? code : "HTTP_" + reply.Status.ToString(CultureInfo.InvariantCulture)));
                    }
                    // A success reply carrying any test-only marker key is refused, whatever the
                    // key's value.
                    if(root==null || root.ContainsKey("testMail") || root.ContainsKey("testOnly") || root.ContainsKey("testCodeAvailable"))
                        throw new DevelopmentIdentityException("CLOUD_RESPONSE_INVALID");
                    // A token issued in the reply gets the same scope check as a token sent, so a
                    // pilot endpoint refuses one without the pilot issuer and audience.
                    if(root.TryGetValue("accessToken",out value))
                        endpoint.CheckSessionScope(value as string);
                    if(path=="/v2/email/capabilities")
                    {
                        object capVersion;
                        object registration;
                        object recovery;
                        object send;
                        // 云端关闭新邮箱注册但保留找回，应让找回入口继续可用。
                        EmailAccountScope.RequireCapabilities(root,null);
                        // Sending counts as available only when the protocol equals 1,
                        // registration or recovery is true, and mailSendAvailable is absent or
                        // true; for example, registration false, recovery true and no
                        // mailSendAvailable key gives true.
                        MailSendAvailable=root.TryGetValue("emailDeliveryProtocol",out capVersion) && Object.Equals(capVersion,1)
                            && ((root.TryGetValue("emailRegistration",out registration) && Object.Equals(registration,true))
                                || (root.TryGetValue("emailRecovery",out recovery) && Object.Equals(recovery,true)))
                            && (!root.TryGetValue("mailSendAvailable",out send) || Object.Equals(send,true));
                    }
                    return root;
                } catch (DevelopmentIdentityException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch { cancel.ThrowIfCancellationRequested(); throw new DevelopmentIdentityException("CLOUD_SERVICE_UNAVAILABLE"); }
                finally { if(bytes!=null) Array.Clear(bytes,0,bytes.Length); }
            });
        }
        /// <summary>
        /// Accepts 1 to 80 characters: an uppercase letter, then uppercase letters, digits or
        /// underscores; "HTTP_502" passes, while "http_502" and null do not.
        /// </summary>
        internal static bool IsSafeErrorCode(string code)
        {
            return code!=null && Regex.IsMatch(code,@"\A[A-Z][A-Z0-9_]{0,79}\z");
        }
        /// <summary>
        /// Strips the unknown-server prefix, so CLOUD_SERVER_ERROR:USER_DISABLED gets the same
        /// message as USER_DISABLED; unmapped codes get a generic message quoting the code, or
        /// UNKNOWN if it fails IsSafeErrorCode.
        /// </summary>
        internal static string LoginFailureMessage(string code)
        {
            if(code!=null && code.StartsWith(UnknownServerErrorPrefix,StringComparison.Ordinal))
                code=code.Substring(UnknownServerErrorPrefix.Length);
            string mapped;
            return code!=null && LoginErrors.TryGetValue(code,out mapped)
                ? mapped : "登录失败（错误码 " + (IsSafeErrorCode(code) ? code : "UNKNOWN") + "），请联系客服";
        }
        /// <summary>
        /// Builds a request that connects without a proxy, sends no default credentials, does not
        /// follow redirects and asks for an uncached JSON reply; both timeouts are 10000 ms.
        /// </summary>
        internal static HttpWebRequest CreateRequest(Uri uri, string method, byte[] body, string token)
        {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
            request.Method=method;
            request.Proxy=null;
            request.AllowAutoRedirect=false;
            request.Timeout=10000;
            request.ReadWriteTimeout=10000;
            request.UseDefaultCredentials=false;
            request.PreAuthenticate=false;
            request.Accept="application/json";
            request.Headers[HttpRequestHeader.CacheControl]="no-store";
            if(!String.IsNullOrEmpty(token))
                request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
            if(body!=null)
            {
                request.ContentType="application/json; charset=utf-8";
                // ContentLength must equal the byte count HttpExchange writes to the request
                // stream.
                request.ContentLength=body.Length;
            }
            return request;
        }
        /// <summary>
        /// Blocking round trip with a 20-second overall limit on top of the request timeouts; error
        /// statuses still yield a reply, so SendAsync can read the server's error code.
        /// </summary>
        private static CloudEmailReply HttpExchange(Uri uri,string method,byte[] body,string token,CancellationToken cancel)
        {
            HttpWebRequest request=CreateRequest(uri,method,body,token);
            // Either the caller's token or the 20-second timer aborts the request; the abort makes
            // pending I/O throw a WebException without a response, which is rethrown.
            using(CancellationTokenSource timeout=new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using(CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancel,timeout.Token))
            using(linked.Token.Register(request.Abort))
            {
                if(body!=null)
                    using(Stream output=request.GetRequestStream())
                        output.Write(body,0,body.Length);
                HttpWebResponse response;
                try { response=(HttpWebResponse)request.GetResponse(); }
                catch(WebException exception)
                {
                    // For 4xx and 5xx, HttpWebRequest throws but attaches the response, which is
                    // then read like a success.
                    response=exception.Response as HttpWebResponse;
                    if(response==null) throw;
                }
                using(response)
                {
                    // Error bodies are capped at 16384 bytes, all others at 262144.
                    int limit=(int)response.StatusCode>=400 ? 16384 : 262144;
                    // ContentLength is -1 when the server sends none; the check then passes and
                    // the read loop enforces the cap.
                    if(response.ContentLength>limit)
                        throw new DevelopmentIdentityException("CLOUD_RESPONSE_INVALID");
                    using(Stream stream=response.GetResponseStream())
                    using(MemoryStream buffer=new MemoryStream())
                    {
                        byte[] chunk=new byte[4096];
                        int count;
                        while((count=stream.Read(chunk,0,chunk.Length))>0)
                        {
                            // Stops between chunks once either cancellation fires, even while the
                            // server keeps sending.
                            linked.Token.ThrowIfCancellationRequested();
                            // Checked before writing, so the buffer never exceeds the cap; with
                            // 260000 bytes buffered, a 4096-byte chunk exceeds 262144 and throws.
                            if(buffer.Length+count>limit)
                                throw new DevelopmentIdentityException("CLOUD_RESPONSE_INVALID");
                            buffer.Write(chunk,0,count);
                        }
                        // The body is decoded as UTF-8; header values stay as raw text for
                        // SendAsync to interpret.
                        return new CloudEmailReply{
                            Status=(int)response.StatusCode,
                            Json=Encoding.UTF8.GetString(buffer.ToArray()),
                            RetryAfter=response.Headers["Retry-After"],
                            TestScope=response.Headers["X-Dorberel-Test-Scope"]!=null
                        };
                    }
                }
            }
        }
    }
}
