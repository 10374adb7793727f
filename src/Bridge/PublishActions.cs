/*
 * Registers bridge commands that list the publishable content of the open Revit document and
 * publish the items the caller selects. Each publish command reads ids and shared settings from
 * the JSON payload, has a publisher export staged files, and turns the exports that succeeded into
 * Uploadable records. It then starts a background upload and returns per-item rows and a queued
 * count at once. The upload handles items one at a time: declare intent, upload files, complete
 * the version. It emits progress and final results as bridge events and deletes each item's staged
 * files. A sheet's container is queued before its views so the parent item id is known when the
 * views declare it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Lintel.Plugin.Api;
using Lintel.Plugin.Core;

namespace Lintel.Plugin.Bridge
{
    internal static class PublishActions
    {
        /// <summary>
        /// Each command name maps to a delegate that receives the UIApplication and the JSON
        /// payload. Every command throws InvalidOperationException when no document is active, so
        /// nothing is exported without one.
        /// </summary>
        internal static void Register(BridgeHandler handler)
        {
            // The list commands ignore the payload and return whatever the matching publisher
            // reports for the active document.
            handler.Register("listPublishableViews", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return DetailPublisher.ListPublishableViews(uidoc);
            });

            handler.Register("listPublishableFamilies", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return FamilyPublisher.ListPublishableFamilies(uidoc);
            });

            handler.Register("listPublishableSheets", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return SheetPublisher.ListPublishableSheets(uidoc);
            });

            handler.Register("listPublishableModelGroups", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return GroupPublisher.ListPublishableModelGroups(uidoc);
            });

            handler.Register("listPublishableSystemFamilies", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return SystemFamilyPublisher.ListPublishableSystemFamilies(uidoc);
            });

            handler.Register("listPublishableLegends", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return ViewItemPublisher.ListPublishableLegends(uidoc);
            });

            handler.Register("listPublishableSchedules", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return ViewItemPublisher.ListPublishableSchedules(uidoc);
            });

            handler.Register("listPublishableViewTemplates", (app, _) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                return ViewItemPublisher.ListPublishableViewTemplates(uidoc);
            });

            // The three view-shaped kinds share one path. The kind string is passed through to the
            // export, and their payload carries ids under "ids" rather than a kind-specific key.
            handler.Register("publishLegends", (app, payload) => PublishViewItems(handler, app, payload, "legend"));
            handler.Register("publishSchedules", (app, payload) => PublishViewItems(handler, app, payload, "schedule"));
            handler.Register("publishViewTemplates", (app, payload) => PublishViewItems(handler, app, payload, "viewtemplate"));

            // Rows cover every requested view, failures included, while only succeeded exports are
            // queued. So "queued" can be smaller than the number of rows.
            handler.Register("publishDetails", (app, payload) =>
            {
                // The document check fails the call before any export runs.
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                PublishArgs args = CommonArgs(payload);

                // GetProperty throws when "viewIds" is absent, and GetInt64 throws on non-integer
                // entries, so a malformed payload fails the whole command before export.
                List<long> viewIds = payload.GetProperty("viewIds").EnumerateArray()
                    .Select(v => v.GetInt64()).ToList();

                List<DetailPublisher.StagedDetail> staged = DetailPublisher.ExportViews(app, viewIds);
                List<Uploadable> uploadable = staged.Where(s => s.Succeeded)
                    .Select(s => DetailUploadable(s, args)).ToList();
                // StartUploads returns right away; the response below is sent while uploads
                // continue in the background.
                StartUploads(handler, app, args, uploadable);

                return new
                {
                    rows = staged.Select(DetailExportRow).ToList(),
                    queued = uploadable.Count,
                };
            });

            handler.Register("publishFamilies", (app, payload) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                PublishArgs args = CommonArgs(payload);

                List<long> familyIds = payload.GetProperty("familyIds").EnumerateArray()
                    .Select(v => v.GetInt64()).ToList();

                List<FamilyPublisher.StagedFamily> staged = FamilyPublisher.ExportFamilies(app, familyIds);
                // Families take their category from the export rather than from the payload. They
                // are the only kind here that passes parameters, host, per-type thumbnails and
                // health flags. The null-conditional ToArray keeps a missing list as null.
                List<Uploadable> uploadable = staged.Where(s => s.Succeeded)
                    .Select(s => new Uploadable
                    {
                        Name = s.Name,
                        Kind = "family",
                        Category = s.Category,
                        Tags = args.Tags,
                        ContentPath = s.RfaPath,
                        ThumbPath = s.ThumbPath,
                        ExtractedText = s.ExtractedText,
                        ContentHash = s.ContentHash,
                        ContentSize = s.ContentSize,
                        Fingerprint = s.Fingerprint,
                        Parameters = s.Parameters?.ToArray(),
                        Host = s.Host,
                        TypeThumbPaths = s.TypeThumbPaths,
                        HealthFlags = s.HealthFlags?.ToArray(),
                    })
                    .ToList();
                StartUploads(handler, app, args, uploadable);

                // The copy-related columns are filled with zeros and null so that every publish
                // command returns rows of the same shape.
                return new
                {
                    rows = staged.Select(s => new
                    {
                        name = s.Name,
                        succeeded = s.Succeeded,
                        error = s.Error,
                        convertedFromLiveView = false,
                        elementsCopied = 0,
                        elementsFailed = 0,
                        failedSummary = (string)null,
                        viewRefsSkipped = 0,
                    }).ToList(),
                    queued = uploadable.Count,
                };
            });

            handler.Register("publishSheets", (app, payload) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                PublishArgs args = CommonArgs(payload);

                List<long> sheetIds = payload.GetProperty("sheetIds").EnumerateArray()
                    .Select(v => v.GetInt64()).ToList();
                // Only a JSON literal true enables views-only; a missing property, false or the
                // string "true" all give false.
                bool viewsOnly = payload.TryGetProperty("viewsOnly", out var vo)
                                 && vo.ValueKind == System.Text.Json.JsonValueKind.True;

                List<SheetPublisher.StagedSheet> staged = SheetPublisher.ExportSheets(app, sheetIds, viewsOnly);

                // Uploadables in order: each sheet container first, then its views.
                var uploadable = new List<Uploadable>();
                foreach (SheetPublisher.StagedSheet s in staged)
                {
                    // In views-only mode, or when the sheet export failed, the container is not
                    // uploaded and its views get no group key, so each view publishes on its own.
                    bool uploadSheet = !viewsOnly && s.Succeeded;
                    if (uploadSheet)
                    {
                        uploadable.Add(new Uploadable
                        {
                            Name = s.Name,
                            Kind = "sheet",
                            Category = args.Category,
                            Tags = args.Tags,
                            ContentPath = s.ContainerPath,
                            ThumbPath = s.ThumbPath,
                            ExtractedText = s.ExtractedText,
                            ContentHash = s.ContentHash,
                            ContentSize = s.ContentSize,
                            LayoutJson = s.LayoutJson,
                            Fingerprint = s.Fingerprint,
                            // The version-group key rides on the group's records: the
                            // container (sheet) and its detail views carry the same key
                            // as the sheet name the user sees, so they land in one group.
                            GroupKey = s.Name,
                            IsGroupParent = true,
                        });
                    }
                    // Failed detail exports are not queued but still appear in the rows built
                    // below.
                    foreach (DetailPublisher.StagedDetail d in s.Details.Where(d => d.Succeeded))
                    {
                        Uploadable u = DetailUploadable(d, args);
                        // Example: sheet "A101" succeeds without views-only, so its container is
                        // queued with key "A101" as group parent. Its two successful views follow
                        // with key "A101" and, at upload time, find the container's item id as
                        // their parent.
                        if (uploadSheet) u.GroupKey = s.Name;
                        uploadable.Add(u);
                    }
                }
                StartUploads(handler, app, args, uploadable);

                var rows = new List<object>();
                foreach (SheetPublisher.StagedSheet s in staged)
                {
                    // A succeeded sheet gets no row of its own in views-only mode, but a failed
                    // sheet always does, so its error is shown. The name is prefixed with "Sheet "
                    // to set it apart from view rows.
                    if (!viewsOnly || !s.Succeeded)
                        rows.Add(new
                        {
                            name = $"Sheet {s.Name}",
                            succeeded = s.Succeeded,
                            error = s.Error,
                            convertedFromLiveView = false,
                            elementsCopied = s.ViewsCopied,
                            elementsFailed = s.ViewsFailedToCopy,
                            failedSummary = s.FailedSummary,
                            viewRefsSkipped = s.ModelViewsSkipped,
                        });
                    // Detail rows follow their sheet's row, including views that failed to export.
                    rows.AddRange(s.Details.Select(DetailExportRow));
                }

                return new { rows, queued = uploadable.Count };
            });

            handler.Register("publishGroups", (app, payload) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                PublishArgs args = CommonArgs(payload);

                List<long> groupTypeIds = payload.GetProperty("groupTypeIds").EnumerateArray()
                    .Select(v => v.GetInt64()).ToList();

                List<GroupPublisher.StagedGroup> staged = GroupPublisher.ExportGroups(app, groupTypeIds);
                // Group records take their kind from the export rather than a fixed string, and
                // carry no group key.
                List<Uploadable> uploadable = staged.Where(s => s.Succeeded)
                    .Select(s => new Uploadable
                    {
                        Name = s.Name,
                        Kind = s.Kind,
                        Category = args.Category,
                        Tags = args.Tags,
                        ContentPath = s.ContainerPath,
                        ThumbPath = s.ThumbPath,
                        ExtractedText = s.ExtractedText,
                        ContentHash = s.ContentHash,
                        ContentSize = s.ContentSize,
                        Fingerprint = s.Fingerprint,
                    })
                    .ToList();
                StartUploads(handler, app, args, uploadable);

                // The member count of each group is reported in the elementsCopied column.
                return new
                {
                    rows = staged.Select(s => new
                    {
                        name = s.Name,
                        succeeded = s.Succeeded,
                        error = s.Error,
                        convertedFromLiveView = false,
                        elementsCopied = s.Members,
                        elementsFailed = 0,
                        failedSummary = (string)null,
                        viewRefsSkipped = 0,
                    }).ToList(),
                    queued = uploadable.Count,
                };
            });

            handler.Register("publishSystemFamilies", (app, payload) =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
                PublishArgs args = CommonArgs(payload);

                List<long> ids = payload.GetProperty("systemFamilyIds").EnumerateArray()
                    .Select(v => v.GetInt64()).ToList();

                List<SystemFamilyPublisher.StagedSystemFamily> staged =
                    SystemFamilyPublisher.ExportSystemFamilies(app, ids);
                // System families use the export's own category and send no fingerprint.
                List<Uploadable> uploadable = staged.Where(s => s.Succeeded)
                    .Select(s => new Uploadable
                    {
                        Name = s.Name,
                        Kind = "systemfamily",
                        Category = s.Category,
                        Tags = args.Tags,
                        ContentPath = s.ContainerPath,
                        ThumbPath = s.ThumbPath,
                        ExtractedText = s.ExtractedText,
                        ContentHash = s.ContentHash,
                        ContentSize = s.ContentSize,
                    })
                    .ToList();
                StartUploads(handler, app, args, uploadable);

                return new
                {
                    rows = staged.Select(s => new
                    {
                        name = s.Name,
                        succeeded = s.Succeeded,
                        error = s.Error,
                        convertedFromLiveView = false,
                        elementsCopied = 0,
                        elementsFailed = 0,
                        failedSummary = (string)null,
                        viewRefsSkipped = 0,
                    }).ToList(),
                    queued = uploadable.Count,
                };
            });
        }

        /// <summary>View-shaped items: legends, schedules and view templates.</summary>
        private static object PublishViewItems(BridgeHandler handler, UIApplication app,
            System.Text.Json.JsonElement payload, string kind)
        {
            // The document check fails the call before any export, as in the other publish
            // commands.
            UIDocument uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No document open.");
            PublishArgs args = CommonArgs(payload);

            List<long> ids = payload.GetProperty("ids").EnumerateArray()
                .Select(v => v.GetInt64()).ToList();

            List<ViewItemPublisher.StagedViewItem> staged =
                ViewItemPublisher.ExportViewItems(app, kind, ids);
            // As elsewhere, only successful exports are queued, and the category comes from the
            // payload.
            List<Uploadable> uploadable = staged.Where(s => s.Succeeded)
                .Select(s => new Uploadable
                {
                    Name = s.Name,
                    Kind = s.Kind,
                    Category = args.Category,
                    Tags = args.Tags,
                    ContentPath = s.ContainerPath,
                    ThumbPath = s.ThumbPath,
                    ExtractedText = s.ExtractedText,
                    ContentHash = s.ContentHash,
                    ContentSize = s.ContentSize,
                })
                .ToList();
            StartUploads(handler, app, args, uploadable);

            // These rows report the copy counts and failure summary from the view-item export.
            return new
            {
                rows = staged.Select(s => new
                {
                    name = s.Name,
                    succeeded = s.Succeeded,
                    error = s.Error,
                    convertedFromLiveView = false,
                    elementsCopied = s.ElementsCopied,
                    elementsFailed = s.ElementsFailed,
                    failedSummary = s.FailedSummary,
                    viewRefsSkipped = 0,
                }).ToList(),
                queued = uploadable.Count,
            };
        }

        /// <summary>
        /// Shared by the detail and sheet commands. It leaves GroupKey unset; the sheet command
        /// adds the key afterwards when the view belongs to an uploaded sheet.
        /// </summary>
        private static Uploadable DetailUploadable(DetailPublisher.StagedDetail s, PublishArgs args) => new Uploadable
        {
            Name = s.ViewName,
            Kind = "detail",
            Category = args.Category,
            Tags = args.Tags,
            ContentPath = s.ContainerPath,
            ThumbPath = s.ThumbPath,
            ExtractedText = s.ExtractedText,
            ContentHash = s.ContentHash,
            ContentSize = s.ContentSize,
            Fingerprint = s.Fingerprint,
        };

        /// <summary>
        /// Copy may be null, for example on a failed export; the counts then fall back to 0 and the
        /// summary to null. Only detail rows add a modelDimensions field.
        /// </summary>
        private static object DetailExportRow(DetailPublisher.StagedDetail s) => new
        {
            name = s.ViewName,
            succeeded = s.Succeeded,
            error = s.Error,
            convertedFromLiveView = s.ConvertedFromLiveView,
            elementsCopied = s.Copy?.ElementsCopied ?? 0,
            elementsFailed = s.Copy?.ElementsFailed ?? 0,
            failedSummary = s.Copy?.FailedSummary,
            viewRefsSkipped = s.Copy?.ViewRefsSkipped ?? 0,
            modelDimensions = s.ModelDimensions,
        };

        /// <summary>
        /// "token" is required: GetProperty throws when it is absent. The other settings are
        /// optional and fall back to defaults.
        /// </summary>
        private static PublishArgs CommonArgs(System.Text.Json.JsonElement payload)
        {
            string token = payload.GetProperty("token").GetString();
            string apiBaseUrl = payload.TryGetProperty("apiBaseUrl", out var urlEl) ? urlEl.GetString() : null;
            // A missing, null or blank apiBaseUrl falls back to the configured base URL.
            if (string.IsNullOrWhiteSpace(apiBaseUrl)) apiBaseUrl = App.Config.ApiBaseUrl;

            // A missing category becomes the empty string; a JSON null category stays null.
            string category = payload.TryGetProperty("category", out var catEl) ? catEl.GetString() : "";
            // Null tag entries are dropped, so [null, "x"] yields ["x"].
            string[] tags = payload.TryGetProperty("tags", out var tagsEl)
                ? tagsEl.EnumerateArray().Select(t => t.GetString()).Where(t => t != null).ToArray()
                : Array.Empty<string>();
            bool reusePreviousMetadata = payload.TryGetProperty("reusePreviousMetadata", out var reuseEl)
                                         && reuseEl.ValueKind == System.Text.Json.JsonValueKind.True;
            bool suggested = payload.TryGetProperty("suggested", out var sugEl)
                             && sugEl.ValueKind == System.Text.Json.JsonValueKind.True;
            // The library id is set only when the value is a string that parses as a Guid; a
            // number or "abc" gives null.
            Guid? libraryId = payload.TryGetProperty("libraryId", out var libEl)
                              && libEl.ValueKind == System.Text.Json.JsonValueKind.String
                              && Guid.TryParse(libEl.GetString(), out Guid lib)
                ? lib
                : (Guid?)null;

            // One ApiClient is created per publish command and shared by every upload in that run.
            return new PublishArgs
            {
                Client = new ApiClient(apiBaseUrl, token),
                Category = category,
                Tags = tags,
                LibraryId = libraryId,
                ReusePreviousMetadata = reusePreviousMetadata,
                Suggested = suggested,
            };
        }

        /// <summary>
        /// A flat record holding everything one upload needs. Fields that a kind does not use keep
        /// their default null or 0.
        /// </summary>
        private class Uploadable
        {
            public string Name;
            public string Kind;
            public string Category;
            public string[] Tags;
            public string ContentPath;
            public string ThumbPath;
            public string ExtractedText;
            public string ContentHash;
            public long ContentSize;
            public string LayoutJson;     // sheets only
            public string Fingerprint;
            public ParameterRowDto[] Parameters; // families: parameter inventory
            public string Host;                  // families only
            /// <summary>type name → local thumbnail path (families with >1 type).</summary>
            public Dictionary<string, string> TypeThumbPaths;
            /// <summary>Non-blocking content warnings (families).</summary>
            public string[] HealthFlags;
            /// <summary>Version-group key: items sharing it are versions of one item.</summary>
            public string GroupKey;
            /// <summary>The item the other members of its group name as their parent.</summary>
            public bool IsGroupParent;
        }

        /// <summary>
        /// Settings read once from the payload and shared by every item of one publish run.
        /// </summary>
        private class PublishArgs
        {
            public ApiClient Client;
            public string Category;
            public string[] Tags;
            public Guid? LibraryId;
            public bool ReusePreviousMetadata;
            public bool Suggested;
        }

        /// <summary>
        /// Sequential background uploads (one at a time avoids flooding the
        /// API and keeps progress ordered). Per item: declare intent → upload
        /// the content file (and thumb) → complete. Progress streams
        /// over the bridge event channel.
        /// </summary>
        private static void StartUploads(
            BridgeHandler handler, UIApplication app, PublishArgs args, List<Uploadable> staged)
        {
            // With nothing queued, no task starts and no progress or completion event is emitted,
            // so the caller relies on queued being 0.
            if (staged.Count == 0) return;
            // The version number is read here, before Task.Run, so the background task gets a
            // plain int and never touches the application object. int.Parse throws if the version
            // string is not numeric.
            int revitVersion = int.Parse(app.Application.VersionNumber);

            // Fire-and-forget is deliberate: progress is reported through bridge events.
            _ = Task.Run(() => UploadAsync(handler, args, staged, revitVersion));
        }

        /// <summary>
        /// Items are awaited one after another. Each item's exceptions are caught inside the loop,
        /// so one failure does not stop the items after it.
        /// </summary>
        private static async Task UploadAsync(
            BridgeHandler handler, PublishArgs args, List<Uploadable> staged, int revitVersion)
        {
            var results = new List<object>();
            int done = 0;

            // Group-parent id per group key, filled as each parent item publishes so
            // its children can declare ParentItemId. Nothing here outlives this publish run.
            var parentIds = new Dictionary<string, Guid>();

            foreach (Uploadable u in staged)
            {
                string status, error = null;
                Guid? itemGuid = null;
                int version = 0;
                bool existing = false, statusReset = false;
                try
                {
                    Guid? parentId = null;
                    // Only non-parent items with a key look up a parent. If the parent's intent
                    // failed, there is no entry, and the child declares a null parent and
                    // publishes ungrouped.
                    if (u.GroupKey != null && !u.IsGroupParent && parentIds.TryGetValue(u.GroupKey, out Guid pid))
                        parentId = pid;

                    PublishIntentResult intent = await args.Client.PublishIntentAsync(
                        new PublishIntentRequest
                        {
                            Kind = u.Kind,
                            Name = u.Name,
                            RevitVersion = revitVersion,
                            ContentHash = u.ContentHash,
                            ContentSize = u.ContentSize,
                            Category = u.Category,
                            Tags = u.Tags,
                            ExtractedText = u.ExtractedText,
                            LayoutJson = u.LayoutJson,
                            ParentItemId = parentId,
                            LibraryId = args.LibraryId,
                            ContentFingerprint = u.Fingerprint,
                            ReusePreviousMetadata = args.ReusePreviousMetadata,
                            Suggested = args.Suggested,
                            Parameters = u.Parameters,
                            Host = u.Host,
                            TypeThumbNames = u.TypeThumbPaths?.Keys.ToArray(),
                            HealthFlags = u.HealthFlags,
                        });
                    // The parent id is recorded right after the intent succeeds, before any file
                    // upload. Children still link to it even if the parent's upload later fails or
                    // it turns out to be a duplicate.
                    if (u.IsGroupParent && u.GroupKey != null) parentIds[u.GroupKey] = intent.ItemId;

                    // In the duplicate case nothing is uploaded and CompleteVersionAsync is not
                    // called.
                    if (intent.Duplicate)
                    {
                        // Nothing to upload — the server already holds this content.
                        status = intent.NoChanges ? "unchanged" : "duplicate";
                        itemGuid = intent.ItemId;
                        version = intent.VersionNumber;
                        // Example: with NoChanges the error is null. Otherwise the error is null
                        // only when the existing name equals this item's name; a different name
                        // produces the message.
                        error = intent.NoChanges ? null
                            : intent.ExistingName == u.Name ? null
                            : $"Identical content already published as \"{intent.ExistingName}\".";
                    }
                    else
                    {
                        // A failed content upload throws and marks the item failed. The thumbnail
                        // is optional and sent only when its staged file still exists.
                        await ApiClient.UploadFileAsync(intent.Uploads.Content, u.ContentPath);
                        if (u.ThumbPath != null && File.Exists(u.ThumbPath))
                            await ApiClient.UploadFileAsync(intent.Uploads.Thumbnail, u.ThumbPath);

                        // Per-type thumbnails (families with >1 type), keyed to the
                        // name the server returned. Optional: a failed one is skipped.
                        if (intent.Uploads.TypeThumbs != null && u.TypeThumbPaths != null)
                            foreach (var kv in intent.Uploads.TypeThumbs)
                            {
                                // Only type names that the server returned and that have a local
                                // file are uploaded. A failure here is swallowed so the item can
                                // still complete.
                                if (u.TypeThumbPaths.TryGetValue(kv.Key, out string typeThumb)
                                    && File.Exists(typeThumb))
                                {
                                    try
                                    {
                                        await ApiClient.UploadFileAsync(kv.Value, typeThumb);
                                    }
                                    catch (Exception)
                                    {
                                        // Optional thumb variant.
                                    }
                                }
                            }

                        // The version is completed only after the content and thumbnails have been
                        // uploaded.
                        await args.Client.CompleteVersionAsync(intent.VersionId);

                        status = "published";
                        itemGuid = intent.ItemId;
                        version = intent.VersionNumber;
                        existing = intent.ExistingItem;
                        statusReset = intent.StatusReset;
                    }
                }
                catch (Exception ex)
                {
                    // On failure, itemId stays null, version 0, and existing and statusReset false
                    // in the result.
                    status = "failed";
                    error = ex.Message;
                    ErrorReporter.Report("upload", ex);
                }
                finally
                {
                    // Staged files are deleted whatever the outcome, so any retry needs a fresh
                    // export.
                    TryDelete(u.ContentPath);
                    TryDelete(u.ThumbPath);
                    if (u.TypeThumbPaths != null)
                        foreach (string typeThumb in u.TypeThumbPaths.Values) TryDelete(typeThumb);
                }

                // A result is recorded for every item, and progress counts up to the number of
                // queued items, e.g. done 2 of total 5.
                results.Add(new { name = u.Name, status, error, itemId = itemGuid, version, existing, statusReset });
                handler.EmitEvent("publish:progress", new { done = ++done, total = staged.Count });
            }

            // Emitted once after every item has been tried, carrying all results in queue order.
            handler.EmitEvent("publish:complete", new { results });
        }

        /// <summary>
        /// Delete errors are ignored, so a locked or already-removed file does not affect the
        /// item's reported status.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception) { /* staging temp file */ }
        }
    }
}
