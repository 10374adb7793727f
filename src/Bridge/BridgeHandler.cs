using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.UI;
using Lintel.Plugin.Core;

namespace Lintel.Plugin.Bridge {
    /// <summary>One page message: <c>{"id":"7","action":"publishDetails","payload":{...}}</c>.</summary>
    public class BridgeRequest {
        public string Id { get; set; }
        public string Action { get; set; }
        public JsonElement Payload { get; set; }
    }

    /// <summary>
    /// The page's messages arrive on the WebView2 thread, but the Revit API may
    /// only be touched inside Revit's API context: they are queued here and
    /// answered from the ExternalEvent callback, together with any other work
    /// queued through RunInApiContext.
    /// </summary>
    public class BridgeHandler : IExternalEventHandler {
        public static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        // Actions read the payload with TryGetProperty, which needs an object.
        private static readonly JsonElement EmptyPayload = JsonDocument.Parse("{}").RootElement.Clone();

        private readonly Dictionary<string, Func<UIApplication, JsonElement, object>> _actions =
            new Dictionary<string, Func<UIApplication, JsonElement, object>>();
        private readonly ConcurrentQueue<BridgeRequest> _requests = new ConcurrentQueue<BridgeRequest>();
        private readonly ConcurrentQueue<Action<UIApplication>> _work = new ConcurrentQueue<Action<UIApplication>>();

        /// <summary>Posts a JSON string to the page (set by BrowserPaneControl).</summary>
        public Action<string> Respond;

        /// <summary>The ExternalEvent that runs this handler (set by App).</summary>
        public ExternalEvent Event;

        public void Register(string name, Func<UIApplication, JsonElement, object> action) {
            // A second registration under the same name replaces the first.
            _actions[name] = action;
        }

        public void Enqueue(BridgeRequest request) {
            _requests.Enqueue(request);
        }

        /// <summary>Queue work for Revit's API context and ask Revit for it.</summary>
        public void RunInApiContext(Action<UIApplication> work) {
            _work.Enqueue(work);
            // Before App sets Event, work is only queued and runs on the next Execute.
            Event?.Raise();
        }

        /// <summary>Push an event to the page; any thread.</summary>
        public void EmitEvent(string name, object payload) {
            // Events carry an "event" key and no id, unlike answers.
            Respond?.Invoke(JsonSerializer.Serialize(new { @event = name, payload }, JsonOptions));
        }

        public void Execute(UIApplication app) {
            // Page requests are answered before queued work in each pass; both loops drain until
            // empty, so items added meanwhile also run now.
            while (_requests.TryDequeue(out BridgeRequest request)) {
                Respond?.Invoke(Answer(app, request));
            }
            while (_work.TryDequeue(out Action<UIApplication> work)) {
                // A failing work item is reported and the rest still run; nothing escapes to
                // Revit.
                try {
                    work(app);
                } catch (Exception ex) {
                    ErrorReporter.Report("api-context", ex);
                }
            }
        }

        public string GetName() {
            return "Lintel bridge";
        }

        private string Answer(UIApplication app, BridgeRequest request) {
            try {
                if (request.Action == null || !_actions.TryGetValue(request.Action, out var action))
                    throw new InvalidOperationException("Unknown action: " + request.Action);
                // Undefined means the message had no payload key; both that and JSON null become
                // {}.
                JsonElement payload = request.Payload.ValueKind == JsonValueKind.Undefined
                    || request.Payload.ValueKind == JsonValueKind.Null ? EmptyPayload : request.Payload;
                object result = action(app, payload);
                return JsonSerializer.Serialize(new { id = request.Id, ok = true, result }, JsonOptions);
            } catch (Exception ex) {
                // Reflection and tasks wrap the action's own exception; the page wants that message.
                while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null)
                    ex = ex.InnerException;
                // The request id is echoed so the page can match this answer to its call.
                return JsonSerializer.Serialize(new { id = request.Id, ok = false, error = ex.Message }, JsonOptions);
            }
        }
    }
}
