using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Lintel.Plugin.Api;
using Lintel.Plugin.Core;

namespace Lintel.Plugin.Bridge {
    /// <summary>
    /// One-click "render missing thumbnails" (Customize ▸): the web page hands over
    /// its own token, and the pane lists the candidates, downloads each family,
    /// renders its thumbnail in Revit and uploads it, reporting progress back to
    /// the page as events.
    /// </summary>
    internal static class EnrichActions {
        // One run at a time: a second click while rendering only reports alreadyRunning.
        private static int _running;

        internal static void Register(BridgeHandler handler) {
            handler.Register("enrichThumbnails", (app, payload) => {
                // The token is read before the run slot is taken, so a payload without it throws
                // without marking a run as active.
                string token = payload.GetProperty("token").GetString();
                // One pane, one environment: bridge commands can be
                // answered by multiple open panes on different environments — an
                // optional per-run apiBaseUrl (from the calling page's own
                // location.origin) keeps Production and Dev from ever mixing;
                // falls back to the pane's configured default so any pane load
                // without the field still works exactly as before.
                string apiBaseUrl = payload.TryGetProperty("apiBaseUrl", out JsonElement urlEl)
                    ? urlEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(apiBaseUrl)) apiBaseUrl = App.Config.ApiBaseUrl;
                // Atomically flips 0 to 1. Only the caller that wins the flip starts a loop; every
                // other caller returns at once without touching the slot.
                if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return new { alreadyRunning = true };
                ApiClient client = new ApiClient(apiBaseUrl, token);
                // Not awaited: the bridge call returns started immediately, and everything after
                // that reaches the page as enrich events.
                Task.Run(() => EnrichLoopAsync(handler, client));
                return new { started = true };
            });
        }

        private static async Task EnrichLoopAsync(BridgeHandler handler, ApiClient client) {
            int updated = 0, failed = 0, total = 0;
            try {
                EnrichmentList list = await client.GetEnrichmentCandidatesAsync(50)
                    .ConfigureAwait(false);
                // A null list or null Items counts as zero candidates, and the finally still emits
                // enrichDone with total 0.
                total = list?.Items?.Count ?? 0;
                if (total == 0) {
                    return;
                }
                int index = 0;
                foreach (EnrichmentCandidate candidate in list.Items) {
                    // Zero-based position, emitted before the item is processed so the page shows
                    // the item currently in work.
                    int position = index++;
                    handler.EmitEvent("enrichProgress",
                        new { index = position, total, name = candidate.Name });
                    string rfaPath = null, thumbPath = null;
                    try {
                        DownloadInfo info = await client.GetDownloadAsync(candidate.VersionId)
                            .ConfigureAwait(false);
                        // A skipped item counts as neither updated nor failed, so updated plus
                        // failed can be less than total.
                        if (info.Kind != "family") continue; // only families are rendered
                        // Twelve hex digits of a fresh GUID after the 10-character prefix give a
                        // 22-character staging name per item.
                        string baseName = "lt-enrich-"
                            + Guid.NewGuid().ToString("N").Substring(0, 12);
                        rfaPath = Path.Combine(DetailPublisher.StagingDir, baseName + ".rfa");
                        await ApiClient.DownloadFileAsync(info.Url, rfaPath).ConfigureAwait(false);
                        var rendered = new TaskCompletionSource<string>();
                        string stagedRfa = rfaPath;
                        handler.RunInApiContext(app => {
                            Document famDoc = null;
                            try {
                                famDoc = app.Application.OpenDocumentFile(stagedRfa);
                                if (!famDoc.IsFamilyDocument) throw new InvalidOperationException("Not a family file.");
                                rendered.SetResult(
                                    FamilyPublisher.RenderThumbnailForDocument(famDoc, baseName));
                            } catch (Exception ex) {
                                rendered.TrySetException(ex);
                            } finally {
                                // Closed without saving whether rendering succeeded or threw, so
                                // the staged file is left as downloaded for deletion.
                                if (famDoc != null && famDoc.IsValidObject) famDoc.Close(false);
                            }
                        });
                        thumbPath = await rendered.Task.ConfigureAwait(false);
                        // A null render result is counted as a failure rather than uploading
                        // nothing.
                        if (thumbPath == null) throw new InvalidOperationException("Render produced no thumbnail.");
                        // Upload with the same token the page handed over.
                        await client.UploadThumbnailAsync(candidate.ItemId, thumbPath)
                            .ConfigureAwait(false);
                        updated++;
                    } catch (Exception ex) {
                        failed++;
                        // One item's failure is reported and the loop goes on to the next
                        // candidate.
                        handler.EmitEvent("enrichItemFailed", new { name = candidate.Name, message = ex.Message });
                    } finally {
                        DetailPublisher.TryDeleteStaged(rfaPath);
                        DetailPublisher.TryDeleteStaged(thumbPath);
                    }
                }
            } catch (Exception ex) {
                // Reached when the candidate fetch or the loop itself fails; it is reported under
                // "(queue)" because no single item is to blame.
                ErrorReporter.Report("enrich-thumbnails", ex);
                handler.EmitEvent("enrichItemFailed",
                    new { name = "(queue)", message = ex.Message });
            } finally {
                // The slot is released before enrichDone goes out, so a page reacting to that
                // event can start a new run.
                Interlocked.Exchange(ref _running, 0);
                handler.EmitEvent("enrichDone", new { updated, failed, total });
            }
        }
    }
}
