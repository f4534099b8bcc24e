/*
 * Keeps a per-account Qianchuan product catalog as a JSON file and builds it either from paged
 * Qianchuan list responses or from Douyin fallback records. Scope hashes shop, slot and advertiser
 * into a key, PathFor turns that key into a file path, and Load and Save read and swap that file,
 * with Load rejecting snapshots holding records of another shop or slot. RequireProductResponse
 * classifies a raw response before MergePageForRequest folds one page into an id-keyed dictionary
 * shared across pages. ApplyEligibility overlays verified deliverability and stock onto prior
 * records. ReadWithFallbackAsync tries a primary read, then a fallback, checking a currency
 * callback after each await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // 千川登录账户的商品目录与存储、只读请求封装。
    internal static class AutoPlanQianchuanCatalog
    {
        /// <summary>
        /// Returns empty when the slot is blank or the advertiser is not a stable id. Otherwise it
        /// hashes shop, slot and advertiser joined by newlines, with a null shop as empty, and
        /// yields "qc-products-" plus 64 lowercase hex digits, the only shape PathFor accepts.
        /// </summary>
        internal static string Scope(string shop, string slot, string advertiser)
        {
            if (string.IsNullOrWhiteSpace(slot) || !AutoPlanPacketContract.IsStableId(advertiser)) return string.Empty;
            using (SHA256 sha = SHA256.Create()) return "qc-products-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((shop ?? "") + "\n" + slot + "\n" + advertiser))).Replace("-", "").ToLowerInvariant();
        }
        private static string PathFor(string root, string scope)
        {
            // Only keys in the exact format Scope produces reach Path.Combine, so an empty or
            // arbitrary scope can never name a file outside auto-plan-products; it throws rather
            // than returning a path.
            if (!Regex.IsMatch(scope ?? "", "^qc-products-[a-f0-9]{64}$")) throw new InvalidOperationException("千川商品账户范围尚未确认。");
            return Path.Combine(root, "auto-plan-products", scope + ".json");
        }
        internal static AutoPlanQianchuanSnapshot Load(string root, AutoPlanAccountContext account)
        {
            // Null means "nothing cached yet" and is kept distinct from the exception thrown below
            // for a cache that belongs to a different account.
            if (account == null || string.IsNullOrEmpty(account.CatalogScopeKey)) return null;
            string path = PathFor(root, account.CatalogScopeKey);
            if (!File.Exists(path)) return null;
            var s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            AutoPlanQianchuanSnapshot snap = s.Deserialize<AutoPlanQianchuanSnapshot>(File.ReadAllText(path, Encoding.UTF8));
            // A single null or foreign record fails the whole snapshot instead of being filtered
            // out. Every record must carry this scope, the account's shop id and its session slot.
            if (snap == null || snap.Scope != account.CatalogScopeKey || snap.Products == null || snap.Products.Any(p => p == null || p.QianchuanCatalogScope != snap.Scope || p.PlatformShopId != account.ShopId || p.SessionSlot != account.SessionSlot))
                throw new InvalidOperationException("千川商品缓存账户不匹配，请立即同步商品。");
            return snap;
        }
        internal static List<SharedProductRecord> LoadProducts(string root, AutoPlanAccountContext account)
        {
            // Accounts not using Qianchuan products read the shared catalog. A Qianchuan account
            // with no cache file gets an empty list, never the shared catalog.
            if (account == null || !account.UseQianchuanProducts) return SharedProductCatalog.LoadForAutoPlan(root);
            AutoPlanQianchuanSnapshot snap = Load(root, account);
            return snap == null ? new List<SharedProductRecord>() : snap.Products;
        }
        internal static bool IsFresh(DateTime readAtUtc, DateTime nowUtc)
        {
            // Fresh only when a read time is set, is not later than now, and is under 30 minutes
            // old. For example, read 10:00 and now 10:29:59 is fresh; 10:30:00 is not. A clock
            // running backwards counts as stale.
            return readAtUtc != default(DateTime) && nowUtc >= readAtUtc && nowUtc - readAtUtc < TimeSpan.FromMinutes(30);
        }
        internal static void Save(string root, AutoPlanAccountContext account, List<SharedProductRecord> products, string source = "qianchuan")
        {
            // PathFor throws on a malformed scope key before any directory or file is touched.
            string path = PathFor(root, account.CatalogScopeKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temp name per call keeps concurrent saves from writing into the same file.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                File.WriteAllText(tmp, s.Serialize(new AutoPlanQianchuanSnapshot { Scope = account.CatalogScopeKey, Source = source, ReadAtUtc = DateTime.UtcNow, Products = products }), new UTF8Encoding(false));
                // File.Replace needs an existing destination, so Move is used for the first save.
                // A reader sees either the old file or the complete new one.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        // —— 抖音备用读取：归一为账户范围记录 + 未知库存 ——
        internal static List<SharedProductRecord> FromDouyin(IEnumerable<SharedProductRecord> source, AutoPlanAccountContext account, string verifiedShopId)
        {
            // Throws unless the verified shop id is stable and equals the account's shop. Rows
            // from other shops are then dropped. Because only matching PlatformShopId values pass,
            // Load's shop check later succeeds without setting that field here.
            if (!AutoPlanPacketContract.IsStableId(verifiedShopId) || account.ShopId != verifiedShopId) throw new InvalidOperationException("店铺身份不一致。");
            var s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var scoped = source.Where(p => p != null && p.PlatformShopId == verifiedShopId).ToList();
            // The serialize and deserialize round trip builds new objects, so the flag changes
            // below do not alter the caller's source records.
            List<SharedProductRecord> products = s.Deserialize<List<SharedProductRecord>>(s.Serialize(scoped));
            foreach (SharedProductRecord p in products)
            {
                p.QianchuanCatalogScope = account.CatalogScopeKey;
                p.AutoPlanDouyinFallback = true;
                // Fallback records are marked not deliverable with unknown stock, so they never
                // appear as Qianchuan-eligible.
                p.QianchuanCanDeliver = false;
                p.QianchuanStockKnown = false;
                p.ShopKey = account.ShopKey;
                p.SessionSlot = account.SessionSlot;
            }
            return products;
        }

        // —— 主/备读取：只在主读取确认“未采用”后尝试备用；无备用时保留主读取原因 ——
        internal static async System.Threading.Tasks.Task<bool> ReadWithFallbackAsync(Func<System.Threading.Tasks.Task<bool>> primary, Func<bool> current, Func<System.Threading.Tasks.Task<bool>> fallback, Action<string, string> recordFailure = null)
        {
            string primaryReason = null, fallbackReason = null;
            // A false result or an exception from the primary read moves on to the fallback. After
            // every await and in every catch, current() is checked. If it has turned false,
            // cancellation is thrown, so a stale read neither reports success nor records a
            // failure.
            try { if (await primary()) { if (!current()) throw new OperationCanceledException(); return true; } }
            catch (Exception ex) { if (!current()) throw new OperationCanceledException(); primaryReason = MainForm.ProductReadFailure(ex); }
            if (!current()) throw new OperationCanceledException();
            // A primary read that returned false without throwing has no reason, so the generic
            // failure text is recorded under "qianchuan".
            if (recordFailure != null) recordFailure("qianchuan", primaryReason ?? MainForm.ProductReadFailure(null));
            try { if (await fallback()) { if (!current()) throw new OperationCanceledException(); return true; } }
            catch (Exception ex) { if (!current()) throw new OperationCanceledException(); fallbackReason = MainForm.ProductReadFailure(ex); }
            if (!current()) throw new OperationCanceledException();
            if (recordFailure != null) recordFailure("douyin-fallback", fallbackReason ?? "当前没有可用的店铺备用读取结果。");
            // The thrown reason prefers the primary failure, then the fallback's, then the generic
            // text.
            throw new AutoPlanProductReadException(primaryReason ?? fallbackReason ?? MainForm.ProductReadFailure(null));
        }

        internal static string ProductPath(string userId, int page)
        {
            // The page number is formatted invariantly and the user id escaped. pageSize=30 must
            // agree with the 30 passed to AutoPlanPagination.Validate when the page is merged.
            return "/ad/api/creation/v1/product/list-products?keyword=&sortField=audit_time&sortType=desc&page=" + page.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&pageSize=30&awemeId=" + Uri.EscapeDataString(userId) + "&tab=1&isAwemeSingleVideoAuth=0&createRoi2LimitProduct=true&filterNotDeliveryProduct=false&needRoi2ShopAuthInitStatus=false&needCosRatio=false&needUniPromShopInfo=true&isNeedImageAggregateProduct=true&useProductListInfo=true&needUnadvertisedDays=false&campaignTypeView=1&campaignScene=0&needRoi2LimitStatus=false&needCreateRoi2LimitStatus=true&adlabMode=1&needShopLimitStatus=true&needRelatedStarTask=false&needDrivenUsers=false&needCanDeliveryVerticalImage=true";
        }
        internal static List<SharedProductRecord> ApplyEligibility(AutoPlanAccountContext account, IEnumerable<SharedProductRecord> previous, AutoPlanPacketEligibility eligibility)
        {
            // Any throw here leaves the caller's previous list untouched, since all work happens
            // on a copy.
            if (account == null || string.IsNullOrEmpty(account.CatalogScopeKey) || eligibility == null || !eligibility.Verified)
                throw new InvalidOperationException("可投资格尚未完整核实，保留上次商品。");
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // A deep copy via round trip; a null previous list becomes empty.
            List<SharedProductRecord> result = serializer.Deserialize<List<SharedProductRecord>>(serializer.Serialize(previous ?? new SharedProductRecord[0]));
            // Both the prior records and the new eligibility records must match the account's
            // scope, shop and slot, or nothing is updated.
            if (result.Any(p => p == null || p.QianchuanCatalogScope != account.CatalogScopeKey || p.PlatformShopId != account.ShopId || p.SessionSlot != account.SessionSlot) ||
                eligibility.Products.Values.Any(p => p == null || p.QianchuanCatalogScope != account.CatalogScopeKey || p.PlatformShopId != account.ShopId || p.SessionSlot != account.SessionSlot))
                throw new InvalidOperationException("商品账户范围不一致，未更新可投资格。");
            foreach (SharedProductRecord item in result)
            {
                item.AutoPlanDouyinFallback = false;
                // Deliverability defaults to membership in ProductIds, then a per-product status
                // overrides it. Stock is replaced only when known. Example: previous A,B;
                // ProductIds {A}; Products {B: deliverable, stock 5 known}. A becomes deliverable,
                // and B becomes deliverable with stock 5.
                item.QianchuanCanDeliver = eligibility.ProductIds.Contains(item.Id);
                SharedProductRecord status;
                if (eligibility.Products.TryGetValue(item.Id, out status))
                {
                    item.QianchuanCanDeliver = status.QianchuanCanDeliver;
                    item.QianchuanStockKnown = status.QianchuanStockKnown;
                    if (status.QianchuanStockKnown) item.Stock = status.Stock;
                }
            }
            // Eligibility products absent from the previous list are appended as the same
            // instances, not copies; ids are compared ordinally.
            HashSet<string> ids = new HashSet<string>(result.Select(p => p.Id), StringComparer.Ordinal);
            foreach (SharedProductRecord p in eligibility.Products.Values) if (!ids.Contains(p.Id)) result.Add(p);
            return result;
        }

        private static string Text(Dictionary<string, object> row, string key) { return AutoPlanPacketContract.TextValue(AutoPlanPacketContract.Value(row, key)); }

        // —— 分类失败原因 ——
        internal static void RequireProductResponse(AutoPlanPacketResponse response)
        {
            // Order matters. The account-binding stage wins over any status. 408 and 504 are
            // matched before the >=500 range, so a 504 reports a timeout. "Not dispatched" applies
            // only when RequestDispatched is explicitly false. Only a 200 with a body passes
            // without throwing.
            string reason = null;
            if (response == null) reason = "读取失败：未收到千川响应，点击重试。";
            else if (response.Stage == "account-binding") reason = "当前投放账户身份不一致，请到千川账户页确认。";
            else if (response.HttpStatus == 401) reason = "千川登录已失效，请到千川账户页重新登录。";
            else if (response.HttpStatus == 403) reason = "千川拒绝读取，请到千川账户页检查权限或安全验证。";
            else if (response.HttpStatus == 429) reason = "千川读取过于频繁，请稍后点击重试。";
            else if (response.HttpStatus == 408 || response.HttpStatus == 504) reason = "千川商品读取超时，请检查网络后点击重试。";
            else if (response.HttpStatus >= 500) reason = "千川服务暂时不可用，请稍后点击重试。";
            else if ((response.RequestDispatched ?? false) == false && response.RequestDispatched.HasValue)
                reason = response.Stage == "runtime-readiness" ? "读取失败：千川网页请求环境尚未就绪，点击重试。" : "读取请求未发出，请检查千川账户状态后点击重试。";
            else if (response.HttpStatus == 0) reason = "未能连接千川，请检查网络后点击重试。";
            else if (response.HttpStatus != 200) reason = "千川商品请求失败，请打开千川检查是否需要验证，然后重试。";
            else if (!response.HasBody) reason = "读取失败：千川返回空响应，点击重试。";
            if (reason != null) throw new AutoPlanProductReadException(reason);
        }

        // 返回“千川报告的总页数”（至少 1）。
        internal static int MergePage(string body, AutoPlanAccountContext account, Dictionary<string, SharedProductRecord> products)
        { return MergePageForRequest(body, account, products, 1); }

        // 返回“千川报告的总页数”（至少 1）。
        internal static int MergePageForRequest(string body, AutoPlanAccountContext account, Dictionary<string, SharedProductRecord> products, int requestedPage)
        {
            // Checks run in order: business success, status_code 0, presence of a list, totalPage
            // within 0..500, list type, then pagination consistency via Validate. Rows are added
            // one by one, so a failing row leaves earlier rows of this page in products.
            Dictionary<string, object> root = AutoPlanPacketContract.ParseDictionary(body);
            string reason;
            if (!AutoPlanPacketContract.IsBusinessSuccess(root, out reason)) throw new InvalidOperationException(MainForm.ProductReadFailure(new InvalidOperationException(reason)));
            // A missing or non-integer status_code reads as -1 and fails.
            if (!root.ContainsKey("status_code") || AutoPlanPacketContract.IntegerValue(root["status_code"], -1) != 0) throw new AutoPlanProductReadException("读取失败：千川未返回有效业务状态，点击重试。");
            var data = AutoPlanPacketContract.DictionaryValue(root, "data");
            if (data == null || (!data.ContainsKey("productListInfos") && !data.ContainsKey("productInfos")))
            {
                throw new InvalidOperationException("千川未返回有效可投商品列表，请稍后立即同步重试。");
            }
            Dictionary<string, object> page = AutoPlanPacketContract.DictionaryValue(data, "pagination");
            int totalPage = AutoPlanPacketContract.IntegerValue(AutoPlanPacketContract.Value(page, "totalPage"), -1);
            if (totalPage < 0 || totalPage > 500) throw new InvalidOperationException("千川商品分页信息异常，已保留上次商品。");
            // productListInfos is preferred; its rows wrap the product under "productInfo", while
            // productInfos rows are flat.
            string listKey = data.ContainsKey("productListInfos") ? "productListInfos" : "productInfos";
            if (!(data[listKey] is object[] || data[listKey] is System.Collections.ArrayList)) throw new InvalidOperationException("千川商品列表格式异常，已保留上次商品。");
            object[] rows = AutoPlanPacketContract.ArrayValue(data[listKey]);
            int effectiveTotalPage;
            if (!AutoPlanPagination.Validate(page, requestedPage, 30, rows.Length, true, out effectiveTotalPage)) throw new InvalidOperationException("千川商品分页信息异常，已保留上次商品。");
            // An empty page is accepted only when totalPage is at most 1 and no total count is
            // positive. An empty page with totalPage 3, for example, is treated as inconsistent.
            if (rows.Length == 0 && (totalPage > 1 || new[] { "total", "totalCount", "totalNumber" }.Any(name => AutoPlanPacketContract.IntegerValue(AutoPlanPacketContract.Value(page, name), 0) > 0)))
                throw new AutoPlanProductReadException("读取失败：千川商品分页与列表不一致，点击重试。");
            foreach (object value in rows)
            {
                var wrapper = value as Dictionary<string, object>;
                Dictionary<string, object> row = listKey == "productListInfos" ? AutoPlanPacketContract.DictionaryValue(wrapper, "productInfo") : wrapper;
                string id = Text(row, "id");
                if (!AutoPlanPacketContract.IsStableId(id)) throw new InvalidOperationException("千川商品标识缺失，已停止本次读取。");
                // A repeated id, whether within this page or from a page merged earlier into the
                // shared dictionary, is taken as pagination not advancing.
                if (products.ContainsKey(id)) throw new InvalidOperationException("千川商品分页未前进，请重新同步。");
                string productShop = Text(row, "shopId");
                // The shop is checked only when the row names one and the account's shop id is
                // stable. Records always take the account's shop id.
                if (productShop.Length > 0 && AutoPlanPacketContract.IsStableId(account.ShopId) && productShop != account.ShopId) throw new InvalidOperationException("商品所属店铺与当前账户不一致，已停止读取。");
                bool limited = AutoPlanPacketContract.BooleanValue(AutoPlanPacketContract.Value(row, "isCreateRoi2Limit"));
                // A missing stock reads as -1 and is stored as 0 with StockKnown false; stock 12
                // is stored as 12, known. A row with the ROI2 limit flag becomes non-deliverable
                // with the "限制投放" status.
                int stock = AutoPlanPacketContract.IntegerValue(AutoPlanPacketContract.Value(row, "stock"), -1);
                var product = new SharedProductRecord { Id = id, Name = AutoPlanPacketContract.FirstNonEmpty(new[] { Text(row, "name"), Text(row, "title"), "千川商品" }), PlatformShopId = account.ShopId, ShopKey = account.ShopKey, SessionSlot = account.SessionSlot, ShopName = account.ShopName, Status = limited ? "限制投放" : "可投商品", Stock = Math.Max(0, stock), QianchuanCatalogScope = account.CatalogScopeKey, QianchuanCanDeliver = !limited, QianchuanStockKnown = stock >= 0, UpdatedAt = DateTime.Now, LastProductSyncAt = DateTime.Now, ProductSyncStatus = "千川可投商品", SourceUrl = "https://qianchuan.jinritemai.com/uni-prom/" };
                string image = AutoPlanPacketContract.FirstNonEmpty(new[] { Text(row, "img"), Text(row, "imageUrl"), Text(row, "cover") });
                // Only absolute https image URLs are kept.
                Uri uri; if (Uri.TryCreate(image, UriKind.Absolute, out uri) && uri.Scheme == "https") product.ImageSourceUrls.Add(image);
                products[id] = product;
            }
            // A reported totalPage of 0 still returns 1, since this page has been read.
            return Math.Max(1, totalPage);
        }
    }
}
