using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Lintel.Plugin.Bridge;

// Revit's API runs on one thread, and Mono's WinForms and GDI+ crash under concurrent use: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lintel.Plugin.Tests
{
    /// <summary>
    /// Stand-in models that the tests write (the format is at the top of stubs/RevitAPI/ModelFile.cs),
    /// opened as Revit opens them, and bridge calls made as the pane makes them.
    /// </summary>
    internal static class Models
    {
        // Staging, logs and config land under a temporary home, never the user's own folders.
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "lintel-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Points the XDG data and config folders into Home before any test resolves them, so
        /// writes stay inside the temporary folder.
        /// </summary>
        static Models()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Directory.CreateDirectory(Home);
        }

        internal static string Write(string json, string extension = ".rvt")
        {
            // A fresh GUID per file keeps tests from overwriting each other's models.
            string path = Path.Combine(Home, Guid.NewGuid().ToString("N") + extension);
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>Revit with that model open and active.</summary>
        internal static UIApplication Open(string json)
        {
            var app = new UIApplication(new Application());
            app.OpenAndActivateDocument(Write(json));
            return app;
        }

        /// <summary>One page message through the handler: its answer, parsed.</summary>
        internal static JsonElement Call(BridgeHandler handler, UIApplication app, string action, object payload = null)
        {
            var answers = new List<string>();
            // Answers are collected, and the first one is parsed below, so a request that produces
            // no answer fails there.
            handler.Respond = answers.Add;
            string message = JsonSerializer.Serialize(new { id = "1", action, payload });
            // The message goes through JSON and is read back case-insensitively, so the camelCase
            // names map onto the request as the pane's messages would.
            handler.Enqueue(JsonSerializer.Deserialize<BridgeRequest>(message, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
            handler.Execute(app);
            return JsonDocument.Parse(answers[0]).RootElement;
        }
    }
}
