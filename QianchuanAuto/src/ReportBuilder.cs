/*
 * Turns an account's plan rows into plain-text Chinese reports, one public method per report kind.
 * Each builder starts from Header and reads rows through SafeRows, so a null account behaves like
 * an account with no rows. The data-driven builders total, filter and rank rows and print them
 * through AppendActionList. Rows are sorted into action groups by their SuggestedAction text,
 * using exact matches or prefix checks through Starts. QianchuanMultiplyQuery decides which rows
 * get the multiply-style labels and costs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QianchuanAuto
{
    internal static class ReportBuilder
    {
        /// <summary>
        /// Sums every row into account totals and derives the ratios from those totals, not from
        /// per-row ratios. It then lists the rows that need budget actions and groups spend by
        /// problem area.
        /// </summary>
        public static string BuildAccountDiagnosis(AccountSession account, ReportSettings settings)
        {
            var rows = SafeRows(account);
            var sb = Header("账户诊断", account);
            if (rows.Count == 0)
            {
                return sb.AppendLine("暂无数据。请等待千川数据接口接入后同步。").ToString();
            }

            var spend = rows.Sum(r => r.Spend);
            var gmv = rows.Sum(r => r.Gmv);
            var conversions = rows.Sum(r => r.Conversions);
            var clicks = rows.Sum(r => r.Clicks);
            var impressions = rows.Sum(r => r.Impressions);
            // Every ratio falls back to 0 when its denominator is zero. Example: spend 200, gmv
            // 500, 4 conversions, 30 clicks and 1500 impressions give ROI 2.50, CPA 50, CTR 2.00%
            // and CVR 13.33%.
            var roi = spend > 0 ? gmv / spend : 0;
            var cpa = conversions > 0 ? spend / conversions : 0;
            var ctr = impressions > 0 ? (decimal)clicks * 100 / impressions : 0;
            var cvr = clicks > 0 ? (decimal)conversions * 100 / clicks : 0;

            sb.AppendLine("今日概览");
            sb.AppendLine("- 消耗：" + Money(spend) + "，成交：" + Money(gmv) + "，ROI：" + roi.ToString("0.00"));
            sb.AppendLine("- 转化：" + conversions + "，CPA：" + Money(cpa) + "，CTR：" + ctr.ToString("0.00") + "%，CVR：" + cvr.ToString("0.00") + "%");
            sb.AppendLine();

            // Rows to scale up are matched by an action prefix and ranked by ROI. Rows to cut back
            // are matched by a prefix and ranked by spend. Pause and stop rows need an exact
            // action match. Each list holds at most 10 rows.
            AppendActionList(sb, "建议加预算", rows.Where(r => Starts(r.SuggestedAction, "加预算")).OrderByDescending(r => r.Roi).Take(10));
            AppendActionList(sb, "建议降预算", rows.Where(r => Starts(r.SuggestedAction, "降预算")).OrderByDescending(r => r.Spend).Take(10));
            AppendActionList(sb, "建议关停/停止放量", rows.Where(r => r.SuggestedAction == "暂停计划" || r.SuggestedAction == "停止放量").OrderByDescending(r => r.Spend).Take(10));

            sb.AppendLine("问题归因");
            // Rows with a null or empty ProblemArea are pooled under one placeholder label, and
            // groups are listed with the highest total spend first.
            foreach (var group in rows.GroupBy(r => string.IsNullOrEmpty(r.ProblemArea) ? "观察中" : r.ProblemArea).OrderByDescending(g => g.Sum(r => r.Spend)))
            {
                sb.AppendLine("- " + group.Key + "：" + group.Count() + "条，消耗 " + Money(group.Sum(r => r.Spend)));
            }
            sb.AppendLine();
            sb.AppendLine("判断口径");
            sb.AppendLine("- 素材问题：CTR低、点击少或消耗后仍没有有效点击。");
            sb.AppendLine("- 流量问题：展示大但点击/转化弱，可能是人群、定向或计划学习质量问题。");
            sb.AppendLine("- 商品承接/落地页问题：CTR不差但CVR低，优先查价格、评价、主图、详情页、直播间承接。");
            sb.AppendLine("- 出价/预算问题：CPA高、ROI低但有转化，优先降预算或收窄放量节奏。");
            return sb.ToString();
        }

        public static string BuildCreativeOptimization(AccountSession account, ReportSettings settings)
        {
            var rows = SafeRows(account);
            var sb = Header("短视频素材优化", account);
            if (rows.Count == 0)
            {
                return sb.AppendLine("暂无数据。请等待千川数据接口接入后同步。").ToString();
            }

            // Winners need ROI at or above target and at least 3 diagnosis orders. Losers need a
            // profit cost of at least the larger of TargetCpa and 50, plus either zero orders or
            // ROI below target, so no row can land in both lists. Example: a TargetCpa of 30 sets
            // the loser cost floor at 50, and 80 sets it at 80.
            var winners = rows.Where(r => r.Roi >= settings.TargetRoi && QianchuanMultiplyQuery.DiagnosisOrders(r) >= 3).OrderByDescending(r => r.Roi).Take(8).ToList();
            var losers = rows.Where(r => QianchuanMultiplyQuery.ProfitCost(r) >= Math.Max(settings.TargetCpa, 50) && (QianchuanMultiplyQuery.DiagnosisOrders(r) == 0 || r.Roi < settings.TargetRoi)).OrderByDescending(r => r.Spend).Take(8).ToList();

            AppendActionList(sb, "爆量/可复用素材", winners);
            AppendActionList(sb, "废素材/需重拍素材", losers);
            sb.AppendLine("爆量素材拆解模板");
            sb.AppendLine("- 开头3秒：直接给结果、痛点或反差，例如“梨形身材别再乱买裤子”。");
            sb.AppendLine("- 痛点：指出用户当前损失，如显胖、退货、不会搭、直播间看不清。");
            sb.AppendLine("- 卖点：只讲1个核心卖点，配合上身/使用/对比画面。");
            sb.AppendLine("- 信任背书：销量、评价、达人同款、真实试穿、售后承诺。");
            sb.AppendLine("- 转化钩子：限时权益、库存、套餐、赠品、评论区关键词。");
            sb.AppendLine();
            sb.AppendLine("同一卖点的5种A/B测试开头");
            sb.AppendLine("1. 痛点型：你是不是也遇到过这个问题？");
            sb.AppendLine("2. 结果型：我用这个方法把转化成本压下来了。");
            sb.AppendLine("3. 对比型：同样预算，为什么这条能跑、那条跑不动？");
            sb.AppendLine("4. 人群型：如果你是目标人群，这条先看完。");
            sb.AppendLine("5. 场景型：真实使用场景里，用户最在意的是这个细节。");
            sb.AppendLine();
            sb.AppendLine("批量脚本方向");
            // Only the first five of each list get a script line, and the lists are already in
            // ranked order.
            foreach (var row in winners.Take(5))
            {
                sb.AppendLine("- 复投/混剪：" + Name(row) + "，保留开头结构，替换场景、口播、结尾权益。");
            }
            foreach (var row in losers.Take(5))
            {
                sb.AppendLine("- 重拍/淘汰：" + Name(row) + "，问题：" + row.ProblemArea + "，建议：" + row.Reason);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints the rules as text and does not apply them to any rows. Only the no-conversion
        /// spend, increase percent and daily cap come from settings, and the other thresholds are
        /// fixed in the text.
        /// </summary>
        public static string BuildAutomationRules(ReportSettings settings)
        {
            var sb = Header("自动化投放规则", null);
            sb.AppendLine("- 消耗 >= " + Money(settings.NoConversionSpend) + " 且0转化：自动暂停。");
            sb.AppendLine("- CPA > 目标CPA的130% 且 ROI < 目标ROI：降预算30%。");
            // The "0.##" format drops trailing zeros, so 20 prints as "20" and 12.5 prints as
            // "12.5".
            sb.AppendLine("- ROI >= 目标ROI的125% 且转化数 >= 3：加预算" + settings.IncreasePercent.ToString("0.##") + "%。");
            sb.AppendLine("- CTR < 1% 且消耗达到观察阈值：标记换素材，优先改前三秒。");
            sb.AppendLine("- CTR >= 2% 且CVR < 0.5% 且点击 >= 100：检查承接页/商品/价格/人群。");
            sb.AppendLine("- 总消耗达到日预算上限 " + Money(settings.DailyCap) + "：停止放量，进入保护。");
            sb.AppendLine();
            sb.AppendLine("新素材冷启动建议");
            sb.AppendLine("- 单素材先给小预算观察，至少看展示、点击、转化三个层级。");
            sb.AppendLine("- 先淘汰低CTR，再淘汰高点击低转化，最后筛选低CPA高ROI。");
            sb.AppendLine("- 放量采用小步快跑，避免一次性大幅加预算导致学习期波动。");
            return sb.ToString();
        }

        public static string BuildDailyWeeklyReport(AccountSession account, ReportSettings settings)
        {
            var rows = SafeRows(account);
            var sb = Header("日报/周报自动分析", account);
            if (rows.Count == 0)
            {
                return sb.AppendLine("暂无数据。请等待千川数据接口接入后同步。").ToString();
            }

            sb.AppendLine("今日投放结论");
            var spend = rows.Sum(r => r.Spend);
            var gmv = rows.Sum(r => r.Gmv);
            var roi = spend > 0 ? gmv / spend : 0;
            sb.AppendLine("- 总消耗 " + Money(spend) + "，总成交 " + Money(gmv) + "，整体ROI " + roi.ToString("0.00") + "。");
            // Names the single most common exact action string, not the most urgent one. Urgency
            // ordering comes from ActionPriority in the list below.
            sb.AppendLine("- 当前最优先动作：" + TopAction(rows));
            sb.AppendLine();

            // Ranks rows by action urgency, and rows with the same urgency by higher spend.
            AppendActionList(sb, "计划调整建议", rows.OrderByDescending(r => ActionPriority(r)).ThenByDescending(r => r.Spend).Take(12));
            AppendActionList(sb, "素材排行榜", rows.OrderByDescending(r => r.Roi).ThenByDescending(r => r.Conversions).Take(10));
            // A null ProblemArea is treated as empty here, so it matches neither keyword.
            AppendActionList(sb, "异常预警", rows.Where(r => r.SuggestedAction == "暂停计划" || (r.ProblemArea ?? string.Empty).Contains("承接") || (r.ProblemArea ?? string.Empty).Contains("预算")).OrderByDescending(r => r.Spend).Take(10));

            sb.AppendLine("明日预算分配");
            sb.AppendLine("- 60%给ROI达标且转化稳定的计划。");
            sb.AppendLine("- 25%给新素材测试池。");
            sb.AppendLine("- 15%给保ROI计划和复投素材。");
            sb.AppendLine();
            sb.AppendLine("素材处理");
            // These counts are independent, so one row can be counted in more than one line. A row
            // with a high enough ROI and conversions can count as remix and also as rescale.
            sb.AppendLine("- 复投：" + Count(rows, r => Starts(r.SuggestedAction, "加预算")) + "条。");
            sb.AppendLine("- 混剪：" + Count(rows, r => r.Roi >= settings.TargetRoi && r.Conversions > 0) + "条。");
            sb.AppendLine("- 重拍/淘汰：" + Count(rows, r => r.SuggestedAction == "暂停计划" || r.SuggestedAction == "换素材") + "条。");
            return sb.ToString();
        }

        public static string BuildStrategy(AccountSession account, ReportSettings settings)
        {
            var rows = SafeRows(account);
            var sb = Header("投放策略建议", account);
            sb.AppendLine("新品冷启动");
            sb.AppendLine("- 先测素材，再放计划；同一卖点至少测试5个开头。");
            sb.AppendLine("- 冷启动先用小预算跑出CTR和CVR，不急着放量。");
            sb.AppendLine("- 保留高点击素材，优先修承接而不是马上停掉。");
            sb.AppendLine();
            sb.AppendLine("老品稳ROI放量");
            sb.AppendLine("- 达标计划每天小幅加预算，优先保护ROI。");
            sb.AppendLine("- 老计划衰退时用爆量素材做复投、混剪、不同人群测试。");
            sb.AppendLine("- ROI波动大时先降预算观察，不要频繁重建全部计划。");
            sb.AppendLine();
            sb.AppendLine("短视频带货/直播间引流预算");
            sb.AppendLine("- 短视频带货适合用ROI和CPA控效率。");
            sb.AppendLine("- 直播间引流要同时看进房、停留、成交密度，不能只看点击。");
            sb.AppendLine("- 起量计划和保ROI计划分开预算，避免互相干扰。");
            sb.AppendLine();
            sb.AppendLine("每日操作节奏");
            sb.AppendLine("- 早上看昨日复盘和冷启动素材。");
            sb.AppendLine("- 中午看消耗异常、无转化计划、预算保护。");
            sb.AppendLine("- 晚上看ROI、素材衰退、次日预算分配。");
            // The general advice above is printed even with no data. Only this account section
            // depends on rows existing.
            if (rows.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("基于当前账户的重点");
                sb.AppendLine("- 当前应加预算：" + Count(rows, r => Starts(r.SuggestedAction, "加预算")) + "条。");
                sb.AppendLine("- 当前应降预算/暂停：" + Count(rows, r => Starts(r.SuggestedAction, "降预算") || r.SuggestedAction == "暂停计划") + "条。");
                sb.AppendLine("- 当前需查承接/素材：" + Count(rows, r => r.SuggestedAction == "查承接" || r.SuggestedAction == "换素材") + "条。");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses local time. A null account, as in BuildAutomationRules, leaves out the account
        /// line. A 42-dash separator ends the header.
        /// </summary>
        private static StringBuilder Header(string title, AccountSession account)
        {
            var sb = new StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (account != null)
            {
                sb.AppendLine("账户：" + account.Name);
            }
            sb.AppendLine(new string('-', 42));
            return sb;
        }

        /// <summary>
        /// Returns a list copy, so the repeated sums and filters in the builders enumerate fixed
        /// data. A null account gives an empty list.
        /// </summary>
        private static List<PlanRow> SafeRows(AccountSession account)
        {
            return account == null ? new List<PlanRow>() : account.Rows.ToList();
        }

        /// <summary>
        /// Materialises the items once. An empty list prints a placeholder. Each row prints one
        /// pipe-separated line, and multiply rows show a combined cost and use the combined ROI and
        /// order-cost labels in place of ROI and CPA. A blank line always closes the section.
        /// </summary>
        private static void AppendActionList(StringBuilder sb, string title, IEnumerable<PlanRow> items)
        {
            sb.AppendLine(title);
            var list = items.ToList();
            if (list.Count == 0)
            {
                sb.AppendLine("- 暂无。");
                sb.AppendLine();
                return;
            }

            foreach (var row in list)
            {
                var isMv = QianchuanMultiplyQuery.IsMultiply(row);
                sb.AppendLine("- " + Name(row)
                    + " | 消耗" + Money(row.Spend)
                    + (isMv ? " | 综合成本 " + Money(QianchuanMultiplyQuery.ProfitCost(row)) + " | 综合营销ROI " : " | ROI ")
                    + row.Roi.ToString("0.00")
                    + (isMv ? " | 综合订单成本 " : " | CPA ")
                    + Money(row.Cpa)
                    + " | 动作：" + row.SuggestedAction
                    + " | " + row.Reason);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Joins plan, ad group and creative names with "/". Example: plan "P1", group "G" and
        /// creative "C" give "P1/G/C". A creative name equal to the plan name is not repeated.
        /// Multiply rows get a bracketed prefix.
        /// </summary>
        private static string Name(PlanRow row)
        {
            var label = string.IsNullOrEmpty(row.PlanName) ? row.CreativeName : row.PlanName;
            if (!string.IsNullOrEmpty(row.AdGroupName))
            {
                label += "/" + row.AdGroupName;
            }
            if (!string.IsNullOrEmpty(row.CreativeName) && row.CreativeName != row.PlanName)
            {
                label += "/" + row.CreativeName;
            }
            if (QianchuanMultiplyQuery.IsMultiply(row))
            {
                label = "[乘方] " + label;
            }
            return label;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark whatever the machine locale. No
        /// thousands separator is added, and at most two decimals are kept, so 1234.5 prints as
        /// "1234.5" and 3.456 as "3.46".
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null value is treated as empty, so it never matches a non-empty prefix. Ordinal
        /// comparison avoids culture-specific matching.
        /// </summary>
        private static bool Starts(string value, string prefix)
        {
            return (value ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal);
        }

        private static int Count(IEnumerable<PlanRow> rows, Func<PlanRow, bool> predicate)
        {
            return rows.Count(predicate);
        }

        /// <summary>
        /// Gives pause or stop the highest rank (5), then budget cuts, budget increases, and
        /// landing or creative checks. Any other action, including null, ranks 1.
        /// </summary>
        private static int ActionPriority(PlanRow row)
        {
            if (row.SuggestedAction == "暂停计划" || row.SuggestedAction == "停止放量") return 5;
            if (Starts(row.SuggestedAction, "降预算")) return 4;
            if (Starts(row.SuggestedAction, "加预算")) return 3;
            if (row.SuggestedAction == "查承接" || row.SuggestedAction == "换素材") return 2;
            return 1;
        }

        /// <summary>
        /// Groups by the exact action text, with null pooled under the observe label. Example:
        /// actions A, A, B give "A（2条）". OrderByDescending is stable, so on a tie the group seen
        /// first wins. An empty sequence gives the placeholder.
        /// </summary>
        private static string TopAction(IEnumerable<PlanRow> rows)
        {
            var top = rows.GroupBy(r => r.SuggestedAction ?? "继续观察").OrderByDescending(g => g.Count()).FirstOrDefault();
            return top == null ? "暂无" : top.Key + "（" + top.Count() + "条）";
        }
    }
}
