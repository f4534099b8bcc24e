/*
 * Carries a selection-video extraction request and its outcome counts between components. Links
 * starts as an empty list that can be filled but not replaced, and Action defaults to "import".
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class SelectionVideoExtractionRequestEventArgs : EventArgs
    {
        public SelectionVideoExtractionRequestEventArgs()
        {
            Links = new List<string>();
            Action = "import";
        }

        /// <summary>
        /// The setter is private, so holders can add links but cannot swap out or null the list.
        /// </summary>
        public List<string> Links { get; private set; }
        public string Action { get; set; }
        public string Mode { get; set; }
        public string Scope { get; set; }
        public string Title { get; set; }
        public int RequestedCount { get; set; }
        /// <summary>
        /// All counters start at zero, and the other strings start null until they are assigned.
        /// </summary>
        public int ImportedCount { get; set; }
        public int DuplicateCount { get; set; }
        public int RejectedCount { get; set; }
        public int OverflowCount { get; set; }
        public int RecognizedCount { get; set; }
        public string ErrorMessage { get; set; }
    }
}
