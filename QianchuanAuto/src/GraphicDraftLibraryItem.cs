/*
 * Holds one saved graphic draft's library record and flattens it with ToWeb into a dictionary of
 * plain values for the web page.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed class GraphicDraftLibraryItem
    {
        internal readonly List<int> Slots = new List<int>();
        internal string Id;
        internal string DirectoryPath;
        internal string ProjectPath;
        internal string Name;
        internal string Shop;
        internal string ProductId;
        internal string Updated;
        internal string Error;
        internal string FileStamp;
        internal DateTime SortDate;
        internal int Total;
        internal int RecordedCount;
        internal bool HasPlan;
        internal bool IsCurrent;
        internal SharedProductRecord Product;
        /// <summary>
        /// Path.Combine throws on a null DirectoryPath, so ToWeb needs it set.
        /// </summary>
        internal string ImageDirectory { get { return Path.Combine(DirectoryPath, "images"); } }
        internal Dictionary<string, object> ToWeb()
        {
            // "order" is SortDate in milliseconds since year 1, not the Unix epoch. "missing" is
            // true when more images were recorded than slots remain, e.g. 5 recorded and 3 slots.
            // A null Error is sent as an empty string.
            return new Dictionary<string, object>{{"id",Id},{"name",Name},{"shop",Shop},{"productId",ProductId},
                {"updated",Updated},{"order",SortDate.Ticks/10000},{"count",Slots.Count},{"total",Total},
                {"slots",Slots.ToArray()},{"directory",DirectoryPath},{"imageDirectory",ImageDirectory},
                {"missing",RecordedCount>Slots.Count},{"hasPlan",HasPlan},{"isCurrent",IsCurrent},
                {"error",Error??string.Empty}};
        }
    }
}
