using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Lintel.Plugin.Core;

namespace Lintel.Plugin.Bridge
{
    /// <summary>
    /// The import half: library content that the page has landed on disk comes into
    /// the open model. A family is loaded from its .rfa; a detail container's drafting
    /// views are copied in, bringing their styles along.
    /// </summary>
    internal static class ImportActions
    {
        internal static void Register(BridgeHandler handler)
        {
            handler.Register("installFamily", (app, payload) =>
            {
                Document doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document open.");
                string path = RequirePath(payload);

                Family family;
                // Disposing the transaction without Commit rolls it back, so a failed load leaves
                // the model untouched.
                using (var tx = new Transaction(doc, "calrerix: install family"))
                {
                    tx.Start();
                    DetailTransferUtils.SuppressWarnings(tx);
                    // A false return and a null family both end in the throw; the message names an
                    // already loaded family as one likely cause.
                    if (!doc.LoadFamily(path, out family) || family == null)
                        throw new InvalidOperationException("The family could not be loaded (is it already in the model?): " + path);
                    tx.Commit();
                }
                // Type names are sorted. A symbol whose element lookup returns null contributes a
                // null name, which sorts first.
                return new
                {
                    name = family.Name,
                    category = family.FamilyCategory?.Name ?? "",
                    types = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)?.Name).OrderBy(n => n).ToList(),
                };
            });

            handler.Register("importDetail", (app, payload) =>
            {
                Document doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document open.");
                string path = RequirePath(payload);

                // Opened before the try, so a failed open leaves nothing to close.
                Document container = app.Application.OpenDocumentFile(path);
                try
                {
                    if (container.IsFamilyDocument) throw new InvalidOperationException("Not a detail container: " + path);
                    // The snapshot is taken before any view is copied, so the diff reports only
                    // styles the copy brought in.
                    Dictionary<string, HashSet<string>> stylesBefore = DetailTransferUtils.SnapshotStyles(doc);
                    // ToList forces the copies to run here, inside the try. A lazy sequence would
                    // be enumerated after the container had been closed.
                    var rows = DetailTransferUtils.CollectDraftingViews(container)
                        .Select(view => DetailTransferUtils.CopyDraftingView(container, view, doc))
                        .Select(r => new
                        {
                            name = r.TargetViewName ?? r.SourceViewName,
                            succeeded = r.Succeeded,
                            error = r.Error,
                            elementsCopied = r.ElementsCopied,
                            elementsFailed = r.ElementsFailed,
                            failedSummary = r.FailedSummary,
                        })
                        .ToList();
                    return new { rows, newStyles = DetailTransferUtils.DiffNewStyles(doc, stylesBefore) };
                }
                finally
                {
                    // Closed without saving; the views have already been copied into the active
                    // model.
                    if (container.IsValidObject) container.Close(false);
                }
            });
        }

        private static string RequirePath(JsonElement payload)
        {
            string path = payload.TryGetProperty("path", out JsonElement p) ? p.GetString() : null;
            // A missing, empty or nonexistent path throws. A null path shows as an empty string in
            // the message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("No file at: " + path);
            return path;
        }
    }
}
