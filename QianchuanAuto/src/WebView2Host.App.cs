/*
 * Defines the data shapes passed through the material-generation flow: a product analysis with
 * style recommendations, a creative plan of per-image briefs plus publish copy, an
 * image-generation request, and the job result carrying generated assets, failed slots and layered
 * pages. These classes hold no logic of their own. Where a constructor exists it creates the list
 * properties empty, and lists with private setters can only be filled, never replaced, so callers
 * can add to them without null checks. AiImageCreditError is the only behavior here: it turns an
 * error message or code into a user-facing insufficient-credit text, or an empty string when the
 * error is about something else.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
/// <summary>
/// One suggested visual style. MustAvoid starts as an empty list, but its public setter lets a
/// caller replace it, even with null. Raw has no initializer, so it is null until assigned.
/// </summary>
internal sealed class QianchuanStyleRecommendation {
public string StyleId { get; set; }
public string Name { get; set; }
public string Reason { get; set; }
public string Palette { get; set; }
public string Lighting { get; set; }
public string Background { get; set; }
public string CameraLanguage { get; set; }
public string Typography { get; set; }
public string PeoplePolicy { get; set; }
public List<string> MustAvoid { get; set; }
public Dictionary<string, object> Raw { get; set; }
public QianchuanStyleRecommendation() { MustAvoid = new List<string>(); }
}

/// <summary>
/// Keeps string properties alongside typed fields. The three list properties are created empty here
/// and can only be appended to, never swapped out.
/// </summary>
internal sealed class QianchuanProductAnalysisResult {
public string ProductProfileJson { get; set; }
public string SellingPointsJson { get; set; }
public string ProductType { get; set; }
public string Category { get; set; }
public string AppearanceSummary { get; set; }
public string TargetAudience { get; set; }
public List<string> SellingPoints { get; private set; }
public List<string> UsageScenarios { get; private set; }
public List<QianchuanStyleRecommendation> StyleRecommendations { get; private set; }
public QianchuanProductAnalysisResult() {
SellingPoints = new List<string>();
UsageScenarios = new List<string>();
StyleRecommendations = new List<QianchuanStyleRecommendation>();
}
}

/// <summary>
/// Has no constructor, so Index defaults to 0 and Raw and every string stay null until a caller
/// sets them.
/// </summary>
internal sealed class QianchuanCreativeBrief {
public int Index { get; set; }
public string ConceptName { get; set; }
public string Objective { get; set; }
public string PrimarySellingPoint { get; set; }
public string Scene { get; set; }
public string Composition { get; set; }
public string Camera { get; set; }
public string Lighting { get; set; }
public string Palette { get; set; }
public string Headline { get; set; }
public string Subcopy { get; set; }
public string TextZone { get; set; }
public string Differentiation { get; set; }
public Dictionary<string, object> Raw { get; set; }
}

internal sealed class QianchuanPublishCopy {
public string RecommendedTitle { get; set; }
public List<string> TitleCandidates { get; private set; }
public string Body { get; set; }
public List<string> Hashtags { get; private set; }
public QianchuanPublishCopy() {
TitleCandidates = new List<string>();
Hashtags = new List<string>();
}
}

/// <summary>
/// Briefs is created empty. PublishCopy has no initializer, so unlike the list it stays null until
/// set, and the three int counters default to 0.
/// </summary>
internal sealed class QianchuanCreativePlanResult {
public string CreativePlanJson { get; set; }
public string VisualSystemJson { get; set; }
public string PublishCopyJson { get; set; }
public QianchuanPublishCopy PublishCopy { get; set; }
public string StyleName { get; set; }
public string StyleSource { get; set; }
public int TotalMilliseconds { get; set; }
public int UpstreamMilliseconds { get; set; }
public int RetryCount { get; set; }
public List<QianchuanCreativeBrief> Briefs { get; private set; }
public QianchuanCreativePlanResult() {
Briefs = new List<QianchuanCreativeBrief>();
}
}

/// <summary>
/// Combines both stages in one object. Neither property is initialized, so either can be null when
/// only one stage has been filled.
/// </summary>
internal sealed class QianchuanFastMaterialPlanResult {
public QianchuanProductAnalysisResult ProductAnalysis { get; set; }
public QianchuanCreativePlanResult CreativePlan { get; set; }
}

/// <summary>
/// Has no constructor, so SellingPoints is null unless assigned, ImageCount defaults to 0 and
/// LayeredOutput to false.
/// </summary>
internal sealed class QianchuanImageGenerationRequest {
public string ProductId { get; set; }
public string ProductName { get; set; }
public string ShopKey { get; set; }
public string PlatformShopId { get; set; }
public string ShopName { get; set; }
public string SessionSlot { get; set; }
public string SourceUrl { get; set; }
public string ProductProfileJson { get; set; }
public string CreativePlanJson { get; set; }
public List<string> SellingPoints { get; set; }
public string TargetAudience { get; set; }
public string CampaignGoal { get; set; }
public string Instruction { get; set; }
public string GenerationTemplate { get; set; }
public string AspectRatio { get; set; }
public string MaterialStyle { get; set; }
public string StyleLockJson { get; set; }
public string ImageQuality { get; set; }
public int ImageCount { get; set; }
public string Price { get; set; }
public string Promo { get; set; }
public bool LayeredOutput { get; set; }
}

/// <summary>
/// Width and Height default to 0 until set. QualityIssues is the only collection and starts empty.
/// </summary>
internal sealed class QianchuanGeneratedAsset {
public int Slot { get; set; }
public string Type { get; set; }
public string Url { get; set; }
public string Score { get; set; }
public string LocalPath { get; set; }
public int Width { get; set; }
public int Height { get; set; }
public List<string> QualityIssues { get; private set; }
public string AngleLabel { get; set; }
public string QualityStatus { get; set; }
public bool ReviewRequired { get; set; }
public int RetryCount { get; set; }
public bool SafetyRejected { get; set; }
public string RiskHint { get; set; }
public string GenerationRoute { get; set; }
public string UpstreamSafetyStage { get; set; }
public string UpstreamSafetyCategory { get; set; }
public QianchuanGeneratedAsset() { QualityIssues = new List<string>(); }
}

internal sealed class QianchuanFailedSlot {
public int Slot { get; set; }
public string Error { get; set; }
public string Category { get; set; }
public bool SafetyRejected { get; set; }
public string RiskHint { get; set; }
public string UpstreamSafetyStage { get; set; }
public string UpstreamSafetyCategory { get; set; }
}

/// <summary>
/// The layout fields use System.Drawing types. TextColorArgb is an int in the form
/// Color.FromArgb(int) accepts. The four bounds are RectangleF values that default to
/// RectangleF.Empty, and TextAlignment defaults to StringAlignment.Near, its zero value.
/// </summary>
internal sealed class QianchuanLayerPage {
public int Slot { get; set; }
public bool IndependentLayers { get; set; }
public string QualityStatus { get; set; }
public int QualityScore { get; set; }
public bool ReviewRequired { get; set; }
public string VerificationStatus { get; set; }
public string ProductCutoutStatus { get; set; }
public string BackgroundStatus { get; set; }
public string IdentityStatus { get; set; }
public string LayerCompleteness { get; set; }
public string SafetyStatus { get; set; }
public int BackgroundRetryCount { get; set; }
public List<string> QualityIssues { get; private set; }
public string BackgroundUrl { get; set; }
public string ProductUrl { get; set; }
public string DecorationUrl { get; set; }
public string ConfigUrl { get; set; }
public string TitleText { get; set; }
public string SubtitleText { get; set; }
public string FontFamilyName { get; set; }
public float TitleFontSize { get; set; }
public bool BoldTitle { get; set; }
public int TextColorArgb { get; set; }
public StringAlignment TextAlignment { get; set; }
public RectangleF TitleBounds { get; set; }
public RectangleF SubtitleBounds { get; set; }
public RectangleF ProductBounds { get; set; }
public RectangleF DecorationBounds { get; set; }
public QianchuanLayerPage() { QualityIssues = new List<string>(); }
}

/// <summary>
/// All three lists start empty and cannot be replaced, so a result with no assets still enumerates
/// without null checks. Every count and Progress default to 0.
/// </summary>
internal sealed class QianchuanImageGenerationResult {
public string JobId { get; set; }
public string Status { get; set; }
public string Warning { get; set; }
public string Notice { get; set; }
public string Error { get; set; }
public string ProductId { get; set; }
public string ProductName { get; set; }
public string ShopKey { get; set; }
public string PlatformShopId { get; set; }
public string ShopName { get; set; }
public string SessionSlot { get; set; }
public string MaterialStyle { get; set; }
public string AspectRatio { get; set; }
public string ImageQuality { get; set; }
public string CreatedAt { get; set; }
public string UpdatedAt { get; set; }
public int Progress { get; set; }
public int RequestedImageCount { get; set; }
public int CompletedImageCount { get; set; }
public int PassedCount { get; set; }
public int ReviewCount { get; set; }
public int FailedCount { get; set; }
public int UsableImageCount { get; set; }
public string DownloadUrl { get; set; }
public string RawJson { get; set; }
public List<QianchuanGeneratedAsset> Assets { get; private set; }
public List<QianchuanLayerPage> LayerPages { get; private set; }
public List<QianchuanFailedSlot> FailedSlots { get; private set; }
public QianchuanImageGenerationResult() {
Assets = new List<QianchuanGeneratedAsset>();
LayerPages = new List<QianchuanLayerPage>();
FailedSlots = new List<QianchuanFailedSlot>();
}
}

/// <summary>
/// Returns either a normalized insufficient-credit message or string.Empty, so an empty result
/// means the error was not recognized as a credit shortage.
/// </summary>
internal static class AiImageCreditError {
/// <summary>
/// A null message is treated as empty text, and the optional code is only consulted after the
/// marker search fails.
/// </summary>
internal static string Message(string message, string code = null) {
string text = message ?? string.Empty;
string[] marks = new[] { "积分不足", "积分余额不足", "算力不足", "算力余额不足" };
// Markers are checked in array order, not by where they appear in the text, using ordinal (exact
// character) comparison. The first marker found wins.
for (int i = 0; i < marks.Length; i++) {
string mark = marks[i];
int index = text.IndexOf(mark, StringComparison.Ordinal);
if (index < 0) continue;
// Keeps the text from the marker onward, trimmed, with every 积分 replaced by 算力. For example,
// "请求失败：积分不足，剩余0" finds 积分不足 at the colon's end and yields "算力不足，剩余0".
return text.Substring(index).Trim().Replace("积分", "算力");
}
// With no marker, either the code or the whole trimmed message must equal INSUFFICIENT_CREDITS, in
// any letter case, to get the fixed text. A null message with a null code falls through to the
// empty return.
if (!string.Equals(code, "INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase)
&& !string.Equals(text.Trim(), "INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase)) {
return string.Empty;
}
return "算力不足，请核对当前软件账号的可用算力后再生成。";
}
/// <summary>
/// Passes only the exception's Message, so the code comparison can never match and only the message
/// text itself can equal INSUFFICIENT_CREDITS. A null exception returns empty.
/// </summary>
internal static string Message(Exception error) {
return error == null ? string.Empty : Message(error.Message);
}
}
}
