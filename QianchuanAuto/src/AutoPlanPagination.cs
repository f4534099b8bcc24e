/*
 * Checks a listing response's paging metadata against the requested page. Each quantity is read
 * under several alias keys, and the response is refused when aliases disagree or values are out of
 * range. The page count comes from totalPages, totalCount or both, which must then agree, and
 * totalCount also fixes how many rows the requested page must hold. Pages are capped at 500, and
 * the pages output stays 0 when no total is present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QianchuanAuto
{
    internal static class AutoPlanPagination
    {
        /// <summary>
        /// Returns true with a null number when no alias is present. It returns false when a
        /// present alias is null, boolean or not an integer, or differs from an earlier alias, for
        /// example page 2 alongside current 3.
        /// </summary>
        private static bool Read(Dictionary<string, object> data, string[] keys, out int? number)
        {
            number = null;
            foreach (string key in keys)
            {
                object item;
                if (data == null || !data.TryGetValue(key, out item)) continue;
                int parsed;
                if (item == null || item is bool
                    || !int.TryParse(AutoPlanPacketContract.TextValue(item), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out parsed)
                    || number.HasValue && number.Value != parsed) return false;
                number = parsed;
            }
            return true;
        }

        // Validates a listing response's pagination metadata against the requested page.
        internal static bool Validate(Dictionary<string, object> data, int requestedPage, int pageSize,
            int rows, bool requireTotal, out int pages)
        {
            pages = 0;
            int? page;
            int? size;
            int? totalCount, totalPages;
            if (data == null || requestedPage < 1 || requestedPage > 500 || pageSize < 1
                || rows < 0 || rows > pageSize
                || !Read(data, new[] { "page", "pageNo", "page_num", "currentPage", "current" }, out page)
                || !Read(data, new[] { "pageSize", "page_size", "size" }, out size)
                || !Read(data, new[] { "totalCount", "total_count", "total", "count", "totalNumber" }, out totalCount)
                || !Read(data, new[] { "totalPage", "total_page", "totalPages", "pages" }, out totalPages)
                || page.HasValue && page.Value != requestedPage
                || size.HasValue && size.Value != pageSize
                || totalCount.HasValue && totalCount.Value < 0 || totalPages.HasValue
                && (totalPages.Value < 0 || totalPages.Value > 500)) return false;
            if (requireTotal && !totalCount.HasValue && !totalPages.HasValue) return false;
            if (totalPages.HasValue)
            {
                // A zero declared total may only describe a complete empty first page.
                if (totalPages.Value == 0
                    && (requestedPage != 1 || rows != 0 || totalCount.HasValue && totalCount.Value != 0))
                    return false;
                // A declared zero has already been limited to an empty first page, so it counts as
                // one page.
                pages = Math.Max(1, totalPages.Value);
            }
            if (totalCount.HasValue)
            {
                // With totalCount 45 and pageSize 20 this gives 3 pages: pages 1 and 2 must hold
                // 20 rows and page 3 must hold 5. A count of 0 still gives one page, with 0 rows.
                int countPages = Math.Max(1, (int)Math.Ceiling(
                    totalCount.Value / (decimal)pageSize));
                // Keep the 500-page ceiling for counts as well as for total-page fields.
                if (countPages > 500 || pages != 0 && countPages != pages) return false;
                pages = countPages;
                int expectedRows = Math.Min(pageSize,
                    Math.Max(0, totalCount.Value - (requestedPage - 1) * pageSize));
                if (rows != expectedRows) return false;
            }
            // Declared totals bound the requested page; an empty page is only
            // accepted as the single first page.
            if (pages > 0
                && (requestedPage > pages || rows == 0 && (pages != 1 || requestedPage != 1)))
                return false;
            return true;
        }
    }
}
