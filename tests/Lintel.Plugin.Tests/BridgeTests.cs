/*
 * Tests the bridge between the page and the Revit API, plus the plugin's config loading.
 * BridgeHandler dispatches a named action to a registered handler and answers with JSON carrying
 * an id, ok, and either result or error. EmitEvent pushes event messages through the Respond
 * callback. RunInApiContext queues work that runs only when Execute is called with a
 * UIApplication. PluginConfig reads server URLs from config.json and keeps the error text when
 * parsing fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Lintel.Plugin.Bridge;
using Xunit;

namespace Lintel.Plugin.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void ListActionAnswersRowsAndFailuresAnswerTheirMessage()
        {
            var handler = new BridgeHandler();
            PublishActions.Register(handler);
            // The wrapper checks that the answer reports the inner exception's message, "Inner
            // fault.", not TargetInvocationException's own text.
            handler.Register("wrapped", (a, p) => throw new TargetInvocationException(new System.InvalidOperationException("Inner fault.")));

            JsonElement listed = Models.Call(handler, Models.Open(DetailPublishTests.Office), "listPublishableViews");
            Assert.Equal("1", listed.GetProperty("id").GetString());
            Assert.True(listed.GetProperty("ok").GetBoolean());
            JsonElement view = listed.GetProperty("result").GetProperty("views")[0];
            Assert.Equal("Wall Section A", view.GetProperty("name").GetString());
            // Office selects nothing, yet view 10 comes back selected; it is the document's
            // activeView.
            Assert.True(view.GetProperty("selected").GetBoolean());

            // This application has no document open, so the listing action must answer an error
            // instead of throwing.
            var empty = new UIApplication(new Application());
            // There are three failure paths: an unregistered name, a registered action run with no
            // document, and an action whose exception arrives wrapped.
            foreach (var (action, error) in new[] { ("nope", "Unknown action: nope"), ("listPublishableViews", "No document open."), ("wrapped", "Inner fault.") })
            {
                JsonElement answer = Models.Call(handler, empty, action);
                Assert.False(answer.GetProperty("ok").GetBoolean());
                Assert.Equal(error, answer.GetProperty("error").GetString());
            }
        }

        [Fact]
        public void EventsReachThePageAndApiWorkWaitsForExecute()
        {
            var handler = new BridgeHandler();
            var sent = new List<string>();
            handler.Respond = sent.Add;
            handler.EmitEvent("publish:progress", new { done = 1, total = 2 });
            // The event goes out as one message, with the payload object's property names kept as
            // written.
            Assert.Equal("{\"event\":\"publish:progress\",\"payload\":{\"done\":1,\"total\":2}}", Assert.Single(sent));

            // With an ExternalEvent over the handler, RunInApiContext raises it and leaves the
            // work queued until Execute.
            handler.Event = ExternalEvent.Create(handler);
            UIApplication ran = null;
            // The first queued work throws; the second must still run when Execute drains the
            // queue.
            handler.RunInApiContext(a => throw new IOException("disk full"));
            handler.RunInApiContext(a => ran = a);
            // Queuing raises the event but runs nothing before Execute.
            Assert.True(handler.Event.IsPending);
            Assert.Null(ran);

            var app = new UIApplication(new Application());
            handler.Execute(app);
            Assert.Same(app, ran); // the failing work before it did not stop it
            // The swallowed failure's message lands in errors.log under the test home.
            Assert.Contains("disk full", File.ReadAllText(Path.Combine(Models.Home, "local", "Lintel", "errors.log")));
        }

        [Fact]
        public void ConfigJsonPicksServersAndABrokenOneLeavesItsError()
        {
            Assert.StartsWith(Models.Home, PluginConfig.ConfigDir); // never the user's own folder
            Directory.CreateDirectory(PluginConfig.ConfigDir);
            string path = Path.Combine(PluginConfig.ConfigDir, "config.json");

            // The keys differ in case, "webBaseUrl" and "ApiBaseUrl", and both bind, so key
            // matching ignores case.
            File.WriteAllText(path, "{ \"webBaseUrl\": \"http://127.0.0.1:5001\", \"ApiBaseUrl\": \"http://127.0.0.1:5002\" }");
            PluginConfig config = PluginConfig.Load();
            Assert.Null(PluginConfig.LoadError);
            Assert.Equal(("http://127.0.0.1:5001", "http://127.0.0.1:5002"), (config.WebBaseUrl, config.ApiBaseUrl));

            // Truncated JSON: Load still returns a config, and LoadError starts with the exception
            // type's name.
            File.WriteAllText(path, "{ \"webBaseUrl\": ");
            config = PluginConfig.Load();
            Assert.StartsWith("JsonException: ", PluginConfig.LoadError);
            // A fresh PluginConfig supplies the defaults, so this shows the broken file changed
            // nothing.
            Assert.Equal(new PluginConfig().ApiBaseUrl, config.ApiBaseUrl);
            // The separate error file records which config path failed.
            Assert.Contains(path, File.ReadAllText(Path.Combine(PluginConfig.ConfigDir, "config-load-error.txt")));
        }
    }
}
