/*
 * Holds a product list read at a recorded UTC time, tagged with its scope and source.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    internal sealed class AutoPlanQianchuanSnapshot
    {
        public string Scope { get; set; }
        public string Source { get; set; }
        public DateTime ReadAtUtc { get; set; }
        public List<SharedProductRecord> Products { get; set; }
    }
}
