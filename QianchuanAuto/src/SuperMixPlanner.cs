/*
 * Plans mixed-video recipes for one product: it checks the product's videos, intros and images
 * against a target length, finds sets of source videos that can fill that length, and turns chosen
 * sets into recipes of clips, transitions, colour shifts, overlays, music and watermark. Estimate
 * validates settings and counts possible outputs, and Plan calls it again before planning.
 * Continuous mode then greedily picks whole-video sets that balance usage and differ from earlier
 * picks, while shot mode cuts sources into scene windows and keeps only recipes with unseen shot
 * signatures. Build is the shared step from an ordered set to a recipe, and Allocate trims body
 * clips to the remaining time budget. Each random choice uses its own SuperMixRandom, built from a
 * seed string made of task, product, output and purpose.
 */
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal static class SuperMixPlanner
    {
        /// <summary>
        /// A natural scene is split into equal windows of about this length: a scene of length L
        /// gets floor(L / 3.8) windows, and never fewer than one.
        /// </summary>
        private const double ShotWindowSeconds = 3.8;
        /// <summary>
        /// Scenes shorter than this give no window, and Build only accepts a shot body whose time
        /// budget leaves each shot at least this long.
        /// </summary>
        private const double MinimumShotSeconds = 2.0;
        /// <summary>
        /// Caps both the windows taken from one source in ShotWindows and the body shots in one
        /// shot-level recipe.
        /// </summary>
        private const int MaximumShotClips = 160;
        /// <summary>
        /// Upper bound for the shot-level capacity preflight in Estimate; Plan and PlanShotLevel
        /// also multiply the requested count by it to size sampling and retry budgets.
        /// </summary>
        internal const int MaximumShotLevelOutputs = 20;

        /// <summary>
        /// Usable videos sorted by id with ordinal comparison, so later enumeration and seeds
        /// follow ids and not upload order.
        /// </summary>
        internal static System.Collections.Generic.List<SuperMixMedia> Valid(SuperMixProduct p) { return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(p.videos, x => x.valid), x => x.id, System.StringComparer.Ordinal)); }
        /// <summary>
        /// Largest per-join overlap for each strength: AssignTransitions draws overlaps up to 0.4,
        /// 0.55 or 0.7, so capacity figures built on this value never overstate the reachable
        /// length.
        /// </summary>
        internal static double Transition(SuperMixProduct p) { return p.strength == "subtle" ? 0.4 : p.strength == "bold" ? 0.7 : 0.55; }
        /// <summary>
        /// Seconds taken by image clips, 1.5 each for at most five valid images; e.g. three valid
        /// images give 4.5. Overlay mode places images as cards over the video, so they take no
        /// time.
        /// </summary>
        internal static double Tail(SuperMixProduct p) { return p.imageMode == "overlay" ? 0 : System.Math.Min(5, System.Linq.Enumerable.Count(p.images, x => x.valid)) * 1.5; }
        /// <summary>
        /// At most the first three valid intros in product order, and an empty list when intros are
        /// off.
        /// </summary>
        internal static System.Collections.Generic.List<SuperMixMedia> Openers(SuperMixProduct p) { return p.introEnabled ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(p.intros, x => x.valid), 3)) : new System.Collections.Generic.List<SuperMixMedia>(); }
        /// <summary>
        /// Two media match when their paths are equal ignoring case or they share a non-empty
        /// fingerprint; this keeps an intro's own source out of the body.
        /// </summary>
        internal static bool Same(SuperMixMedia a, SuperMixMedia b) { return System.String.Equals(a.path, b.path, System.StringComparison.OrdinalIgnoreCase) || (!System.String.IsNullOrEmpty(a.fingerprint) && a.fingerprint == b.fingerprint); }

        /// <summary>
        /// Longest output a body set can give with an intro: body durations plus the intro cut plus
        /// image time, minus one maximum overlap per join among body and image clips. The join
        /// after the intro is not counted because AssignTransitions gives that clip no overlap.
        /// Example: two 10 s videos, two images, overlap 0.55: 20 + 3 − 0.55 × 3 = 21.35.
        /// </summary>
        private static double Available(SuperMixProduct p, System.Collections.Generic.IEnumerable<SuperMixMedia> set, SuperMixMedia intro, double overlap)
        {
            System.Collections.Generic.List<SuperMixMedia> pool = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(set, x => intro == null || !Same(x, intro)));
            double tail = Tail(p);
            // Recovers the number of image clips from the tail seconds; rounding absorbs floating
            // error in the division.
            int imageClips = (int)System.Math.Round(tail / 1.5);
            return System.Linq.Enumerable.Sum(pool, x => x.duration) + (intro == null ? 0 : intro.introSeconds) + tail - overlap * System.Math.Max(0, pool.Count + imageClips - 1);
        }

        /// <summary>
        /// Each failed check sets error and returns at once, leaving later fields at their
        /// defaults; Plan refuses to run while error is non-empty.
        /// </summary>
        internal static SuperMixEstimate Estimate(SuperMixProduct p)
        {
            SuperMixEstimate e = new SuperMixEstimate();
            System.Collections.Generic.List<SuperMixMedia> media = Valid(p);
            System.Collections.Generic.List<SuperMixMedia> intros = Openers(p);
            // Shot mode is on when either flag is set; Plan and Build use the same test, so all
            // three stay on the same path.
            bool shotMode = p.shotLevel || p.cutMode == "scene";
            e.valid = media.Count; e.excluded = p.videos.Count - e.valid; e.totalDuration = System.Linq.Enumerable.Sum(media, x => x.duration);
            if (media.Count < 2) { e.error = "每个商品至少需要2条可用视频"; return e; }
            if (p.target < 10 || p.target > 300) { e.error = "目标时长需为10–300秒"; return e; }
            if (p.introEnabled && intros.Count == 0) { e.error = "请选择1–3条可用开头视频"; return e; }
            if (System.Linq.Enumerable.Any(intros, x => x.introSeconds < .1 || x.introSeconds > 10 || x.introSeconds > x.duration)) { e.error = "开头截取需为0.1–10秒，且不能超过原视频"; return e; }
            // A list holding one null stands for "no intro", so every loop over openers also
            // covers the no-intro case.
            System.Collections.Generic.List<SuperMixMedia> starts = intros.Count == 0 ? new System.Collections.Generic.List<SuperMixMedia> { null } : intros;
            // Outputs rotate through every opener, so the weakest opener bounds the length all
            // outputs can reach.
            e.maximumDuration = System.Linq.Enumerable.Min(starts, i => Available(p, media, i, Transition(p)));
            if (e.maximumDuration < 4) { e.error = "当前素材不足4秒成片，请补充视频"; return e; }
            // True when even all material falls short of the target; Feasible then accepts sets
            // below target and outputs come out shorter. The small epsilon stops rounding from
            // raising the flag.
            e.shortfall = e.maximumDuration + .0001 < p.target;
            bool sampled;
            // The seed depends only on the product id, so repeated estimates for one product use
            // the same sampling seeds; 20000 is the sample budget when more than 12 videos force
            // sampling.
            System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>> candidates = Candidates(p, media, starts, "estimate:" + p.id, 20000, out sampled);
            e.sampled = sampled; e.combinations = candidates.Count;
            if (candidates.Count == 0) { e.error = "当前时长、开头和图片设置无法组成成片；请增加目标时长、减少图片或缩短开头，并确保正文视频每段可保留至少2秒"; return e; }
            if (shotMode)
            {
                // In shot mode the maximum is the number of distinct shot recipes PlanShotLevel
                // can actually build, up to 20; partial results are allowed so it returns what it
                // found instead of throwing.
                e.maximum = PlanShotLevel(p, "capacity-preflight", MaximumShotLevelOutputs, false, new System.Collections.Generic.List<SuperMixAsset>(), System.Threading.CancellationToken.None, true).Count;
                if (e.maximum == 0) { e.error = "当前素材无法组成镜头级成片，请补充可用镜头或调整时长/包装设置"; return e; }
            }
            else e.maximum = System.Math.Min(candidates.Count * 2, 1000);
            e.recommended = System.Math.Min(candidates.Count, shotMode ? e.maximum : 50);
            // Count comes from the maximum, from the user's own number, or from the
            // recommendation, by count mode.
            e.count = p.countMode == "maximum" ? e.maximum : (p.countMode == "custom" ? p.count : e.recommended);
            if (e.count < 1 || e.count > e.maximum) e.error = "生成数量需在1–" + e.maximum + "之间";
            // Size guess: count × length × (bitrate, at least 8,000,000, plus 160,000) / 8 × 1.25.
            // Example: 10 outputs of 30 s at 8 Mb/s give 10 × 30 × 1,020,000 × 1.25 = 382,500,000
            // bytes.
            e.estimatedBytes = e.count * System.Math.Min(p.target, e.maximumDuration) * (System.Math.Max(8000000, System.Linq.Enumerable.Max(media, x => x.bitrate)) + 160000) / 8.0 * 1.25;
            return e;
        }

        /// <summary>
        /// A set fits when it is non-empty, leaves out the intro's source, and every video is at
        /// least 2 s long. Its shortest form (each video cut to 2 s, images and intro added, the
        /// smallest overlap for the strength per join) must not pass the target, and its longest
        /// form from Available must reach the target unless shortfall is set. Example: three
        /// videos, default strength, no images or intro: shortest = 6 − 0.35 × 2 = 5.3 s.
        /// </summary>
        private static bool Feasible(SuperMixProduct p, System.Collections.Generic.List<SuperMixMedia> set, SuperMixMedia intro, bool shortfall)
        {
            if (intro != null && System.Linq.Enumerable.Any(set, x => Same(x, intro))) return false;
            if (set.Count == 0 || System.Linq.Enumerable.Any(set, x => x.duration < 2)) return false;
            double body = Available(p, set, intro, Transition(p));
            double max = set.Count * 2 + Tail(p) + (intro == null ? 0 : intro.introSeconds)
                - (p.strength == "subtle" ? .3 : (p.strength == "bold" ? .45 : .35)) * System.Math.Max(0, set.Count + (int)(Tail(p) / 1.5) - 1);
            return max <= p.target + .00001 && (body >= p.target - .00001 || shortfall);
        }

        /// <summary>
        /// Gathers every body set that fits with some opener, removing duplicates across openers by
        /// id key. When one opener's pool cannot reach the target, the whole pool is the only set
        /// offered for it.
        /// </summary>
        internal static System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>> Candidates(SuperMixProduct p, System.Collections.Generic.List<SuperMixMedia> media,
            System.Collections.Generic.List<SuperMixMedia> intros, string seed, int sampleCount, out bool sampled)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>> result = new System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>>();
            System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Up to 12 videos every combination is listed; above that, sampleCount random subsets
            // are drawn for each opener.
            sampled = media.Count > 12;
            foreach (SuperMixMedia intro in intros)
            {
                System.Collections.Generic.List<SuperMixMedia> pool = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(media, x => intro == null || !Same(x, intro)));
                // Shortfall is judged per opener, since each one removes its own source and adds
                // its own cut length.
                bool shortfall = Available(p, pool, intro, Transition(p)) < p.target;
                if (shortfall) { if (Feasible(p, pool, intro, true) && keys.Add(Key(pool))) result.Add(pool); continue; }
                // Set sizes start at 2, or fewer in a tiny pool, and start at an upper limit of 5;
                // the limit then grows until the longest videos of that count can reach the
                // target, or until the whole pool is allowed.
                int min = System.Math.Min(2, pool.Count), max = System.Math.Min(5, pool.Count);
                System.Collections.Generic.List<SuperMixMedia> byLength = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(pool, x => x.duration));
                while (max < pool.Count && Available(p, System.Linq.Enumerable.Take(byLength, max), intro, Transition(p)) < p.target) max++;
                System.Action<System.Collections.Generic.List<SuperMixMedia>> add = delegate (System.Collections.Generic.List<SuperMixMedia> set)
                {
                    // keys.Add stops a set found through another opener, or drawn twice while
                    // sampling, from entering twice.
                    if (Feasible(p, set, intro, false) && keys.Add(Key(set))) result.Add(set);
                };
                if (!sampled)
                {
                    // Lists every combination of each allowed size, in pool order.
                    for (int count = min; count <= max; count++) Enumerate(pool, 0, count, new System.Collections.Generic.List<SuperMixMedia>(), add);
                }
                else
                {
                    // The intro id is part of the seed, so each opener samples its own subsets.
                    SuperMixRandom random = new SuperMixRandom(seed + ":candidate:" + (intro == null ? "none" : intro.id));
                    for (int n = 0; n < sampleCount; n++)
                    {
                        // Size is drawn evenly from min to max; distinct indices are then drawn
                        // and sorted, so a sampled set keeps pool order just as enumerated ones
                        // do.
                        int count = min + random.Int(max - min + 1);
                        System.Collections.Generic.HashSet<int> indices = new System.Collections.Generic.HashSet<int>();
                        while (indices.Count < count) indices.Add(random.Int(pool.Count));
                        add(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(indices, x => x), x => pool[x])));
                    }
                }
            }
            // Sorting by key gives a fixed order that does not depend on which opener found a set
            // first.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(result, Key, System.StringComparer.Ordinal));
        }
        /// <summary>
        /// Recursive k-combinations: the loop bound leaves room for the picks still needed, and
        /// current is copied before add because it is changed again on backtrack.
        /// </summary>
        private static void Enumerate(System.Collections.Generic.List<SuperMixMedia> pool, int start, int remaining, System.Collections.Generic.List<SuperMixMedia> current, System.Action<System.Collections.Generic.List<SuperMixMedia>> add)
        {
            if (remaining == 0) { add(new System.Collections.Generic.List<SuperMixMedia>(current)); return; }
            for (int index = start; index <= pool.Count - remaining; index++) { current.Add(pool[index]); Enumerate(pool, index + 1, remaining - 1, current, add); current.RemoveAt(current.Count - 1); }
        }
        /// <summary>
        /// Sorted ids joined by "|" identify a set regardless of order, e.g. ids b and a give
        /// "a|b".
        /// </summary>
        internal static string Key(System.Collections.Generic.IEnumerable<SuperMixMedia> set) { return System.String.Join("|", System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(set, x => x.id), x => x, System.StringComparer.Ordinal)); }

        /// <summary>
        /// Splits a source into shot windows inside natural scenes. Cuts within 0.15 s of either
        /// end are dropped, a cut less than 0.45 s after the last kept boundary is skipped, and a
        /// last boundary within 0.45 s of the end is removed so the last scene takes the fragment.
        /// Scenes under 2 s give no windows but still advance shotIndex. Example: a 9 s scene gives
        /// floor(9 / 3.8) = 2 windows of 4.5 s; a 3 s scene gives one 3 s window.
        /// </summary>
        internal static System.Collections.Generic.List<SuperMixShotWindow> ShotWindows(SuperMixMedia media, string seed)
        {
            System.Collections.Generic.List<SuperMixShotWindow> windows = new System.Collections.Generic.List<SuperMixShotWindow>();
            // A missing source or one shorter than 2 s yields no windows.
            if (media == null || media.duration < MinimumShotSeconds) return windows;
            System.Collections.Generic.List<double> boundaries = new System.Collections.Generic.List<double> { 0 };
            System.Collections.Generic.List<double> interior = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(media.sceneCuts ?? new System.Collections.Generic.List<double>(), x => x > .15 && x < media.duration - .15), x => x));
            foreach (double cut in interior) if (cut - boundaries[boundaries.Count - 1] >= .45) boundaries.Add(cut);
            // The count check keeps the starting 0 when the last cut is the only boundary left to
            // remove.
            if (media.duration - boundaries[boundaries.Count - 1] < .45 && boundaries.Count > 1) boundaries.RemoveAt(boundaries.Count - 1);
            boundaries.Add(media.duration);
            int naturalIndex = 0;
            foreach (var pair in System.Linq.Enumerable.Zip(boundaries, System.Linq.Enumerable.Skip(boundaries, 1), (start, end) => new { start, end }))
            {
                double length = pair.end - pair.start;
                // The tiny tolerance lets a scene of exactly 2 s count.
                if (length + .000001 < MinimumShotSeconds) { naturalIndex++; continue; }
                int count = System.Math.Max(1, (int)System.Math.Floor(length / ShotWindowSeconds));
                double width = length / count;
                // Stops once 160 windows are collected from this source, even in the middle of a
                // scene.
                for (int i = 0; i < count && windows.Count < MaximumShotClips; i++)
                {
                    double start = pair.start + i * width;
                    windows.Add(new SuperMixShotWindow { source = media, start = start, duration = width, sceneStart = pair.start, sceneEnd = pair.end,
                        shotIndex = naturalIndex, windowIndex = i, selectionMethod = interior.Count > 0 ? "natural-scene" : "source-window" });
                }
                naturalIndex++;
            }
            return windows;
        }

        /// <summary>
        /// Interleaves windows from several modules. Each module's windows are sorted by start and
        /// then rotated by a seeded offset, so different seeds begin a source at different scenes.
        /// Each step then takes the next window from a module that still has some, preferring one
        /// other than the previous module, then the least used, then the earliest in modules, so
        /// consecutive shots come from different sources while more than one still has windows.
        /// </summary>
        private static System.Collections.Generic.List<SuperMixShotWindow> OrderShotWindows(System.Collections.Generic.List<SuperMixMedia> modules, string seed)
        {
            System.Collections.Generic.List<System.Tuple<SuperMixMedia, System.Collections.Generic.List<SuperMixShotWindow>>> queues =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(modules, x => x.id, System.StringComparer.Ordinal),
                    delegate (SuperMixMedia media)
                    {
                        System.Collections.Generic.List<SuperMixShotWindow> windows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(ShotWindows(media, seed), x => x.start));
                        if (windows.Count > 1)
                        {
                            // The offset seed includes the media id, so each source rotates
                            // independently.
                            int offset = new SuperMixRandom(seed + ":shot-rotate:" + media.id).Int(windows.Count);
                            windows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Skip(windows, offset), System.Linq.Enumerable.Take(windows, offset)));
                        }
                        return new System.Tuple<SuperMixMedia, System.Collections.Generic.List<SuperMixShotWindow>>(media, windows);
                    }));
            System.Collections.Generic.Dictionary<string, int> used = System.Linq.Enumerable.ToDictionary(queues, x => x.Item1.id, x => 0, System.StringComparer.Ordinal);
            System.Collections.Generic.List<SuperMixShotWindow> result = new System.Collections.Generic.List<SuperMixShotWindow>();
            string previous = "";
            while (System.Linq.Enumerable.Any(queues, x => x.Item2.Count > 0))
            {
                System.Collections.Generic.List<System.Tuple<SuperMixMedia, System.Collections.Generic.List<SuperMixShotWindow>>> choices =
                    System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(queues, x => x.Item2.Count > 0), z => z.Item1.id == previous ? 1 : 0),
                        z => used[z.Item1.id]), z => modules.IndexOf(z.Item1)).ToList();
                System.Tuple<SuperMixMedia, System.Collections.Generic.List<SuperMixShotWindow>> choice = choices[0];
                result.Add(choice.Item2[0]);
                choice.Item2.RemoveAt(0);
                used[choice.Item1.id]++;
                previous = choice.Item1.id;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds r.clips from scratch: optional intro clip at its cut length, then the body
        /// copied into new clips, then images at 1.5 s each. Build calls it again each time the
        /// body changes.
        /// </summary>
        private static void ComposeClips(SuperMixRecipe r, SuperMixProduct p, SuperMixMedia intro,
            System.Collections.Generic.List<SuperMixClip> body, System.Collections.Generic.List<SuperMixMedia> pics, System.Collections.Generic.List<SuperMixMedia> tails, bool lowSpec, string seed)
        {
            r.clips = new System.Collections.Generic.List<SuperMixClip>();
            if (intro != null) r.clips.Add(new SuperMixClip { id = intro.id, path = intro.path, kind = "intro", duration = intro.introSeconds, audio = intro.audio });
            r.clips.AddRange(System.Linq.Enumerable.Select(body, x => new SuperMixClip {
                id = x.id, path = x.path, kind = x.kind, duration = x.duration, audio = x.audio, start = x.start,
                shotIndex = x.shotIndex, windowIndex = x.windowIndex, sceneStart = x.sceneStart, sceneEnd = x.sceneEnd, selectionMethod = x.selectionMethod, white = x.white }));
            if (p.imageMode == "hybrid" || p.imageMode == "insert")
            {
                SuperMixRandom placement = new SuperMixRandom(seed + ":imagePlacement");
                // Tails are left for the end; in insert mode there are none, so every kept image
                // is inserted, while hybrid inserts all but its first image.
                foreach (SuperMixMedia image in System.Linq.Enumerable.Where(pics, x => !tails.Contains(x)))
                {
                    // Insert points are the positions of video clips other than the first,
                    // recomputed after each insert, so an image always lands just before a later
                    // video and never before the first one; with a single video it is appended.
                    System.Collections.Generic.List<int> boundaries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, r.clips.Count), i => r.clips[i].kind == "video"), 1));
                    int position = boundaries.Count > 0 ? boundaries[placement.Int(boundaries.Count)] : r.clips.Count;
                    r.clips.Insert(position, new SuperMixClip { id = image.id, path = image.path, kind = "image", duration = 1.5, white = lowSpec || image.white });
                }
            }
            // lowSpec forces the white flag on every image clip.
            foreach (SuperMixMedia image in tails) r.clips.Add(new SuperMixClip { id = image.id, path = image.path, kind = "image", duration = 1.5, white = lowSpec || image.white });
        }

        /// <summary>
        /// Gives each clip after the first a transition type and an overlap from the strength's
        /// range, never repeating the type just used. The clip right after an intro keeps overlap 0
        /// and gets no type. Overlaps are reset first so a repeated call leaves no earlier values.
        /// </summary>
        private static void AssignTransitions(SuperMixRecipe r, SuperMixProduct p, SuperMixMedia intro, System.Collections.Generic.List<SuperMixAsset> assets, string seed)
        {
            SuperMixRandom random = new SuperMixRandom(seed + ":transitions");
            string[] types = p.strength == "subtle" ? new[] { "fade", "wipeleft", "wiperight" }
                : p.strength == "bold" ? new[] { "fade", "wipeleft", "slideleft", "smoothright", "fadeblack", "fadewhite", "circleopen", "circleclose", "radial", "dissolve" }
                : new[] { "fade", "wipeleft", "wiperight", "slideleft", "slideright", "smoothleft", "fadeblack", "fadewhite" };
            string previous = "";
            for (int i = 1; i < r.clips.Count; i++)
            {
                r.clips[i].overlap = 0;
                if (i == 1 && intro != null) continue;
                // An empty previous means the first pick may use any type.
                string[] choices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(types, x => x != previous));
                previous = choices[random.Int(choices.Length)];
                r.clips[i].transition = previous;
                // Overlap is 0.3 + Next × 0.1 for subtle, 0.45 + Next × 0.25 for bold, else 0.35 +
                // Next × 0.2, rounded to 3 decimals; Feasible's minimums and Transition's maximums
                // use the ends of these ranges.
                r.clips[i].overlap = System.Math.Round(p.strength == "subtle" ? .3 + random.Next() * .1 : (p.strength == "bold" ? .45 + random.Next() * .25 : .35 + random.Next() * .2), 3);
            }
        }

        /// <summary>
        /// Entry point for planning. It re-runs Estimate and throws on any error or a count outside
        /// 1 to the maximum, then sends shot mode to PlanShotLevel. Continuous mode picks one body
        /// set per output greedily, scoring every candidate against the state of earlier picks.
        /// </summary>
        internal static System.Collections.Generic.List<SuperMixRecipe> Plan(SuperMixProduct p, string taskId, int count, bool lowSpec, System.Collections.Generic.List<SuperMixAsset> assets, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            SuperMixEstimate e = Estimate(p);
            if (!System.String.IsNullOrEmpty(e.error)) throw new SuperMixFailure(e.error, false);
            if (count < 1 || count > e.maximum) throw new SuperMixFailure("数量超出可用组合，请重新计算", false);
            if (p.shotLevel || p.cutMode == "scene") return PlanShotLevel(p, taskId, count, lowSpec, assets, token);
            System.Collections.Generic.List<SuperMixMedia> media = Valid(p);
            System.Collections.Generic.List<SuperMixMedia> intros = Openers(p);
            // Hashing the task id, product id and each video's path, duration and fingerprint
            // (sorted) makes the seed change whenever any of these change.
            string seed = SuperMixJson.Hash(taskId + ":" + p.id + ":" + System.String.Join("|", System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(media, x => x.path + ":" + SuperMixJson.N(x.duration) + ":" + x.fingerprint), x => x, System.StringComparer.Ordinal)));
            bool sampled;
            // The sample budget is at least 20000 and grows with the requested count.
            System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>> candidates = Candidates(p, media, intros.Count == 0 ? new System.Collections.Generic.List<SuperMixMedia>{null} : intros,
                seed, System.Math.Max(20000, count * MaximumShotLevelOutputs), out sampled);
            // usage counts how often each video appears in chosen sets; openings counts how often
            // it led a body.
            System.Collections.Generic.Dictionary<string,int> usage = System.Linq.Enumerable.ToDictionary(media, x => x.id, x => 0);
            System.Collections.Generic.Dictionary<string,int> openings = System.Linq.Enumerable.ToDictionary(media, x => x.id, x => 0);
            // shortCombos counts uses per unordered set, capped at 2; usedRecipeSets holds exact
            // ordered sequences already output.
            System.Collections.Generic.Dictionary<string,int> shortCombos = new System.Collections.Generic.Dictionary<string,int>();
            System.Collections.Generic.HashSet<string> usedRecipeSets = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            System.Collections.Generic.List<System.Collections.Generic.HashSet<string>> chosen = new System.Collections.Generic.List<System.Collections.Generic.HashSet<string>>();
            List<SuperMixRecipe> result = new List<SuperMixRecipe>();
            var comboKeys = candidates.ToDictionary(x => x, x => Key(x));
            var setIds = candidates.ToDictionary(x => x, x => new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(x, m => m.id)));
            // For each candidate, the highest Jaccard similarity to any set chosen so far; it
            // starts at 0 and only grows.
            var diversity = candidates.ToDictionary(x => x, x => 0.0);
            // Intros are assigned round-robin: output n uses intros[n % intros.Count].
            SuperMixMedia[] outputIntros = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, count), i => intros.Count == 0 ? null : intros[i % intros.Count]));
            for (int n = 0; n < count; n++)
            {
                token.ThrowIfCancellationRequested();
                // Running sums of usage and of its squares let the variance after adding a
                // candidate be found without copying the counts.
                double used = System.Linq.Enumerable.Sum(usage.Values), squared = System.Linq.Enumerable.Sum(usage.Values, x => (double)x * x);
                SuperMixMedia intro = outputIntros[n];
                SuperMixRandom random = new SuperMixRandom(seed + ":output:" + n + ":order");
                System.Collections.Generic.List<SuperMixMedia> best = null; double bestScore = double.MaxValue; string bestKey = "";
                foreach (System.Collections.Generic.List<SuperMixMedia> candidate in candidates)
                {
                    string comboKey = comboKeys[candidate];
                    int repeat; shortCombos.TryGetValue(comboKey, out repeat);
                    // Skips sets already used twice and sets that do not fit this output's intro,
                    // such as a set found for another opener that holds this intro's source.
                    if (repeat >= 2 || !Feasible(p, candidate, intro, e.shortfall)) continue;
                    List<SuperMixMedia> ordered = random.Shuffle(candidate);
                    // The stable sort by openings puts the least-used opener first while ties keep
                    // the shuffled order.
                    ordered = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(ordered, x => openings[x.id]));
                    // If that exact sequence was already output, one fresh shuffle is tried
                    // without re-sorting; a second repeat skips the set.
                    if (usedRecipeSets.Contains(System.String.Join("|", System.Linq.Enumerable.Select(ordered, x => x.id)))) { ordered = random.Shuffle(candidate); if (usedRecipeSets.Contains(System.String.Join("|", System.Linq.Enumerable.Select(ordered, x => x.id)))) continue; }
                    System.Collections.Generic.HashSet<string> candidateSet = setIds[candidate];
                    // New mean = (used + k) / N, and new sum of squares adds 2u + 1 per member
                    // because (u + 1)² = u² + 2u + 1. Example: N = 4, usage {1,1,0,0}, candidate
                    // {c,d}: mean 1, sum of squares 2 + 0 + 2 = 4, variance 4 / 4 − 1 = 0.
                    double repeated = (used + candidateSet.Count) / media.Count; double afterSquared = squared + 2 * System.Linq.Enumerable.Sum(candidateSet, id => usage[id]) + candidateSet.Count;
                    double variance = afterSquared / media.Count - repeated * repeated;
                    double criticality = diversity[candidate];
                    // Lowest score wins: similarity to earlier picks, plus 3 × usage variance,
                    // plus 0.8 × uses of the opening video, plus a tiny random tie-break.
                    double score = criticality + 3 * variance + .8 * openings[ordered[0].id] + random.Next() * .0001;
                    if (score < bestScore) { bestScore = score; best = ordered; bestKey = System.String.Join("|", System.Linq.Enumerable.Select(ordered, x => x.id)); }
                }
                // No set passed for this output; the message reports how many outputs were already
                // made.
                if (best == null) throw new SuperMixFailure("开头轮换与组合限制下，可生成" + result.Count + "条；请减少数量或补充素材", false);
                string selectedKey = Key(best); int uses; shortCombos.TryGetValue(selectedKey, out uses); shortCombos[selectedKey] = uses + 1;
                usedRecipeSets.Add(bestKey);
                foreach (SuperMixMedia x in best) usage[x.id]++;
                openings[best[0].id]++;
                chosen.Add(new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(best, x => x.id)));
                System.Collections.Generic.HashSet<string> currentIds = chosen[chosen.Count - 1];
                foreach (System.Collections.Generic.List<SuperMixMedia> candidate in candidates)
                {
                    System.Collections.Generic.HashSet<string> candidateIds = setIds[candidate];
                    int shared = System.Linq.Enumerable.Count(candidateIds, currentIds.Contains);
                    // Jaccard similarity is shared / (|A| + |B| − shared); e.g. {a,b,c} against
                    // {b,c,d} gives 2 / 4 = 0.5.
                    diversity[candidate] = System.Math.Max(diversity[candidate], (double)shared / (candidateIds.Count + currentIds.Count - shared));
                }
                // Each output gets its own seed suffix, so its images, transitions, colours and
                // overlays are drawn separately.
                result.Add(Build(p, best, intro, taskId, seed + ":output:" + n, n, lowSpec, assets));
            }
            return result;
        }

        /// <summary>
        /// Identifies a shot recipe by its video clips only: id, scene index, window index, and
        /// start and length rounded to half seconds (e.g. start 4.3 gives 9). Intro and image clips
        /// are ignored, so two recipes with the same shots count as duplicates.
        /// </summary>
        internal static string ShotSignature(SuperMixRecipe recipe)
        {
            return System.String.Join("|", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(recipe.clips, x => x.kind == "video"),
                x => x.id + ":" + x.shotIndex + ":" + x.windowIndex + ":" + System.Math.Round(x.start * 2) + ":" + System.Math.Round(x.duration * 2)));
        }

        /// <summary>
        /// Builds shot-level recipes by trying sets and shuffles until each output has a signature
        /// not seen before. The seed leaves out the task id, so Estimate's capacity preflight and a
        /// real run use the same seeds.
        /// </summary>
        private static System.Collections.Generic.List<SuperMixRecipe> PlanShotLevel(SuperMixProduct p, string taskId, int count, bool lowSpec, System.Collections.Generic.List<SuperMixAsset> assets, System.Threading.CancellationToken token, bool allowPartialOnCapacity = false)
        {
            System.Collections.Generic.List<SuperMixMedia> media = Valid(p);
            System.Collections.Generic.List<SuperMixMedia> intros = Openers(p);
            System.Collections.Generic.List<SuperMixMedia> introCandidates = intros.Count == 0 ? new System.Collections.Generic.List<SuperMixMedia> { null } : intros;
            string seed = SuperMixJson.Hash("shot-capacity:" + p.id + ":" + System.String.Join("|", System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(media, x => x.path + ":" + SuperMixJson.N(x.duration) + ":" + x.fingerprint), x => x, System.StringComparer.Ordinal)));
            bool sampled;
            System.Collections.Generic.List<System.Collections.Generic.List<SuperMixMedia>> combinations = Candidates(p, media, introCandidates, seed, 20000, out sampled);
            List<SuperMixRecipe> result = new List<SuperMixRecipe>();
            System.Collections.Generic.HashSet<string> signatures = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Each output gets at least 100 attempts, more for larger counts.
            int attemptsPerOutput = System.Math.Max(100, count * MaximumShotLevelOutputs);
            // Sets holding the most shot windows in total are tried first.
            System.Collections.Generic.List<System.Tuple<System.Collections.Generic.List<SuperMixMedia>, int>> candidates =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Select(combinations, x => new System.Tuple<System.Collections.Generic.List<SuperMixMedia>, int>(x,
                    System.Linq.Enumerable.Sum(x, m => ShotWindows(m, seed).Count))), x => x.Item2));
            for (int output = 0; output < count; output++)
            {
                token.ThrowIfCancellationRequested();
                bool found = false;
                for (int attempt = 0; attempt < attemptsPerOutput && !found; attempt++)
                {
                    // Each attempt has its own seed, which changes window rotation in Build and so
                    // the shots chosen.
                    string attemptSeed = seed + ":shot-output:" + output + ":attempt:" + attempt;
                    // Intros rotate by output index, as in continuous planning.
                    SuperMixMedia intro = introCandidates[output % introCandidates.Count];
                    SuperMixRandom random = new SuperMixRandom(attemptSeed + ":order");
                    foreach (System.Tuple<System.Collections.Generic.List<SuperMixMedia>, int> choice in candidates)
                    {
                        token.ThrowIfCancellationRequested();
                        System.Collections.Generic.List<SuperMixMedia> moduleSet = choice.Item1;
                        System.Collections.Generic.List<SuperMixMedia> ordered = random.Shuffle(moduleSet);
                        try
                        {
                            SuperMixRecipe recipe = Build(p, ordered, intro, taskId, attemptSeed, output, lowSpec, assets);
                            string signature = ShotSignature(recipe);
                            if (signatures.Add(signature))
                            {
                                result.Add(recipe);
                                found = true;
                                break;
                            }
                        }
                        catch (SuperMixFailure ex)
                        {
                            // These prefixes match the two failures Build throws when shots are
                            // too few or too short; such a set is passed over, while any other
                            // failure stops planning.
                            if (ex.Message.StartsWith("自然镜头不足", System.StringComparison.Ordinal) ||
                                ex.Message.StartsWith("镜头级混剪未找到", System.StringComparison.Ordinal)) continue;
                            throw;
                        }
                    }
                }
                if (!found)
                {
                    // The preflight returns the partial count as its capacity; a real run fails
                    // before any rendering.
                    if (allowPartialOnCapacity) return result;
                    throw new SuperMixFailure("预检已确认" + result.Count + "条不重复镜头方案，但未能确认所选的" + count + "条均可生成。请降低生成数量或补充不同镜头素材；本次在渲染前停止，不会留下半成品。", false);
                }
            }
            return result;
        }

        /// <summary>
        /// In shot mode, modules are put back into upload order, so the shot ordering does not
        /// depend on the shuffle. Continuous mode keeps the order chosen by the caller.
        /// </summary>
        internal static SuperMixRecipe Build(SuperMixProduct p, System.Collections.Generic.List<SuperMixMedia> modules, SuperMixMedia intro,
            string taskId, string seed, int index, bool lowSpec, System.Collections.Generic.List<SuperMixAsset> assets)
        {
            // In shot mode, modules are put back into upload order, so the shot ordering does not
            // depend on the shuffle. Continuous mode keeps the order chosen by the caller.
            if (p.shotLevel || p.cutMode == "scene") modules = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(modules, x => p.videos.IndexOf(x)));
            // index is stored one-based; setKey ties the recipe to its unordered set.
            SuperMixRecipe r = new SuperMixRecipe { taskId = taskId, productId = p.id, seed = seed, index = index + 1, setKey = Key(modules),
                target = p.target, lowSpec = lowSpec, fps = lowSpec ? 24 : 30, originalAudio = p.originalAudio, musicVolume = p.musicVolume };
            r.introDuration = intro == null ? 0 : intro.introSeconds;
            SuperMixMedia first = modules[0];
            // A landscape first module gives 1920×1080; otherwise width and height stay at the
            // recipe's defaults.
            if (first.width > first.height) { r.width = 1920; r.height = 1080; }
            r.bitrate = System.Math.Max(8000000, System.Linq.Enumerable.Max(modules, x => x.bitrate));
            r.moduleIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(modules, x => x.id));
            SuperMixRandom tailRandom = new SuperMixRandom(seed + ":images");
            // Images are shuffled with a seed of their own; every mode except overlay keeps at
            // most five, matching Tail's capacity figure.
            List<SuperMixMedia> random = tailRandom.Shuffle(System.Linq.Enumerable.Where(p.images, x => x.valid));
            if (p.imageMode != "overlay") random = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(random, 5));
            // Tail mode ends with all kept images, hybrid ends with the first one, and insert mode
            // has no tail images.
            List<SuperMixMedia> tails = p.imageMode == "tail" ? random : (p.imageMode == "hybrid" ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(random, 1)) : new System.Collections.Generic.List<SuperMixMedia>());
            if (p.shotLevel || p.cutMode == "scene")
            {
                List<SuperMixShotWindow> windows = OrderShotWindows(modules, seed);
                // Counts cuts with the same 0.15 s end margin as ShotWindows but before the 0.45 s
                // spacing rule; only used in the report and the recipe.
                int detectedCuts = System.Linq.Enumerable.Sum(modules, x => System.Linq.Enumerable.Count(x.sceneCuts ?? new System.Collections.Generic.List<double>(), t => t > .15 && t < x.duration - .15));
                if (windows.Count < 2) throw new SuperMixFailure("镜头级混剪未找到至少2个可用自然镜头；请检查素材切点或关闭镜头级混剪", false);
                List<SuperMixClip> body = new List<SuperMixClip>();
                bool reached = false;
                // Grows the body one shot at a time, recomposing and re-drawing transitions each
                // time (the seed includes the body size). It stops at the first body whose length
                // reaches the target and whose body budget still allows 2 s per shot.
                for (int i = 0; i < windows.Count && i < MaximumShotClips; i++)
                {
                    SuperMixShotWindow window = windows[i];
                    body.Add(new SuperMixClip { id = window.source.id, path = window.source.path, kind = "video", duration = window.duration,
                        start = window.start, audio = window.source.audio, sceneStart = window.sceneStart, sceneEnd = window.sceneEnd, shotIndex = window.shotIndex, windowIndex = window.windowIndex, selectionMethod = window.selectionMethod });
                    ComposeClips(r, p, intro, body, random, tails, lowSpec, seed);
                    AssignTransitions(r, p, intro, assets, seed + ":shots:" + body.Count);
                    double available = System.Linq.Enumerable.Sum(r.clips, x => x.duration - x.overlap);
                    // Body budget = min(target, available) + all overlaps − intro and image
                    // durations, the total body clips may share. Example: target 30, ten 3.8 s
                    // shots, overlaps 4.5, no images: available 33.5 passes and the budget 34.5
                    // covers ten shots of 2 s.
                    double maximum = System.Math.Min(p.target, available) + System.Linq.Enumerable.Sum(r.clips, x => x.overlap) - System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(r.clips, x => x.kind != "video"), x => x.duration);
                    if (available + .000001 >= p.target && maximum + .000001 >= body.Count * MinimumShotSeconds) { reached = true; break; }
                }
                if (!reached)
                {
                    // Recomposed so the error can report the length the full window list reaches.
                    ComposeClips(r, p, intro, body, random, tails, lowSpec, seed);
                    AssignTransitions(r, p, intro, assets, seed + ":shots:" + body.Count);
                    double available = System.Linq.Enumerable.Sum(r.clips, x => x.duration - x.overlap);
                    throw new SuperMixFailure("自然镜头不足以生成" + p.target.ToString("0.##") + "秒成片：检测到" + detectedCuts + "个切点，可用镜头" + windows.Count + "个，按防重复规则目前最多约" + available.ToString("0.##") + "秒。请补充有明确镜头切换的视频，或降低目标时长/关闭镜头级混剪。", false);
                }
                ComposeClips(r, p, intro, body, random, tails, lowSpec, seed);
                AssignTransitions(r, p, intro, assets, seed + ":shots:" + body.Count);
                List<SuperMixClip> actualBody = r.clips.Where(x => x.kind == "video").ToList();
                // Body clips must sum to target + overlaps − non-video durations so the finished
                // length equals the target.
                double target = p.target + System.Linq.Enumerable.Sum(r.clips, x => x.overlap) - System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(r.clips, x => x.kind != "video"), x => x.duration);
                // Shots keep their window starts and only get shorter, so allocation cuts each
                // shot's tail.
                double[] final = SuperMixPlanner.Allocate(actualBody.Select(x => x.duration).ToArray(), target);
                for (int i = 0; i < actualBody.Count; i++)
                {
                    actualBody[i].duration = final[i];
                    // Each shot must end inside its scene; crossing sceneEnd fails the build.
                    if (actualBody[i].start + actualBody[i].duration > actualBody[i].sceneEnd + .000001) throw new SuperMixFailure("镜头级选段越过了原场景边界，请重新检测切点", false);
                }
                r.shotLevel = true;
                // The label records whether any shot came from a source without usable cuts.
                r.selectionAlgorithm = actualBody.Any(x => x.selectionMethod == "source-window") ? "source-window-round-robin-v1" : "natural-scene-round-robin-v2";
                r.shotWindowSeconds = ShotWindowSeconds;
                r.minimumShotSeconds = MinimumShotSeconds;
                r.shotDetectionThreshold = .3;
                r.detectedSceneCuts = detectedCuts;
                r.selectedShotCount = actualBody.Count;
            }
            else
            {
                // Continuous mode uses each module whole, then trims it to its share and picks
                // where the kept part starts.
                List<SuperMixClip> body = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(modules, x => new SuperMixClip { id = x.id, path = x.path, kind = "video", duration = x.duration, audio = x.audio, selectionMethod = "continuous-source" }));
                ComposeClips(r, p, intro, body, random, tails, lowSpec, seed);
                AssignTransitions(r, p, intro, assets, seed + ":continuous");
                List<SuperMixClip> actualBody = r.clips.Where(x => x.kind == "video").ToList();
                double available = System.Linq.Enumerable.Sum(r.clips, x => x.duration - x.overlap);
                // Flags outputs that end below the target because the material is too short.
                r.durationShortfall = available + .0001 < p.target;
                double usable = System.Math.Min(p.target, available);
                // Body budget: usable length plus overlaps minus non-video time. Example: videos
                // 10, 12, 8 with overlaps 0.9 in total and target 20 give 20.9, split by Allocate
                // into 6.967 each, which plays as 20 s.
                double target = usable + System.Linq.Enumerable.Sum(r.clips, x => x.overlap) - System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(r.clips, x => x.kind != "video"), x => x.duration);
                double[] bodyAllocation = SuperMixPlanner.Allocate(actualBody.Select(x => x.duration).ToArray(), target);
                for (int i = 0; i < actualBody.Count; i++)
                {
                    actualBody[i].duration = bodyAllocation[i];
                    SuperMixMedia media = modules.First(x => x.id == actualBody[i].id);
                    // max is the slack between source length and kept length; middle starts at
                    // half of it, end at all of it, random at a seeded share, and any other mode
                    // keeps the clip's default start.
                    double max = System.Math.Max(0, media.duration - actualBody[i].duration);
                    if (p.cutMode == "middle") actualBody[i].start = max / 2; else if (p.cutMode == "end") actualBody[i].start = max; else if (p.cutMode == "random") actualBody[i].start = new SuperMixRandom(seed + ":cut:" + media.id).Next() * max;
                    if (p.cutMode == "scene")
                    {
                        var cuts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(media.sceneCuts ?? new System.Collections.Generic.List<double>(), t => t >= 0 && t + bodyAllocation[i] <= media.duration + .000001));
                        if (cuts.Count > 0) actualBody[i].start = cuts[new SuperMixRandom(seed + ":scene:" + media.id).Int(cuts.Count)];
                    }
                }
            }
            // Played length is the sum of clip durations minus their overlaps, rounded to six
            // decimals.
            r.duration = System.Math.Round(System.Linq.Enumerable.Sum(r.clips, x => x.duration - x.overlap), 6);
            if (r.duration < 4 || r.duration > 300.1) throw new SuperMixFailure("成片时长需在4–300秒之间", false);
            SuperMixRandom color = new SuperMixRandom(seed + ":color");
            // Colour jitter of ± 0.01, 0.03 or 0.06 by strength: brightness shifts around 0,
            // contrast and saturation around 1.
            double magnitude = p.strength == "subtle" ? .01 : (p.strength == "bold" ? .06 : .03);
            r.brightness = (color.Next()*2 - 1) * magnitude;
            r.contrast = 1 + (color.Next()*2 - 1) * magnitude;
            r.saturation = 1 + (color.Next()*2 - 1) * magnitude;
            // Cards exist only in overlay mode and never in low-spec output; other modes pass an
            // empty list, which adds nothing.
            if (!lowSpec) AddOverlays(r, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(p.imageMode == "overlay" ? random : new System.Collections.Generic.List<SuperMixMedia>(),
                x => new SuperMixOverlay { path = x.path, kind = "card", white = x.white })), p, seed + ":cards", 0);
            List<SuperMixAsset> stickers = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(assets, x => x.category == "stickers"), x => x.id, System.StringComparer.Ordinal));
            if (!lowSpec && stickers.Count > 0)
            {
                SuperMixRandom stickerRandom = new SuperMixRandom(seed + ":stickers");
                // One sticker per 8, 5 or 4 seconds after the intro, by strength; e.g. 30 s with
                // no intro at default strength gives 6.
                int stickerCount = System.Math.Max(0, (int)((r.duration - r.introDuration) / (p.strength == "subtle" ? 8 : (p.strength == "bold" ? 4 : 5))));
                System.Collections.Generic.List<SuperMixOverlay> extraStickers = new System.Collections.Generic.List<SuperMixOverlay>();
                for (int n = 0; n < stickerCount; n++) extraStickers.Add(new SuperMixOverlay { path = stickers[stickerRandom.Int(stickers.Count)].path, kind = "sticker" });
                // Corner offset 1 starts stickers one corner away from cards.
                AddOverlays(r, extraStickers, p, seed + ":stickerTiming", 1);
            }
            // A specific music id keeps only that track; "random" keeps every bgm asset.
            List<SuperMixAsset> music = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(assets, x => x.category == "bgm" && (p.musicId == "random" || x.id == p.musicId)), x => x.id, System.StringComparer.Ordinal));
            if (p.musicEnabled && music.Count > 0)
            {
                SuperMixRandom randomMusic = new SuperMixRandom(seed + ":music");
                // This shuffle is seeded by task and product, not output, so outputs step through
                // one shuffled list by index and every track is used before any repeats.
                List<SuperMixAsset> attempt = new SuperMixRandom(taskId + ":" + p.id + ":musicAllocation").Shuffle(music);
                SuperMixAsset selected = attempt[index % attempt.Count];
                r.musicPath = selected.path;
                // Music starts at a random point that leaves at least 1 s of the track.
                r.musicStart = randomMusic.Next() * System.Math.Max(0, selected.duration - 1);
            }
            if (p.watermarkEnabled && !System.String.IsNullOrWhiteSpace(p.watermarkText))
            {
                // The first fonts asset is used; none at all fails the build.
                SuperMixAsset font = System.Linq.Enumerable.FirstOrDefault(assets, x => x.category == "fonts");
                if (font == null) throw new SuperMixFailure("中文水印字体缺失或校验失败，请修复素材库", false);
                r.watermarkPosition = p.watermarkPosition; r.fontPath = font.path; r.watermarkText = p.watermarkText; r.watermarkColor = p.watermarkColor; r.watermarkOpacity = p.watermarkOpacity; r.watermarkSize = p.watermarkSize;
            }
            // The id is the first 20 characters of a hash over the serialized recipe, set last so
            // every other field feeds it.
            r.recipeId = SuperMixJson.Hash(SuperMixJson.New().Serialize(r)).Substring(0, 20);
            return r;
        }

        /// <summary>
        /// Water-filling split of a budget: every duration must be at least 2 s and the budget at
        /// least 2 s per clip, and the budget is capped at the total. Each round offers an equal
        /// share; clips shorter than the share keep their full length and leave, and the rest split
        /// what remains. Example: [3, 10, 10] with budget 15: share 5 caps the 3, then 12 / 2 gives
        /// [3, 6, 6].
        /// </summary>
        internal static double[] Allocate(double[] durations, double budget)
        {
            if (durations.Length == 0 || System.Linq.Enumerable.Any(durations, d => d < 2) || budget < durations.Length * 2 - .00001) throw new SuperMixFailure("目标时长不足以让每段素材至少保留2秒", false);
            budget = System.Math.Min(budget, durations.Sum());
            double[] result = new double[durations.Length];
            System.Collections.Generic.List<int> active = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, durations.Length));
            while (active.Count > 0)
            {
                double share = budget / active.Count;
                List<int> capped = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(active, i => durations[i] < share));
                if (capped.Count == 0) { foreach (int i in active) result[i] = share; break; }
                foreach (int i in capped) { result[i] = durations[i]; budget -= durations[i]; active.Remove(i); }
            }
            return result;
        }

        /// <summary>
        /// Spreads overlays evenly over a window that starts after the intro (at least 0.6 s or 8%
        /// in) and ends before the end margin (0.35 s or 3%) and the time of all image clips.
        /// Windows under 1.4 s get none. Example: 30 s, six stickers: window 2.4–29.1, step 4.45,
        /// each lasting 3.2 s.
        /// </summary>
        private static void AddOverlays(SuperMixRecipe r, System.Collections.Generic.List<SuperMixOverlay> list, SuperMixProduct p, string seed, int cornerOffset)
        {
            SuperMixRandom random = new SuperMixRandom(seed);
            double start = System.Math.Max(r.introDuration, System.Math.Max(.6, r.duration * .08));
            double end = r.duration - System.Math.Max(.35, r.duration * .03) - System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(r.clips, x => x.kind == "image"), x => x.duration);
            if (end - start < 1.4) return;
            double step = (end - start) / System.Math.Max(1, list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                SuperMixOverlay o = list[i];
                // Duration is 72% of the step clamped to 1.4–3.2 s, never more than the step
                // itself; the start is drawn inside its own step.
                o.duration = System.Math.Min(step, System.Math.Max(1.4, System.Math.Min(3.2, step * .72)));
                o.start = start + i * step + random.Next() * System.Math.Max(0, step - o.duration);
                o.size = p.strength == "subtle" ? .22 + random.Next()*.06 : (p.strength == "bold" ? .25 + random.Next()*.1 : .24 + random.Next()*.08);
                o.opacity = p.strength == "subtle" ? .82 + random.Next()*.08 : (p.strength == "bold" ? .78 + random.Next()*.16 : .8 + random.Next()*.12);
                // Corners cycle by index plus offset; up to four corners are tried to avoid a time
                // clash in the same corner, and an overlay that clashes in all four is dropped.
                o.corner = (i + cornerOffset) % 4;
                bool placed = false;
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (!System.Linq.Enumerable.Any(r.overlays, x => x.corner == o.corner && x.start < o.start + o.duration && o.start < x.start + x.duration))
                    { placed = true; break; }
                    o.corner = (o.corner + 1) % 4;
                }
                if (placed) r.overlays.Add(o);
            }
        }
    }
}
