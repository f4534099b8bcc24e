/*
 * Validates a cloud reply to a verification-code email request and turns it into a view
 * dictionary; a reply that fails any check throws DevelopmentIdentityException instead of
 * producing a view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QianchuanAuto.DevelopmentIdentity {
    internal static class CloudEmailCodeReceipt {
        /// <summary>
        /// Requires an emailId that is a hyphenated D-format GUID, an expiresAt later than the
        /// current UTC time, resendAfterSeconds as a boxed int from 0 to 86400, and a bool
        /// duplicate.
        /// </summary>
        internal static Dictionary<string, object> ToView(Dictionary<string, object> value) {
            object id, expires, resend, delivery;
            DateTimeOffset expiry;
            Guid emailId;
            // 缺失、伪造或已过期的回执不能变成“验证码已发送”提示。
            if (value == null || !value.TryGetValue("emailId", out id) || !Guid.TryParseExact(id as string, "D", out emailId)
                || !value.TryGetValue("expiresAt", out expires)
                || !DateTimeOffset.TryParse(expires as string, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiry) || expiry <= DateTimeOffset.UtcNow
                || !value.TryGetValue("resendAfterSeconds", out resend) || !(resend is int) || (int)resend < 0 || (int)resend > 86400
                || !value.TryGetValue("duplicate", out _) || !(value["duplicate"] is bool))
                throw new DevelopmentIdentityException("CLOUD_RESPONSE_INVALID");
            // Only the exact string "ACCEPTED" gives CODE_SENT. A missing, null or other
            // deliveryStatus gives DELIVERY_PENDING, and the raw value, possibly null, is still
            // copied into the view.
            bool accepted = value.TryGetValue("deliveryStatus", out delivery) && Equals(delivery, "ACCEPTED");
            return new Dictionary<string, object> {
                { "type", "emailAccountResult" }, { "emailId", id }, { "expiresAt", expires }, { "resendAfterSeconds", resend }, { "duplicate", value["duplicate"] },
                { "deliveryStatus", delivery }, { "status", accepted ? "CODE_SENT" : "DELIVERY_PENDING" },
                { "message", accepted ? "验证码邮件已提交，请查看收件箱和垃圾邮件。"
                    : "发送请求已受理，投递结果尚未确认；收到邮件后可填写验证码，请勿重复发送。" }
            };
        }
    }
}
