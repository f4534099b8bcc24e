/*
 * Names the stages of a product read and the faults that can end one. The stages run from browser
 * readiness, through identity, first-page and pagination fetches, to a check before saving
 * metadata. None is member zero and so is the default fault.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal enum ProductReadStage
    {
        BrowserReady,
        Origin,
        Identity,
        DirectFirst,
        WarmFirst,
        FullPage,
        FilteredFirst,
        Pagination,
        VerifyBeforeSave,
        MetadataSave
    }

    internal enum ProductReadFault
    {
        None,
        NoResponse,
        ScriptTimeout,
        ScriptFault,
        PageChanged,
        BrowserDisposed,
        FetchTimeout,
        CaptureTimeout,
        NetworkError,
        HttpRejected,
        InvalidResponse,
        IdentityMismatch,
        AccessBlocked,
        IncompletePagination,
        Cancelled,
        Unexpected
    }
}
