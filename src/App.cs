/*
 * Runs Revit add-in startup: it loads the config, builds one BridgeHandler and registers every
 * bridge action on it, wraps the handler in an ExternalEvent, and hands both to the dockable
 * browser pane. It then builds a ribbon panel with three buttons and applies theme-matched icons.
 * PaneControl and Config are static so that the action lambdas registered here can read them
 * later, at call time. The steps run in a set order: the assembly resolver comes first, then the
 * config, the handler and the pane, and the ribbon last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using Lintel.Plugin.Bridge;
using Lintel.Plugin.Commands;
using Lintel.Plugin.Core;

namespace Lintel.Plugin
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Fixed pane identity passed to RegisterDockablePane; any DockablePaneId built to find
        /// this pane must use the same value.
        /// </summary>
        internal static readonly Guid PaneGuid = new Guid("b7f3a9c2-4d5e-4f60-8a1b-2c3d4e5f6a7b");
        /// <summary>
        /// Null until OnStartup reaches the pane construction; the context and togglePaneFloat
        /// actions dereference it when they run.
        /// </summary>
        internal static BrowserPaneControl PaneControl;
        internal static PluginConfig Config;

        /// <summary>
        /// Parallel to RibbonIconKinds: button i gets icon kind i, so the two arrays must keep the
        /// same order and length.
        /// </summary>
        private static PushButton[] _ribbonButtons;
        private static readonly RibbonIcons.Kind[] RibbonIconKinds =
        {
            RibbonIcons.Kind.Mark, RibbonIcons.Kind.Float, RibbonIcons.Kind.Reload
        };

        public Result OnStartup(UIControlledApplication application)
        {
            // Must run before anything loads System.Text.Json.
            AssemblyResolver.Ensure();

            // Loaded before the pane is built, because the pane constructor takes it and the
            // context action reads ApiBaseUrl from it.
            Config = PluginConfig.Load();

            var handler = new BridgeHandler();
            RegisterCoreActions(handler);
            PublishActions.Register(handler);
            ImportActions.Register(handler);
            EnrichActions.Register(handler);
            DebugActions.Register(handler);
            // ExternalEvent.Create needs the finished handler, so the handler only learns its
            // event afterwards, on the next line.
            ExternalEvent externalEvent = ExternalEvent.Create(handler);
            handler.Event = externalEvent;

            PaneControl = new BrowserPaneControl(handler, externalEvent, Config);

            // With a config file in use, the pane title shows which server it talks to,
            // and whether that config failed to load.
            string paneTitle = "Calrerix Library";
            // The suffix depends only on the file existing, so with no config.json the title stays
            // plain even though defaults are in use.
            if (File.Exists(Path.Combine(PluginConfig.ConfigDir, "config.json")))
            {
                string shownHost;
                try { shownHost = new Uri(Config.WebBaseUrl).Authority; }
                catch (Exception) { shownHost = Config.WebBaseUrl; }
                // A non-null LoadError means Load fell back to defaults, so the host shown here is
                // the default one.
                paneTitle += PluginConfig.LoadError == null
                    ? " [" + shownHost + "]"
                    : " [config error: " + shownHost + "]";
            }
            application.RegisterDockablePane(new DockablePaneId(PaneGuid), paneTitle, PaneControl);

            // Revit throws when a tab with this name already exists; that case is ignored so the
            // panel can still be added to the existing tab.
            try { application.CreateRibbonTab("Calrerix"); } catch (Exception) { }
            RibbonPanel panel = application.CreateRibbonPanel("Calrerix", "Library");
            // All three buttons point at this assembly, and Revit finds each command class by the
            // full type name given next to it.
            string exePath = Assembly.GetExecutingAssembly().Location;

            var showBtn = (PushButton)panel.AddItem(
                new PushButtonData("LintelShowPane", "Library", exePath,
                    typeof(ShowPaneCommand).FullName)
                { ToolTip = "Open the calrerix library: search your firm's details and families, publish content, import into this model." });

            IList<RibbonItem> stack = panel.AddStackedItems(
                new PushButtonData("LintelFloatPane", "Float / Dock", exePath,
                    typeof(FloatPaneCommand).FullName)
                    { ToolTip = "Move the calrerix library between the side panel and its own floating window." },
                new PushButtonData("LintelReloadPane", "Reload", exePath,
                    typeof(ReloadPaneCommand).FullName)
                    { ToolTip = "Reload the calrerix library from the server. Use it after an update, or if the pane looks out of date." });

            // Order here is Mark, Float, Reload, matching RibbonIconKinds.
            _ribbonButtons = new PushButton[] { showBtn, (PushButton)stack[0], (PushButton)stack[1] };
            ApplyRibbonTheme();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        // Ribbon icons follow the current theme.
        private static void ApplyRibbonTheme()
        {
            // Any failure, including the theme lookup, leaves the buttons without images instead
            // of failing startup.
            try
            {
                bool dark = RevitCompat.CurrentTheme() == "dark";
                for (int i = 0; i < _ribbonButtons.Length; i++)
                {
                    _ribbonButtons[i].LargeImage = RibbonIcons.Get(RibbonIconKinds[i], 32, dark);
                    _ribbonButtons[i].Image = RibbonIcons.Get(RibbonIconKinds[i], 16, dark);
                }
            }
            catch (Exception) { }
        }

        private static void RegisterCoreActions(BridgeHandler handler)
        {
            handler.Register("ping", (app, payload) => new { ok = true });
            handler.Register("context", (app, payload) =>
            {
                // With no open document, doc is null, so modelTitle is null and hasDoc is false.
                Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                return new { revitVersion = app.Application.VersionNumber,
                             extVersion = typeof(App).Assembly.GetName().Version.ToString(3),
                             apiBase = Config.ApiBaseUrl,
                             modelTitle = doc?.Title,
                             hasDoc = doc != null,
                             floating = PaneControl.IsFloating,
                             theme = RevitCompat.CurrentTheme() };
            });
            handler.Register("getRevitTheme", (app, payload) => new { theme = RevitCompat.CurrentTheme() });
            handler.Register("togglePaneFloat", (app, payload) => new { floating = PaneControl.ToggleFloat(app) });
            handler.Register("openExternal", (app, payload) =>
            {
                // A missing url property becomes null and goes through the same check; a false
                // result turns into an exception, so the caller never receives ok for a link that
                // was not opened.
                string url = payload.TryGetProperty("url", out var u) ? u.GetString() : null;
                if (!BrowserPaneControl.TryOpenInSystemBrowser(url))
                    throw new InvalidOperationException("Only http(s) links can be opened.");
                return new { ok = true };
            });
        }
    }
}
