/*
 * Defines the data carriers exchanged with the license service. These are a shared lock object,
 * the outcome of an authorized JSON call, the activation result read by
 * DorberelRuntimeAuthorization, and the device-retention types. DeviceRetentionState.Parse checks
 * a server payload listing the account's computers and how many may be kept. ValidSelection then
 * checks a user's chosen IDs against that parsed state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;

namespace QianchuanAuto
{
    /// <summary>
    /// A shared lock object with no state of its own.
    /// </summary>
    internal static class DorberelCloudSessionRequestGate
    {
        internal static readonly object Sync = new object();
    }

    internal sealed class DorberelAuthorizedJsonResult
    {
        internal bool Success;
        internal bool RequiresAuthentication;
        internal bool IsTransient;
        internal int StatusCode;
        internal string ErrorCode;
        internal string Message;
        internal string Json;

        /// <summary>
        /// Both factories turn null strings into empty ones, so readers can use every string field
        /// without null checks.
        /// </summary>
        internal static DorberelAuthorizedJsonResult Ok(string json)
        {
            return new DorberelAuthorizedJsonResult
            {
                Success = true,
                Json = json ?? string.Empty,
                Message = string.Empty,
                ErrorCode = string.Empty
            };
        }

        internal static DorberelAuthorizedJsonResult Fail(string message, bool requiresAuthentication, bool isTransient, int statusCode, string errorCode)
        {
            return new DorberelAuthorizedJsonResult
            {
                Success = false,
                RequiresAuthentication = requiresAuthentication,
                IsTransient = isTransient,
                StatusCode = statusCode,
                ErrorCode = errorCode ?? string.Empty,
                Message = message ?? string.Empty,
                Json = string.Empty
            };
        }
    }

    internal sealed class LicenseActivationResult
    {
        internal bool Success;
        internal bool RequiresAuthentication;
        internal bool MembershipActive;
        /// <summary>
        /// String fields start empty, so values the server omits read as empty rather than null.
        /// </summary>
        internal string ErrorCode = string.Empty;
        internal string ServerTime = string.Empty;
        internal string Message = string.Empty;
        internal string PlanCode = string.Empty;
        internal string PlanName = string.Empty;
        internal string StartsAt = string.Empty;
        internal string ExpiresAt = string.Empty;
        internal string DisplayExpiresAt = string.Empty;
        internal string CreditsBalance = string.Empty;
        internal string AuthenticatedPhone = string.Empty;
        internal bool HasRegistrationTrial;
        internal int? ShopLimit;
        /// <summary>
        /// Matches these two exact, case-sensitive error codes only.
        /// </summary>
        internal bool NeedsDeviceRetention { get { return ErrorCode == "DEVICE_LIMIT_REACHED" || ErrorCode == "DEVICE_RETENTION_REQUIRED"; } }
        /// <summary>
        /// Readonly and always allocated, so Grant can iterate it without a null check.
        /// </summary>
        internal readonly HashSet<string> FeatureCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefers the display string and falls back to the raw expiry.
        /// </summary>
        internal string MembershipDisplayExpiry { get { return !string.IsNullOrWhiteSpace(DisplayExpiresAt) ? DisplayExpiresAt : ExpiresAt; } }

        internal static LicenseActivationResult Fail(string message, bool requiresAuthentication = false, string errorCode = "")
        {
            return new LicenseActivationResult
            {
                Success = false,
                RequiresAuthentication = requiresAuthentication,
                ErrorCode = errorCode ?? string.Empty,
                Message = message ?? string.Empty
            };
        }
    }

    internal sealed class DeviceRetentionComputer
    {
        internal string Id;
        internal string Name;
        internal string LastSeenAt;
        internal bool Current;
    }

    internal sealed class DeviceRetentionCommit
    {
        internal bool Success;
        internal bool CurrentRetained;
        internal string Message = "";
        internal string ErrorCode = "";
        /// <summary>
        /// Leaves Success and CurrentRetained false.
        /// </summary>
        internal static DeviceRetentionCommit Failed(string message, string code) { return new DeviceRetentionCommit { Message = message, ErrorCode = code }; }
    }

    internal sealed class DeviceRetentionState
    {
        /// <summary>
        /// Limit is how many devices may be kept. With Required false and an empty Error, no
        /// retention step is needed.
        /// </summary>
        internal bool Required; internal int Limit; internal string PlanName = "", Revision = "", Ticket = "", Error = "";
        internal readonly List<DeviceRetentionComputer> Devices = new List<DeviceRetentionComputer>();

        /// <summary>
        /// Example with Limit 2 and devices A, B, C: [A,B] passes. [A,A] fails as a duplicate,
        /// [A,B,C] exceeds the limit, and [D] is unknown. IDs compare ordinally, and a parse
        /// failure (non-empty Error) rejects everything.
        /// </summary>
        internal bool ValidSelection(string[] ids)
        {
            return Required && Error.Length == 0 && ids != null && ids.Length > 0 &&
                ids.Length <= Limit && ids.Distinct(StringComparer.Ordinal).Count() == ids.Length &&
                ids.All(id => Devices.Any(d => d.Id == id));
        }

        internal static DeviceRetentionState Failed(string error) { return new DeviceRetentionState { Error = error }; }
        /// <summary>
        /// Any missing key, wrong type, null entry or conversion error throws, and the catch turns
        /// it into one Failed state with a single message.
        /// </summary>
        internal static DeviceRetentionState Parse(Dictionary<string, object> payload)
        {
            var state = new DeviceRetentionState();
            try
            {
                var status = Convert.ToString(payload["status"], CultureInfo.InvariantCulture);
                // These statuses return a default state with Required false.
                if (status == "NORMAL" || status == "EXPIRED") return state;
                if (status != "RETENTION_REQUIRED") throw new InvalidDataException();
                state.Required = true;
                state.Limit = Convert.ToInt32(payload["limit"], CultureInfo.InvariantCulture);
                state.PlanName = Convert.ToString(payload["planName"], CultureInfo.InvariantCulture);
                state.Revision = Convert.ToString(payload["revision"], CultureInfo.InvariantCulture);
                state.Ticket = Convert.ToString(payload["ticket"], CultureInfo.InvariantCulture);
                var items = payload["devices"] as object[];
                // The list must be complete, at most 1000 entries, and match the total. Limit must
                // be at least 1 and strictly below the device count, so 3 devices allow a limit of
                // 1 or 2. Revision and ticket must be non-empty.
                if (items == null || items.Length > 1000 || !(payload["complete"] is bool) || !(bool)payload["complete"] ||
                    items.Length != Convert.ToInt32(payload["total"], CultureInfo.InvariantCulture) ||
                    state.Limit < 1 || state.Limit >= items.Length || string.IsNullOrEmpty(state.Revision) || string.IsNullOrEmpty(state.Ticket)) throw new InvalidDataException();
                foreach (var raw in items)
                {
                    var item = raw as Dictionary<string, object>;
                    var id = Convert.ToString(item["id"], CultureInfo.InvariantCulture);
                    // A non-dictionary item makes item null, and the index then throws into the
                    // catch.
                    if (string.IsNullOrWhiteSpace(id) || !(item["current"] is bool)) throw new InvalidDataException();
                    state.Devices.Add(new DeviceRetentionComputer { Id = id, Name = Convert.ToString(item["name"], CultureInfo.InvariantCulture), LastSeenAt = Convert.ToString(item["lastSeenAt"], CultureInfo.InvariantCulture), Current = (bool)item["current"] });
                }
                // IDs must be unique, and exactly one device must be marked current.
                if (state.Devices.Select(d => d.Id).Distinct().Count() != items.Length || state.Devices.Count(d => d.Current) != 1) throw new InvalidDataException();
                return state;
            }
            catch { return Failed("服务器返回的电脑列表不完整，请重试或联系客服。没有更改任何绑定。"); }
        }
    }
}
