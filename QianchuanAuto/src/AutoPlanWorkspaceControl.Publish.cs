/*
 * Loads an account's product catalog in the background and caches it per account identity. It
 * shows the catalog in the workspace when that account is still current, then fills in material
 * paths in a second pass. A generation counter and a per-load cancellation source let only the
 * newest load change shared state. Loads that are superseded, cancelled or outlived by the control
 * are dropped without touching it. Both async void entry points end in a catch that logs any
 * escaping exception, so UI-event callers never see one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Async void wrapper so the publish work can run from a UI event. Any exception that
        /// escapes it is logged here rather than rethrown to the caller.
        /// </summary>
        private async void PublishSelectedTasks()
        {
            try
            {
                await PublishSelectedTasksAsync();
            }
            catch (Exception boundaryException)
            {
                BrowserStability.Log("event-boundary", boundaryException);
            }
        }
        private async void StartProductLoadAsync(
            AutoPlanAccountContext account,
            string identity,
            bool hasSnapshot)
        {
            try
            {
                int generation;
                CancellationTokenSource previous;
                CancellationTokenSource cts = null;
                // Each load claims a new generation number. If load A takes 5 and load B then
                // takes 6, A's later checks compare 5 with 6 and return without touching any
                // shared state.
                generation = ++loadGeneration;
                previous = productLoadCancellation;
                cts = new CancellationTokenSource();
                productLoadCancellation = cts;
                // The new source is installed before the old one is cancelled. So when the
                // previous load reaches its finally block, it sees that it no longer owns
                // productLoadCancellation and leaves the field alone.
                if (previous != null)
                {
                    previous.Cancel();
                }
                CancellationToken cancellationToken =
                    cts.Token;
                catalogLoadStartCount++;
                catalogLoadState = CatalogLoadState.Loading;
                loadingCatalogIdentity = identity;
                failedCatalogIdentity = string.Empty;
                // When an earlier snapshot exists, the catalog counts as completed during the
                // refresh, so its data stays usable while loading.
                CatalogLoadCompleted = hasSnapshot;
                SetCatalogRefreshing(account, hasSnapshot);
                try
                {
                // These locals are assigned inside the thread-pool lambda and read only after the
                // await has finished.
                bool productsVerified = false;
                string productSource = "";
                List<SharedProductRecord> result;
                try
                {
                    result = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        AutoPlanQianchuanSnapshot readySnapshot =
                            account != null && account.UseQianchuanProducts
                                ? AutoPlanQianchuanCatalog.Load(dataRoot, account)
                                : null;
                        // Verified only when a snapshot was loaded and carries a real read time; a
                        // default DateTime.MinValue counts as unverified.
                        productsVerified =
                            readySnapshot != null &&
                            readySnapshot.ReadAtUtc != DateTime.MinValue;
                        productSource = readySnapshot == null ? "" : readySnapshot.Source;
                        // An account that uses Qianchuan products but has no snapshot gets an
                        // empty list; it does not fall back to the shared catalog.
                        List<SharedProductRecord> products =
                            account != null && account.UseQianchuanProducts
                                ? readySnapshot == null
                                    ? new List<SharedProductRecord>()
                                    : readySnapshot.Products
                                : SharedProductCatalog.LoadForAutoPlan(dataRoot);
                        cancellationToken.ThrowIfCancellationRequested();
                        return products;
                    }, cancellationToken);
                    // After resuming, the result is dropped if cancelled, superseded by a newer
                    // generation, or if the control is disposed.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (generation != loadGeneration || IsDisposed)
                    {
                        return;
                    }
                    // Products are narrowed to those matching the account. MaterialIndex starts
                    // empty, so the product list can be shown before the slower material lookup
                    // ends.
                    var snapshot = new CatalogSnapshot
                    {
                        ProductsVerified = productsVerified,
                        ProductSource = productSource,
                        Account = account,
                        Products = (result ?? new List<SharedProductRecord>())
                            .Where(delegate(SharedProductRecord product)
                            {
                                return ProductMatchesAccount(product, account);
                            })
                            .ToList(),
                        MaterialIndex = new Dictionary<string, List<string>>(
                            StringComparer.OrdinalIgnoreCase)
                    };
                    // The snapshot is cached and the stale mark cleared even when another account
                    // is now current, so switching back can reuse it.
                    catalogSnapshots[identity] = snapshot;
                    staleProductCatalogs.Remove(identity);
                    catalogLoadState = CatalogLoadState.Ready;
                    if (string.Equals(currentAccountIdentity, identity, StringComparison.OrdinalIgnoreCase))
                    {
                        // While a refresh is showing a sync preview, the loaded products are not
                        // applied over it. Otherwise the preview flag is cleared and the products
                        // applied.
                        if (!refreshing || !productSyncPreview)
                        {
                            productSyncPreview = false;
                            ApplyLoadedProducts(CurrentAccount(),
                                snapshot.Products,
                                snapshot.MaterialIndex);
                        }
                        loadedCatalogIdentity = identity;
                        CatalogLoadCompleted = true;
                    }
                    if (webSurface != null)
                    {
                        webSurface.NotifyStateChanged();
                    }
                    try
                    {
                        // Second phase: material paths are looked up for the full unfiltered
                        // result, on the thread pool with the same token.
                        Dictionary<string, List<string>> materialIndex =
                            await Task.Run(
                                () => LoadMaterialIndex(result, cancellationToken),
                                cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        // Re-checked because the UI may have moved on during the second await.
                        if (generation != loadGeneration || IsDisposed)
                        {
                            return;
                        }
                        // Index entries whose key is not one of the account's filtered products
                        // are discarded, using the same case-insensitive comparison.
                        HashSet<string> identities =
                            new HashSet<string>(
                                snapshot.Products.Select(AutoPlanWorkspaceControl.ProductIdentity),
                                StringComparer.OrdinalIgnoreCase);
                        snapshot.MaterialIndex = materialIndex
                            .Where(delegate(KeyValuePair<string, List<string>> pair)
                            {
                                return identities.Contains(pair.Key);
                            })
                            .ToDictionary(
                                delegate(KeyValuePair<string, List<string>> pair)
                                {
                                    return pair.Key;
                                },
                                delegate(KeyValuePair<string, List<string>> pair)
                                {
                                    return pair.Value;
                                },
                                StringComparer.OrdinalIgnoreCase);
                        if (string.Equals(currentAccountIdentity, identity, StringComparison.OrdinalIgnoreCase))
                        {
                            // Only views with an index entry get new paths; views without one keep
                            // whatever paths they already had.
                            foreach (AutoPlanProductView view in productViews)
                            {
                                List<string> paths;
                                if (snapshot.MaterialIndex.TryGetValue(
                                        view.Identity,
                                        out paths))
                                {
                                    view.MaterialPaths = paths;
                                }
                            }
                            if (webSurface != null)
                            {
                                webSurface.NotifyStateChanged();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer handler logs it, instead of it
                        // being treated as a material failure.
                        throw;
                    }
                    catch (Exception materialException)
                    {
                        // A material-index failure is logged only. The product list stays applied
                        // and the state stays Ready.
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            materialException,
                            "QianchuanAuto.cs:20020 AutoPlanWorkspaceControl.StartProductLoad");
                    }
                }
                catch (OperationCanceledException cancellationException)
                {
                    // Cancellation sets no failure state; the load that replaced this one owns the
                    // state.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        cancellationException,
                        "QianchuanAuto.cs:20022 AutoPlanWorkspaceControl.StartProductLoad");
                }
                catch (Exception exception)
                {
                    // A failure from a superseded load or a disposed control is ignored so it
                    // cannot mark the newer load as failed.
                    if (generation != loadGeneration || IsDisposed)
                    {
                        return;
                    }
                    // The cached snapshot for this identity is not removed, so earlier data stays
                    // available. Only the current account gets the red failure message.
                    catalogLoadState = CatalogLoadState.Failed;
                    failedCatalogIdentity = identity;
                    if (string.Equals(
                            currentAccountIdentity,
                            identity,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        SetCatalogState(
                            "共享商品库刷新失败，已保留上次数据：" + exception.Message,
                            Color.FromArgb(190, 45, 45));
                        CatalogLoadCompleted = true;
                    }
                    return;
                }
                }
                finally
                {
                    // The field is cleared only if no newer load has replaced this source. The
                    // source itself is disposed in every case.
                    if (ReferenceEquals(productLoadCancellation, cts))
                    {
                        productLoadCancellation = null;
                        loadingCatalogIdentity = string.Empty;
                    }
                    cts.Dispose();
                }
            }
            catch (Exception boundaryException)
            {
                // Catches anything from the load itself or its cleanup, keeping exceptions out of
                // the async void caller.
                BrowserStability.Log("event-boundary", boundaryException);
            }
        }
    }
}
