/*
 * Drives an AI video generation workflow against a remote integration API and keeps per-account
 * state on local disk. The constructor creates storage folders, a persistent local identity and
 * the HTTP transport, then loads the record and material lists from JSON. EnsureSessionAsync later
 * binds the cloud account and moves storage to a per-account folder. HandleAsync dispatches UI
 * commands: media is staged locally in ordered chunks and re-sent in chunks to the cloud,
 * PrepareAsync validates a request and gets a quote, SubmitAsync turns the quote into a persisted
 * record, and RefreshAsync polls until records settle. One lock object guards the shared
 * collections, and two semaphores serialize session binding and submit/refresh work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Disposing releases the HTTP client and the generation semaphore.
    /// </summary>
    internal sealed class RenbetixVideoService : IDisposable
    {
        /// <summary>
        /// Accepted workflow codes. ModelsAsync rejects any other value, and PrepareAsync inherits
        /// that check through it.
        /// </summary>
        internal static readonly string[] Workflows = new[] { "MODEL_SELLING", "PRODUCT_REPLACEMENT", "TEXT_TO_VIDEO", "FIRST_FRAME_TO_VIDEO", "PRODUCT_REPLACE" };

        /// <summary>
        /// Production constructor: the default storage root and no injected handler, so
        /// testTransport is false and cloud calls go through the session-bound reflective path.
        /// </summary>
        internal RenbetixVideoService() : this(DefaultDirectory, null) { }
        /// <summary>
        /// Allows only one caller at a time to run the bootstrap exchange in EnsureSessionAsync.
        /// </summary>
        private readonly SemaphoreSlim sessionGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Current storage folder. It starts as the storage root and is repointed to
        /// accounts/&lt;hash&gt; once a session is bound, so files written before binding land in
        /// the root.
        /// </summary>
        private string directory;
        /// <summary>
        /// Raises the serializer limits to 8 MB of JSON text and a nesting depth of 60 for both
        /// stored lists and API bodies.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 60 };
        private readonly HttpClient http;
        /// <summary>
        /// Local staged uploads keyed by a random token. Each holds the file path, declared size,
        /// kind and bytes written so far, and lives only in memory.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> uploads = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Quotes from PrepareAsync keyed by quoteId. They are kept only in memory, so SubmitAsync
        /// cannot find a quote made before a restart.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> quotes = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Generation records, newest first because SubmitAsync inserts at index 0. Persisted to
        /// records.json in the current folder.
        /// </summary>
        private readonly List<Dictionary<string, object>> records;
        /// <summary>
        /// Cloud-uploaded materials for the current account, persisted to materials.json.
        /// PrepareAsync only accepts asset ids found here.
        /// </summary>
        private readonly List<Dictionary<string, object>> materials;
        /// <summary>
        /// Serializes SubmitAsync and RefreshAsync so a record is not submitted or polled twice at
        /// once. RefreshAsync skips instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim generationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards uploads, quotes, records, materials, externalUserId and every SaveList call.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Starts as the local identity from identity.txt and is replaced by the cloud-issued user
        /// id after bootstrap.
        /// </summary>
        private string externalUserId;
        internal static readonly string DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, "Renbetix");
        private readonly string storageRoot;
        /// <summary>
        /// True whenever a handler was injected. Cloud calls then post straight to a fixed URL and
        /// session binding is skipped.
        /// </summary>
        private readonly bool testTransport;
        private bool sessionReady;

        /// <summary>
        /// Sets directory first because LoadList and the folder creation below combine paths with
        /// it.
        /// </summary>
        internal RenbetixVideoService(string storage, HttpMessageHandler handler)
        {
            directory = storage;
            storageRoot = storage;
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(Path.Combine(directory, "uploads"));
            Directory.CreateDirectory(Path.Combine(directory, "results"));
            var file = Path.Combine(directory, "identity.txt");
            // The identity is generated once with a random GUID in hex form and reused on later
            // runs from the same storage root.
            if (!File.Exists(file)) File.WriteAllText(file, "dorberel-local-" + Guid.NewGuid().ToString("N"), Encoding.UTF8);
            externalUserId = File.ReadAllText(file, Encoding.UTF8).Trim();
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols that
            // are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The default handler does not follow redirects. An injected handler is used exactly
            // as given.
            http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler);
            testTransport = handler != null;
            http.Timeout = TimeSpan.FromMinutes(5);
            // Loaded from the root folder here. EnsureSessionAsync reloads both lists from the
            // account folder once a session is bound.
            records = LoadList("records.json");
            materials = LoadList("materials.json");
        }
        /// <summary>
        /// Builds a dictionary from alternating key/value arguments, e.g. Obj("a", 1, "b", 2) gives
        /// {a:1, b:2}. A repeated key keeps its last value. Callers must pass an even count with
        /// string keys.
        /// </summary>
        internal static Dictionary<string, object> Obj(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            for (var i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
            return result;
        }
        /// <summary>
        /// Any non-dictionary, including null, becomes a fresh empty dictionary, so chained Get/Map
        /// lookups never meet null.
        /// </summary>
        internal static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        /// <summary>
        /// Returns null for a null dictionary or a missing key, so callers cannot tell the two
        /// apart from a stored null.
        /// </summary>
        internal static object Get(Dictionary<string, object> value, string key) { object result; return value != null && value.TryGetValue(key, out result) ? result : null; }
        /// <summary>
        /// Formats with the invariant culture, so a boolean becomes "True" or "False" and a missing
        /// value becomes "".
        /// </summary>
        internal static string Text(Dictionary<string, object> value, string key) { return Convert.ToString(Get(value, key), CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Strings and dictionaries are enumerable but are deliberately not treated as arrays.
        /// They, null and any other scalar give an empty array.
        /// </summary>
        internal static object[] Array(object value)
        {
            var enumerable = value as IEnumerable;
            return enumerable != null && !(value is string) && !(value is IDictionary) ? enumerable.Cast<object>().ToArray() : new object[0];
        }
        /// <summary>
        /// Parses the text form. Missing, fractional or out-of-range values all give 0, e.g. "12.5"
        /// gives 0.
        /// </summary>
        internal static int Number(Dictionary<string, object> value, string key) { int result; return int.TryParse(Text(value, key), out result) ? result : 0; }
        /// <summary>
        /// Test transport counts as configured without a bound session.
        /// </summary>
        internal bool Configured { get { return sessionReady || testTransport; } }

        /// <summary>
        /// A missing file gives an empty list. A top-level non-array gives an empty list too, and
        /// non-object elements become empty dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> LoadList(string file)
        {
            var path = Path.Combine(directory, file);
            return File.Exists(path) ? Array(json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8))).Select(Map).ToList() : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Writes to a uniquely named temp file first. File.Replace then swaps it in and keeps the
        /// previous version as .bak, while the first save simply moves the temp into place.
        /// </summary>
        private void SaveList(string file, object value)
        {
            var path = Path.Combine(directory, file);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, json.Serialize(value), Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }

        /// <summary>
        /// Sends one action to the integration API and returns the parsed JSON (dictionaries,
        /// arrays, scalars). Test transport posts directly. Otherwise the call is routed through a
        /// license client found by reflection in the host application. Failures surface as
        /// RenbetixApiException carrying an HTTP-style status.
        /// </summary>
        private async Task<object> CloudAsync(string action, Dictionary<string, object> payload)
        {
            HttpResponseMessage response;
            if (testTransport)
            {
                response = await http.PostAsync(BrandRuntime.ApiUrl("https://api.videostudio.example/v1/integrations/renbetix/") + action,
                    new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json"));
                using (response)
                {
                    // The body is parsed before the status check so that an error envelope can
                    // supply the exception message.
                    var body = json.DeserializeObject(await response.Content.ReadAsStringAsync());
                    if (!response.IsSuccessStatusCode)
                        throw new RenbetixApiException(AiAccessMessages.FromEnvelope(Map(body)) ?? Text(Map(Get(Map(body), "error")), "message"), (int)response.StatusCode);
                    return body;
                }
            }

            // Scans every loaded assembly for the client type and fails with a user-facing message
            // when the host application has not loaded it.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType("QianchuanAuto.LicenseActivationClient", false) != null);
            if (assembly == null) throw new InvalidOperationException("请从正式软件的 AI 视频页面登录后使用。");
            var authorizationType = assembly.GetType("QianchuanAuto.DorberelRuntimeAuthorization");
            // The static IsAdministrator flag picks both the posting method name and the path
            // prefix used below.
            var administratorMode = (bool)authorizationType.GetProperty("IsAdministrator", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
            var clientType = assembly.GetType("QianchuanAuto.LicenseActivationClient");
            // Creates the client through a possibly non-public constructor that takes the
            // application's product version as its only argument.
            var client = Activator.CreateInstance(clientType, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null,
                new object[] { Application.ProductVersion }, CultureInfo.InvariantCulture);
            var method = clientType.GetMethod(administratorMode ? "PostAdministratorJsonAsync" : "PostAuthorizedJsonAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            // Passes the relative path, the payload, the number 150000 unchanged and no
            // cancellation token. The method's result type is not known here, so the task is
            // handled as a plain Task.
            var task = (Task)method.Invoke(client, new object[] { (administratorMode ? "/admin/api" : "/v1") + "/integrations/renbetix/" + action, payload, 150000, CancellationToken.None });
            await task.ConfigureAwait(false);
            // The task's Result and the result's Success, ErrorCode, Message, StatusCode and Json
            // members are read by reflection as fields.
            var result = task.GetType().GetProperty("Result").GetValue(task, null);
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (!(bool)result.GetType().GetField("Success", flags).GetValue(result))
            {
                var errorCode = result.GetType().GetField("ErrorCode", flags);
                // A localized message is tried only when an ErrorCode field exists. Otherwise, or
                // when the helper returns null, the raw Message is used.
                var localised = errorCode == null ? null : AiAccessMessages.ForServiceError(Convert.ToString(errorCode.GetValue(result)),
                    Convert.ToString(result.GetType().GetField("Message", flags).GetValue(result)));
                throw new RenbetixApiException(localised ?? Convert.ToString(result.GetType().GetField("Message", flags).GetValue(result)), (int)result.GetType().GetField("StatusCode", flags).GetValue(result));
            }
            // The Json field text is parsed into the same loose shape that test mode returns.
            return json.DeserializeObject(Convert.ToString(result.GetType().GetField("Json", flags).GetValue(result)));
        }

        /// <summary>
        /// Uses double-checked binding: a lock-free fast path, then a recheck inside the gate. Test
        /// transport never binds. If bootstrap fails, sessionReady stays false and the next call
        /// tries again.
        /// </summary>
        private async Task EnsureSessionAsync()
        {
            if (sessionReady || testTransport) return;
            await sessionGate.WaitAsync();
            try
            {
                if (sessionReady) return;

                var result = Map(await CloudAsync("bootstrap", Obj()));
                var userId = Text(result, "externalUserId");
                // The bound id must carry one of the two expected prefixes. Otherwise binding
                // stops before the storage folder changes.
                if (!userId.StartsWith("dorberel:") && !userId.StartsWith("dorberel-admin:"))
                    throw new InvalidOperationException("AI 视频账号绑定失败。");

                // Lowercase hex of the SHA-256 of the user id (64 characters) names the account
                // folder. Each account gets its own records, materials and downloads, and the raw
                // id never appears in a path.
                var identity = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(userId)))
                    .Replace("-", "").ToLowerInvariant();
                directory = Path.Combine(storageRoot, "accounts", identity);
                Directory.CreateDirectory(Path.Combine(directory, "uploads"));
                Directory.CreateDirectory(Path.Combine(directory, "results"));

                // The lists are refilled in place under the lock, so code holding references to
                // them sees the account's data.
                lock (sync)
                {
                    externalUserId = userId;
                    records.Clear();
                    records.AddRange(LoadList("records.json"));
                    materials.Clear();
                    materials.AddRange(LoadList("materials.json"));
                }
                // Set only after the folders and lists are ready, so the fast path never sees a
                // half-bound session.
                sessionReady = true;
            }
            finally { sessionGate.Release(); }
        }

        /// <summary>
        /// The session is bound before the workflow check. The raw "models" value is returned and
        /// may be null when the response lacks it.
        /// </summary>
        internal async Task<object> ModelsAsync(string workflow)
        {
            await EnsureSessionAsync();
            if (!Workflows.Contains(workflow)) throw new ArgumentException("不支持的创作方式。");
            var result = await CloudAsync("models", Obj("workflowType", workflow));
            return Get(Map(result), "models");
        }

        /// <summary>
        /// Returns a snapshot built under the lock. Records are deep-cloned so callers cannot
        /// change stored state, and "saved" is the subset whose saved flag is boolean true.
        /// </summary>
        internal object State()
        {
            lock (sync) return Obj("configured", Configured, "records", records.Select(Clone).ToArray(),
                "saved", records.Where(r => Get(r, "saved") is bool && (bool)r["saved"]).Select(Clone).ToArray());
        }
        /// <summary>
        /// Deep-copies through a JSON round trip. A failed record with a blank error gets a reason
        /// from its detail, or from its submission when detail is empty; the stored record is left
        /// unchanged.
        /// </summary>
        private Dictionary<string, object> Clone(Dictionary<string, object> value)
        {
            var result = Map(json.DeserializeObject(json.Serialize(value)));
            if (Text(result, "status") == "failed" && string.IsNullOrWhiteSpace(Text(result, "error")))
            {
                var detail = Map(Get(result, "detail"));
                result["error"] = FailureReason(detail.Count == 0 ? Map(Get(result, "submission")) : detail, true);
            }
            return result;
        }

        /// <summary>
        /// Returns the first non-blank trimmed value among the keys in order, or "" when none has
        /// one.
        /// </summary>
        private static string FirstText(Dictionary<string, object> value, params string[] keys)
        {
            foreach (var key in keys)
            {
                var text = Text(value, key).Trim();
                if (text.Length > 0) return text;
            }
            return "";
        }

        /// <summary>
        /// Maps provider status synonyms onto six canonical names. Unknown values pass through
        /// trimmed and uppercased, e.g. " canceled " gives "CANCELED", and null gives "".
        /// </summary>
        private static string CanonicalStatus(string value)
        {
            switch ((value ?? "").Trim().ToUpperInvariant())
            {
                case "SUCCEEDED":
                case "SUCCESS":
                case "COMPLETED": return "SUCCEEDED";
                case "FAILED":
                case "FAILURE": return "FAILED";
                case "PARTIAL": return "PARTIAL";
                case "QUEUED":
                case "PENDING": return "QUEUED";
                case "RUNNING":
                case "GENERATING": return "RUNNING";
                case "PREPARING": return "PREPARING";
                default: return (value ?? "").Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Reduces a provider history detail to one submission-shaped dictionary with canonical
        /// status, terminal flag, failure object and a tasks array, so ApplyResult and
        /// FailureReason can read a single layout.
        /// </summary>
        internal static Dictionary<string, object> NormalizeHistoryDetail(Dictionary<string, object> detail, string clientRequestId, string submissionNo, string taskNo = "")
        {
            if (detail == null) return new Dictionary<string, object>();

            // Only non-empty entries are considered, and entries whose "item" is empty are skipped
            // below.
            var sourceEntries = Array(Get(detail, "items")).Select(Map).Where(entry => entry.Count > 0).ToArray();
            Dictionary<string, object> selectedItem = null;
            foreach (var entry in sourceEntries)
            {
                var item = Map(Get(entry, "item"));
                if (item.Count == 0) continue;

                var reference = Map(Get(entry, "ref"));
                // submissionNo may match the item's submissionNo, its taskNo or ref.recordNo,
                // while taskNo may match the item's taskNo or ref.recordNo. Empty ids never match.
                // The first match wins; otherwise the first usable item is kept.
                if ((!string.IsNullOrEmpty(submissionNo) && (Text(item, "submissionNo") == submissionNo || Text(item, "taskNo") == submissionNo || Text(reference, "recordNo") == submissionNo))
                    || (!string.IsNullOrEmpty(taskNo) && (Text(item, "taskNo") == taskNo || Text(reference, "recordNo") == taskNo)))
                {
                    selectedItem = item;
                    break;
                }
                if (selectedItem == null) selectedItem = item;
            }

            // Without a usable item, a shallow copy of detail is returned with no status
            // normalization or synthesized tasks.
            if (selectedItem == null) return new Dictionary<string, object>(detail);

            var selected = new Dictionary<string, object>(selectedItem);
            var status = CanonicalStatus(FirstText(selected, "status", "state"));
            if (status.Length > 0) selected["status"] = status;
            // The caller's ids are added only when the item lacks them.
            if (FirstText(selected, "submissionNo") == "" && submissionNo.Length > 0) selected["submissionNo"] = submissionNo;
            if (FirstText(selected, "clientRequestId") == "" && clientRequestId.Length > 0) selected["clientRequestId"] = clientRequestId;

            // A failure object is built from flat fields when none exists, e.g. {errorMessage:"x",
            // failureCode:"E1"} gives failure {code:"E1", message:"x"}.
            var failure = Map(Get(selected, "failure"));
            if (failure.Count == 0)
            {
                var message = FirstText(selected, "failureMessage", "errorMessage", "safeFailReason");
                if (message.Length > 0) failure = Obj("code", FirstText(selected, "failureCode", "safeFailureCode"), "message", message);
            }
            if (failure.Count > 0) selected["failure"] = failure;

            bool terminal;
            object providerTerminal;
            // A boolean terminal flag from the provider wins. Otherwise the item is terminal when
            // its status is SUCCEEDED, FAILED or PARTIAL, or when finishedAt is set.
            if (selected.TryGetValue("terminal", out providerTerminal) && providerTerminal is bool)
                terminal = (bool)providerTerminal;
            else
                terminal = status == "SUCCEEDED" || status == "FAILED" || status == "PARTIAL" || FirstText(selected, "finishedAt") != "";
            selected["terminal"] = terminal;

            // When the item has no tasks, a single OUTPUT task is built from its flat fields
            // below.
            var tasks = Array(Get(selected, "tasks")).Select(Map).Where(task => task.Count > 0).ToArray();
            if (tasks.Length == 0)
            {
                var results = Array(Get(selected, "results")).Select(Map).Where(result => result.Count > 0)
                    .Select(result =>
                    {
                        var normalized = new Dictionary<string, object>(result);
                        var type = Text(normalized, "type").Trim().ToUpperInvariant();
                        if (type.Length == 0 && Text(normalized, "url") != "") type = "VIDEO";
                        if (type.Length > 0) normalized["type"] = type;
                        if (!normalized.ContainsKey("available") && Text(normalized, "url") != "") normalized["available"] = true;
                        return normalized;
                    }).Cast<Dictionary<string, object>>().ToArray();
                var genericTaskNo = FirstText(selected, "taskNo", "jobNo");
                // The synthetic task is created only when there is a task number, a result or a
                // failure. Otherwise tasks stays an empty array.
                if (genericTaskNo.Length > 0 || results.Length > 0 || failure.Count > 0)
                    tasks = new[] { Obj("taskNo", genericTaskNo, "role", "OUTPUT", "status", status, "terminal", terminal, "failure", failure.Count == 0 ? null : failure, "results", results) };
            }
            selected["tasks"] = tasks;
            return selected;
        }

        /// <summary>
        /// Collects failure objects from the top level, the submission, each task and each history
        /// item, including flat item fields. Each is formatted as message plus its code in
        /// brackets, and exact duplicates are dropped in first-seen order. Two tasks with the same
        /// message and code give one reason.
        /// </summary>
        internal static string FailureReason(Dictionary<string, object> detail, bool failed)
        {
            var candidates = new List<Dictionary<string, object>>();
            candidates.Add(Map(Get(detail, "failure")));
            candidates.Add(Map(Get(Map(Get(detail, "submission")), "failure")));
            candidates.AddRange(Array(Get(detail, "tasks")).Select(Map).Select(task => Map(Get(task, "failure"))));
            foreach (var entry in Array(Get(detail, "items")).Select(Map))
            {
                var item = Map(Get(entry, "item"));
                candidates.Add(Map(Get(item, "failure")));
                var message = FirstText(item, "failureMessage", "errorMessage", "safeFailReason");
                if (message.Length > 0) candidates.Add(Obj("code", FirstText(item, "failureCode", "safeFailureCode"), "message", message));
            }

            var reasons = new List<string>();
            foreach (var candidate in candidates)
            {
                var message = Text(candidate, "message").Trim();
                var code = Text(candidate, "code").Trim();
                if (message.Length == 0 && code.Length == 0) continue;
                // A candidate with only a code still gets a generic message so that the code is
                // shown.
                if (message.Length == 0) message = "平台未返回详细失败原因";
                if (code.Length > 0) message += "（错误代码：" + code + "）";
                if (!reasons.Contains(message)) reasons.Add(message);
            }
            // With no reasons, a generic support message is returned only when failed is true;
            // otherwise the result is "".
            if (reasons.Count == 0) return failed ? "平台未返回详细失败原因，请提供任务编号联系支持。" : "";
            return string.Join("；", reasons);
        }
        /// <summary>
        /// Opens a local staging upload. Videos may be up to 200 MB (209,715,200 bytes) and images
        /// up to 20 MB. Any other kind, or a size that Number reads as 0 or less, is rejected. It
        /// creates an empty file and returns the token needed for AppendUpload.
        /// </summary>
        internal object StartUpload(Dictionary<string, object> payload)
        {
            var size = Number(payload, "size");
            var kind = Text(payload, "kind");
            var limitMb = kind == "video" ? 200 : 20;
            if (size <= 0 || size > limitMb * 1024 * 1024 || (kind != "video" && kind != "image"))
                throw new ArgumentException("素材大小超出限制：视频 200 MB、图片 20 MB。");

            var token = Guid.NewGuid().ToString("N");
            var path = Path.Combine(directory, "uploads", token + ".upload");
            using (File.Create(path)) { }
            lock (sync) uploads[token] = Obj("path", path, "size", size, "kind", kind, "written", 0);
            return Obj("token", token);
        }

        /// <summary>
        /// The whole append runs under the lock, so chunks for every token are written one at a
        /// time.
        /// </summary>
        internal object AppendUpload(Dictionary<string, object> payload)
        {
            lock (sync)
            {
                Dictionary<string, object> upload;
                if (!uploads.TryGetValue(Text(payload, "token"), out upload)) throw new ArgumentException("素材上传已失效，请重新选择。");
                var encoded = Text(payload, "data");
                // The base64 length is capped at 1,500,000 characters before decoding, which
                // bounds a chunk at about 1,125,000 bytes.
                if (encoded.Length > 1500000) throw new ArgumentException("上传分块过大。");
                var bytes = Convert.FromBase64String(encoded);
                // A chunk must start exactly at the bytes already written and must not pass the
                // declared size. With size 1000 and 600 written, offset 600 with 400 bytes is
                // accepted, but a resent chunk at offset 0 is rejected.
                if (Number(payload, "offset") != Number(upload, "written") || Number(upload, "written") + bytes.Length > Number(upload, "size"))
                    throw new ArgumentException("素材上传顺序异常。");
                using (var stream = new FileStream(Text(upload, "path"), FileMode.Append, FileAccess.Write)) stream.Write(bytes, 0, bytes.Length);
                upload["written"] = Number(upload, "written") + bytes.Length;
                return Obj("written", upload["written"]);
            }
        }

        /// <summary>
        /// The token is removed under the lock before the network upload, so a second finish with
        /// the same token fails. The staged file is deleted whether the cloud upload succeeds or
        /// fails.
        /// </summary>
        internal async Task<object> FinishUploadAsync(Dictionary<string, object> payload)
        {
            Dictionary<string, object> upload;
            string path;
            lock (sync)
            {
                if (!uploads.TryGetValue(Text(payload, "token"), out upload) || Number(upload, "written") != Number(upload, "size")) throw new ArgumentException("素材尚未上传完整。");
                uploads.Remove(Text(payload, "token"));
                path = Text(upload, "path");
            }
            try { return await UploadFileAsync(path, Text(upload, "kind")); }
            finally { if (File.Exists(path)) File.Delete(path); }
        }
        /// <summary>
        /// Checks the real file type from its first 16 bytes, then re-uploads the file to the cloud
        /// in chunks and records the resulting material for the current account.
        /// </summary>
        internal async Task<object> UploadFileAsync(string path, string kind)
        {
            await EnsureSessionAsync();
            var head = new byte[16];
            // A file shorter than 16 bytes leaves the remaining header bytes at zero.
            using (var input = File.OpenRead(path)) input.Read(head, 0, head.Length);
            string mime = "";
            if (kind == "image")
            {
                // The magic numbers are JPEG FF D8, PNG 0x89 followed by "PNG", and WEBP at offset
                // 8. Video accepts an MP4 "ftyp" box at offset 4 or the WebM/EBML header 1A 45 DF
                // A3.
                if (head[0] == 0xff && head[1] == 0xd8) mime = "image/jpeg";
                else if (head[0] == 0x89 && Encoding.ASCII.GetString(head, 1, 3) == "PNG") mime = "image/png";
                else if (Encoding.ASCII.GetString(head, 8, 4) == "WEBP") mime = "image/webp";
            }
            else if (kind == "video")
            {
                if (Encoding.ASCII.GetString(head, 4, 4) == "ftyp") mime = "video/mp4";
                else if (head[0] == 0x1a && head[1] == 0x45 && head[2] == 0xdf && head[3] == 0xa3) mime = "video/webm";
            }
            if (mime == "") throw new ArgumentException("请选择有效的 JPG / PNG / WEBP 图片或 MP4 / WEBM 视频。");
            var size = new FileInfo(path).Length;
            // The size is re-checked on the actual file with long arithmetic, so a file above int
            // range is also rejected.
            if (size <= 0 || size > (kind == "video" ? 200L : 20L) * 1024 * 1024) throw new ArgumentException("素材大小超出限制。");

            var session = Map(await CloudAsync("upload-start", Obj("kind", kind, "size", size)));
            var token = Text(session, "token");
            // A 512 KiB chunk (524,288 bytes) encodes to 699,052 base64 characters.
            const int chunkBytes = 512 * 1024;
            using (var input = File.OpenRead(path))
            {
                var buffer = new byte[chunkBytes];
                long offset = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // ReplayUploadAsync may resend a chunk at the same offset. The server's
                    // reported total must then equal the running offset, e.g. 1,048,576 after two
                    // full chunks.
                    var result = Map(await ReplayUploadAsync("upload-chunk", Obj("token", token, "offset", offset, "data", Convert.ToBase64String(buffer, 0, read))));
                    offset += read;
                    if (Number(result, "written") != offset) throw new InvalidOperationException("服务器素材上传进度异常，请重新上传。");
                }
            }
            var material = Map(await ReplayUploadAsync("upload-finish", Obj("token", token)));
            // PrepareAsync only accepts asset ids found in this per-account list.
            lock (sync) { materials.Add(material); SaveList("materials.json", materials); }
            return material;
        }

        /// <summary>
        /// Makes at most two attempts, 500 ms apart. A definitive API error is never retried, and
        /// exceptions other than API or HTTP request errors propagate at once.
        /// </summary>
        private async Task<object> ReplayUploadAsync(string action, Dictionary<string, object> payload)
        {
            for (var attempt = 0; ; attempt++)
            {
                try { return await CloudAsync(action, payload); }
                catch (RenbetixApiException error) { if (attempt >= 1 || error.Definitive) throw; }
                catch (HttpRequestException) { if (attempt >= 1) throw; }
                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Validates a generation request against the live model list and the stored materials,
        /// then asks the cloud for a quote. The quote is cached in memory for SubmitAsync, and a
        /// summary is returned for the user to confirm.
        /// </summary>
        internal async Task<object> PrepareAsync(Dictionary<string, object> input)
        {
            var workflow = Text(input, "workflowType");
            var model = Array(await ModelsAsync(workflow)).Select(Map)
                .FirstOrDefault(m => Text(m, "id") == Text(input, "modelId"));
            if (model == null) throw new ArgumentException("该模型当前不可用，请重新选择。");
            var prompt = Text(input, "prompt").Trim();
            // The limit counts UTF-16 characters of the trimmed prompt.
            if (prompt.Length == 0 || prompt.Length > 2000) throw new ArgumentException("请输入 1–2000 字的视频提示词。");
            var videoCapability = Map(Get(Map(Get(model, "capabilities")), "video"));
            var parameters = Array(Get(Map(Get(model, "parameterContract")), "parameters")).Select(Map).ToArray();
            foreach (var key in new[] { "duration", "resolution", "ratio" })
            {
                // Allowed values come from the parameter contract entry with the matching code
                // (ratio also matches aspect_ratio). Without such an entry they come from the
                // model's video capability lists. Values compare as strings, so duration 5 must
                // appear as "5", and a missing list rejects every value.
                var match = parameters.FirstOrDefault(p => Text(p, "code") == key || (key == "ratio" && Text(p, "code") == "aspect_ratio"));
                var allowed = Array(match == null ? Get(videoCapability, key == "duration" ? "durations" : key == "resolution" ? "resolutions" : "ratios") : Get(match, "enumValues")).Select(value => Convert.ToString(value));
                if (!allowed.Contains(Text(input, key))) throw new ArgumentException("所选" + key + "已不可用，请刷新模型参数。");
            }

            var materialsInput = Array(Get(input, "materials"));
            var materialsPayload = new List<Dictionary<string, object>>();
            foreach (var rawMaterial in materialsInput)
            {
                var material = Map(rawMaterial);
                var role = Text(material, "role");
                if (!new[] { "REFERENCE_VIDEO", "FIRST_FRAME", "MODEL", "PRODUCT_1", "PRODUCT_2", "PRODUCT_3" }.Contains(role)) throw new ArgumentException("素材角色无效。");
                if (material.ContainsKey("catalogItemId"))
                {
                    Guid catalogId;
                    // A platform catalog model is allowed only as MODEL in MODEL_SELLING, never
                    // together with an assetId, and only with a hyphenated GUID id.
                    if (role != "MODEL" || workflow != "MODEL_SELLING" || material.ContainsKey("assetId") || !Guid.TryParseExact(Text(material, "catalogItemId"), "D", out catalogId))
                        throw new ArgumentException("平台模特选择无效。");

                    // The model library is fetched for each catalog material, and only an entry
                    // with an https url is accepted.
                    var library = Map(await CloudAsync("model-library", Obj()));
                    var selected = Array(Get(library, "female")).Concat(Array(Get(library, "male"))).Select(Map)
                        .FirstOrDefault(item => Text(item, "id") == catalogId.ToString("D"));
                    if (selected == null || !Text(selected, "url").StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("该平台模特当前不可用，请重新选择。");
                    materialsPayload.Add(Obj("role", role, "catalogItemId", selected["id"], "url", selected["url"]));
                    continue;
                }
                Dictionary<string, object> stored;
                // Uploaded materials are resolved only against this account's stored list, and the
                // stored id and url are sent rather than the caller's values.
                lock (sync) stored = materials.FirstOrDefault(m => Text(m, "assetId") == Text(material, "assetId"));
                if (stored == null) throw new ArgumentException("素材尚未上传或不属于当前本机身份。");
                materialsPayload.Add(Obj("role", role, "assetId", stored["assetId"], "url", stored["url"]));
            }
            var roles = materialsPayload.Select(m => Text(m, "role")).ToArray();
            // Each role may appear at most once.
            if (roles.Distinct().Count() != roles.Length) throw new ArgumentException("同一素材位置不能重复提交。");
            // Required roles per workflow: MODEL_SELLING and PRODUCT_REPLACEMENT need
            // REFERENCE_VIDEO and PRODUCT_1, MODEL_SELLING also needs MODEL, FIRST_FRAME_TO_VIDEO
            // needs FIRST_FRAME, PRODUCT_REPLACE needs PRODUCT_1, and TEXT_TO_VIDEO needs none.
            if ((workflow == "MODEL_SELLING" || workflow == "PRODUCT_REPLACEMENT") && (!roles.Contains("REFERENCE_VIDEO") || !roles.Contains("PRODUCT_1"))) throw new ArgumentException("请上传参考视频及商品图。");
            if (workflow == "MODEL_SELLING" && !roles.Contains("MODEL")) throw new ArgumentException("请选择平台模特或上传模特图。");
            if (workflow == "FIRST_FRAME_TO_VIDEO" && !roles.Contains("FIRST_FRAME")) throw new ArgumentException("请上传首帧图片。");
            if (workflow == "PRODUCT_REPLACE" && !roles.Contains("PRODUCT_1")) throw new ArgumentException("请上传参考商品图片。");

            // The fresh clientRequestId also becomes the record id in SubmitAsync and the context
            // projectId below.
            var request = Obj(
                "clientRequestId", "cb-" + Guid.NewGuid().ToString("N"),
                "workflowType", workflow,
                "prompt", prompt,
                "modelId", model["id"],
                "parameterSchemaVersion", model["parameterSchemaVersion"],
                "platform", "DOUYIN_SHOP",
                "contentLanguage", "NONE",
                "language", "zh-CN",
                "ratio", input["ratio"], "duration", input["duration"], "resolution", input["resolution"],
                "materials", materialsPayload,
                "externalUserId", externalUserId
            );
            request["context"] = Obj("workspace", "dorberel-ai-video", "projectId", request["clientRequestId"]);
            // Removed before the quote call, so neither the quote request nor the cached request
            // carries the user id.
            request.Remove("externalUserId");
            var quote = Map(await CloudAsync("quote", request));
            // The quote must echo the same clientRequestId, tying it to this request.
            if (Text(quote, "quoteId") == "" || Text(quote, "clientRequestId") != Text(request, "clientRequestId")) throw new InvalidOperationException("返回的报价与当前任务不匹配。");
            var stored2 = Obj("quoteId", quote["quoteId"], "credits", quote["estimatedCredits"], "modelName", model["modelName"], "request", request, "platformQuote", quote, "createdAt", DateTime.UtcNow.ToString("o"));
            lock (sync) quotes[Text(stored2, "quoteId")] = stored2;
            return Obj("quoteId", stored2["quoteId"], "credits", stored2["credits"], "modelName", stored2["modelName"], "duration", input["duration"], "resolution", input["resolution"], "ratio", input["ratio"]);
        }

        /// <summary>
        /// Under the generation gate, creates a record once per clientRequestId, so repeated
        /// submits of one quote reuse the same record. A failed record rethrows its stored error,
        /// and the cloud submit runs only while no submissionNo has been recorded.
        /// </summary>
        internal async Task<object> SubmitAsync(string quoteId)
        {
            await generationGate.WaitAsync();
            try
            {
                Dictionary<string, object> quote;
                Dictionary<string, object> request;
                // The lock covers only the lookup and the throw.
                lock (sync) if (!quotes.TryGetValue(quoteId, out quote)) throw new ArgumentException("生成确认已失效，请重新确认。");
                request = Map(Get(quote, "request"));

                Dictionary<string, object> record;
                lock (sync)
                {
                    record = records.FirstOrDefault(r => Text(r, "id") == Text(request, "clientRequestId"));
                    if (record == null)
                    {
                        // The title uses local time as MM-dd HH:mm, while createdAt is UTC in
                        // round-trip format.
                        record = Obj("id", request["clientRequestId"], "workflowType", request["workflowType"],
                            "title", ModeLabel(Text(request, "workflowType")) + " · " + DateTime.Now.ToString("MM-dd HH:mm"),
                            "status", "submitting",
                            "createdAt", DateTime.UtcNow.ToString("o"), "duration", request["duration"], "ratio", request["ratio"], "resolution", request["resolution"],
                            "modelName", quote["modelName"], "estimatedCredits", quote["credits"], "request", request, "quoteId", quote["quoteId"], "saved", false);
                        records.Insert(0, record);
                        SaveList("records.json", records);
                    }
                }
                if (Text(record, "status") == "failed") throw new InvalidOperationException(Text(record, "error"));
                if (Text(record, "submissionNo") == "") await AcceptAsync(record);
                return Clone(record);
            }
            finally { generationGate.Release(); }
        }

        /// <summary>
        /// Submits the quote for a record. On any error it stores the message and persists the list
        /// before rethrowing. A definitive API error marks the record failed, which ends refresh
        /// polling. Other errors leave it submission_pending, so RefreshAsync submits it again.
        /// </summary>
        private async Task AcceptAsync(Dictionary<string, object> record)
        {
            try
            {
                // Records without a quote id cannot be submitted and will not be resent.
                if (Text(record, "quoteId") == "") throw new InvalidOperationException("旧任务没有平台报价，请新建任务；不会自动重复提交旧请求。");
                var payload = Map(await CloudAsync("submit", Obj("quoteId", record["quoteId"], "clientRequestId", record["id"])));
                ApplySubmission(record, Map(Get(payload, "submission")));
            }
            catch (Exception ex)
            {
                lock (sync) { record["status"] = ex is RenbetixApiException && ((RenbetixApiException)ex).Definitive ? "failed" : "submission_pending"; record["error"] = ex.Message; SaveList("records.json", records); }
                throw;
            }
        }

        /// <summary>
        /// Stores the submission and sets status to failed or generating. Error receives any
        /// failure text present, and the generic fallback only when the status is FAILED. The first
        /// handoff task number becomes taskNo, which NormalizeHistoryDetail uses to match history
        /// items.
        /// </summary>
        private void ApplySubmission(Dictionary<string, object> record, Dictionary<string, object> submission)
        {
            lock (sync)
            {
                record["submissionNo"] = Text(submission, "submissionNo");
                record["submission"] = submission;
                var status = CanonicalStatus(Text(submission, "status"));
                record["status"] = status == "FAILED" ? "failed" : "generating";
                record["error"] = FailureReason(submission, status == "FAILED");
                var taskNos = Array(Get(Map(Get(submission, "handoff")), "taskNos"));
                if (taskNos.Length > 0) record["taskNo"] = taskNos[0];
                SaveList("records.json", records);
            }
        }

        internal async Task<object> RefreshAsync()
        {
            // If a submit or refresh holds the gate, the current state is returned at once without
            // polling.
            if (!await generationGate.WaitAsync(0)) return State();
            try
            {
                Dictionary<string, object>[] active;
                // Takes at most 20 unfinished records in list order, newest first, so older active
                // records wait until newer ones settle.
                lock (sync) active = records.Where(r => !new[] { "completed", "failed", "refunded" }.Contains(Text(r, "status"))).Take(20).ToArray();
                foreach (var record in active)
                {
                    try
                    {
                        // A record still lacking a submission number is submitted again before its
                        // detail is fetched.
                        if (Text(record, "submissionNo") == "") await AcceptAsync(record);
                        if (Text(record, "submissionNo") != "")
                        {
                            var detail = Map(await CloudAsync("detail", Obj("clientRequestId", record["id"])));
                            ApplyResult(record, detail);
                        }
                    }
                    catch (Exception ex) { lock (sync) record["error"] = ex.Message; }
                }
                lock (sync) SaveList("records.json", records);
                return State();
            }
            finally { generationGate.Release(); }
        }

        /// <summary>
        /// Merges a polled detail into the record. SUCCEEDED maps to completed, FAILED or PARTIAL
        /// to failed, and anything else to generating, while stage keeps the canonical status. The
        /// first available VIDEO result with a url becomes the downloadable result.
        /// </summary>
        private void ApplyResult(Dictionary<string, object> record, Dictionary<string, object> detail)
        {
            lock (sync)
            {
                var normalized = NormalizeHistoryDetail(detail, Text(record, "id"), Text(record, "submissionNo"), Text(record, "taskNo"));
                // The raw provider detail is kept only when it has history items.
                if (Array(Get(detail, "items")).Length > 0) record["providerDetail"] = detail;
                record["detail"] = normalized; record["error"] = "";
                var status = CanonicalStatus(Text(normalized, "status"));
                record["credits"] = Get(detail, "credits");
                record["status"] = status == "SUCCEEDED" ? "completed" : status == "FAILED" || status == "PARTIAL" ? "failed" : "generating";
                record["stage"] = status;
                record["error"] = FailureReason(normalized, status == "FAILED" || status == "PARTIAL");
                // PARTIAL keeps its failure reasons but adds a prefix noting unfinished tasks.
                if (status == "PARTIAL") record["error"] = "部分任务未完成：" + Text(record, "error");
                var result = Array(Get(normalized, "tasks")).Select(Map).SelectMany(task => Array(Get(task, "results")).Select(Map))
                    .FirstOrDefault(item => Text(item, "type") == "VIDEO" && Get(item, "available") is bool && (bool)item["available"] && Text(item, "url") != "");
                if (result != null) { record["result"] = result; record["url"] = Text(result, "url"); }
                else if (status == "SUCCEEDED") record["error"] = "视频已生成，但文件当前不可下载，可能已超过服务保留期限。";
            }
        }
        /// <summary>
        /// Downloads a completed record's video to results/&lt;id&gt;.mp4 in the current account
        /// folder. An existing file is reused without downloading, and the record is marked saved
        /// either way.
        /// </summary>
        internal async Task<object> SaveResultAsync(string id)
        {
            Dictionary<string, object> record;
            lock (sync) record = records.FirstOrDefault(r => Text(r, "id") == id);
            if (record == null || Text(record, "status") != "completed") throw new ArgumentException("视频尚未生成完成。");
            var path = Path.Combine(directory, "results", Text(record, "id") + ".mp4");
            if (!File.Exists(path))
            {
                Uri uri;
                // Only an absolute https URL that is not a loopback address is fetched.
                if (!Uri.TryCreate(Text(record, "url"), UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.IsLoopback) throw new InvalidOperationException("结果视频地址尚不可用。");
                // A separate default HttpClient is used here, so redirects are followed, unlike
                // the service's own client.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // The response streams into a .download file that is moved into place only
                    // when complete. The finally block removes a partial file.
                    var temporary = path + ".download";
                    try
                    {
                        using (var output = File.Create(temporary)) await response.Content.CopyToAsync(output);
                        File.Move(temporary, path);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
            lock (sync) { record["saved"] = true; record["localPath"] = path; SaveList("records.json", records); }
            return Clone(record);
        }

        /// <summary>
        /// Binds the session before every command, then dispatches by name. Unknown commands throw.
        /// Nested EnsureSessionAsync calls return at once through the fast path.
        /// </summary>
        internal async Task<object> HandleAsync(string command, Dictionary<string, object> payload)
        {
            await EnsureSessionAsync();
            switch (command)
            {
                case "init": return State();
                case "models": return await ModelsAsync(Text(payload, "workflowType"));
                case "modelLibrary": return await CloudAsync("model-library", Obj());
                case "uploadStart": return StartUpload(payload);
                case "uploadChunk": return AppendUpload(payload);
                case "uploadFinish": return await FinishUploadAsync(payload);
                case "prepare": return await PrepareAsync(payload);
                case "submit": return await SubmitAsync(Text(payload, "quoteId"));
                case "refresh": return await RefreshAsync();
                case "save": return await SaveResultAsync(Text(payload, "id"));
                default: throw new ArgumentException("不支持的 AI 视频操作。");
            }
        }
        /// <summary>
        /// PRODUCT_REPLACE and any unknown workflow fall through to the default label.
        /// </summary>
        internal static string ModeLabel(string workflow)
        {
            switch (workflow) { case "MODEL_SELLING": return "模特带货"; case "PRODUCT_REPLACEMENT": return "商品替换"; case "TEXT_TO_VIDEO": return "文生视频"; case "FIRST_FRAME_TO_VIDEO": return "首帧生视频"; default: return "图生视频"; }
        }

        public void Dispose() { http.Dispose(); generationGate.Dispose(); }
    }
}
