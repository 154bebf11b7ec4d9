// Stand-in for Add-in Express (AddinExpress.MSO): the add-in module, its ribbon controls and the
// Excel application events, as plain holders of their properties and events. The host's part
// (marked "host") is how the window program and tests load the add-in, show the controls and
// raise their events. Written from the add-in's calls, not the maker's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonCreateMenu_EventHandler(object sender, ADXRibbonCreateMenuEventArgs e);
    public delegate void ADXRibbonPropertyChanging_EventHandler(object sender, ADXRibbonPropertyChangingEventArgs e);
    public delegate void ADXHostBeforeAction_EventHandler(object sender, ADXHostBeforeActionEventArgs e);

    public class ADXSendMessageEventArgs : EventArgs { public int Message { get; internal set; } }
    public class ADXRibbonCreateMenuEventArgs : EventArgs { }
    public class ADXRibbonPropertyChangingEventArgs : EventArgs { }
    public class ADXHostBeforeActionEventArgs : EventArgs { public object HostObject { get; internal set; } public bool Cancel { get; set; } }
    public class ADXHostBeforeSaveEventArgs : ADXHostBeforeActionEventArgs { }

    public enum ADXOfficeHostApp { ohaExcel = 1 }
    public enum ADXRibbons : long { msrExcelWorkbook = 1 }
    public enum ADXRibbonXControlSize { Regular, Large }

    /// <summary>The add-in module: created and started by the host (Start), which then shows its controls.</summary>
    public class ADXAddinModule : Component
    {
        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public bool DisplayAlerts { get; set; } = true;

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
        public event ADXSendMessage_EventHandler OnSendMessage;

        public virtual IContainer GetContainer() => null;
        public virtual void UninstallControls() { }

        /// <summary>COM registration belongs to the real host; nothing to do here.</summary>
        public static void ADXRegister(Type t) { }
        public static void ADXUnregister(Type t) { }

        /// <summary>Raises OnSendMessage later, on the host's UI context (headless: Application.DoEvents runs it).</summary>
        public void SendMessage(int message, IntPtr wParam = default(IntPtr), IntPtr lParam = default(IntPtr)) =>
            ((Excel.Application)HostApplication).Post(() => OnSendMessage?.Invoke(this, new ADXSendMessageEventArgs { Message = message }));

        public bool GetRibbonControlEnabled(string idMso) => ((Excel.Application)HostApplication).CommandBars.GetEnabledMso(idMso);

        /// <summary>host: the module's components of one kind (ribbon tabs, context menus), in creation order.</summary>
        public IEnumerable<T> Components<T>() => GetContainer()?.Components.OfType<T>() ?? Enumerable.Empty<T>();

        /// <summary>host: creates the module, hands it the application, connects its Excel events, raises AddinInitialize then AddinStartupComplete.</summary>
        public static ADXAddinModule Start(Type moduleType, Excel.Application app)
        {
            var module = (ADXAddinModule)Activator.CreateInstance(moduleType);
            CurrentInstance = module;
            module.HostApplication = app;
            foreach (var events in module.Components<ADXExcelAppEvents>()) events.Connect(app);
            module.AddinInitialize?.Invoke(module, EventArgs.Empty);
            module.AddinStartupComplete?.Invoke(module, EventArgs.Empty);
            return module;
        }

        /// <summary>host: raises AddinBeginShutdown.</summary>
        public void Shutdown() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The Excel application events the add-in subscribes to, fed from the application the host connects.</summary>
    public class ADXExcelAppEvents : Component
    {
        public ADXExcelAppEvents(IContainer container) { container.Add(this); }

        public event EventHandler AfterCalculate;
        public event EventHandler CommandBarsUpdate;
        public event ADXHostBeforeAction_EventHandler WorkbookBeforeClose;

        internal void Connect(Excel.Application app)
        {
            app.AfterCalculate += () => AfterCalculate?.Invoke(this, EventArgs.Empty);
            app.CommandBarsUpdate += () => CommandBarsUpdate?.Invoke(this, EventArgs.Empty);
            app.WorkbookBeforeClose += (Excel.Workbook wb, ref bool cancel) =>
            {
                var e = new ADXHostBeforeActionEventArgs { HostObject = wb };
                WorkbookBeforeClose?.Invoke(this, e);
                cancel = e.Cancel;
            };
        }
    }

    public interface IRibbonControl { string Id { get; } }

    /// <summary>A ribbon or context-menu control: its properties, child controls and events. A UI renders it, a test raises its events.</summary>
    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl(IContainer container) { container.Add(this); }

        public string Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public string KeyTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool Dynamic { get; set; }
        public bool AutoScale { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();

        public event ADXRibbonOnAction_EventHandler OnClick;
        public event ADXRibbonCreateMenu_EventHandler OnCreate;
        public event ADXRibbonPropertyChanging_EventHandler PropertyChanging;

        /// <summary>host: the user clicked the control.</summary>
        public void DoClick(bool pressed = false) => OnClick?.Invoke(this, this, pressed);
        /// <summary>host: a dynamic menu is about to be built.</summary>
        public void DoCreate() => OnCreate?.Invoke(this, new ADXRibbonCreateMenuEventArgs());
        /// <summary>host: the control's properties are about to be read for display.</summary>
        public void DoPropertyChanging() => PropertyChanging?.Invoke(this, new ADXRibbonPropertyChangingEventArgs());
    }

    public class ADXRibbonTab : ADXRibbonControl { public ADXRibbonTab(IContainer c) : base(c) { } }
    public class ADXRibbonGroup : ADXRibbonControl { public ADXRibbonGroup(IContainer c) : base(c) { } }
    public class ADXRibbonButton : ADXRibbonControl { public ADXRibbonButton(IContainer c) : base(c) { } }
    public class ADXRibbonSplitButton : ADXRibbonControl { public ADXRibbonSplitButton(IContainer c) : base(c) { } }
    public class ADXRibbonMenu : ADXRibbonControl { public ADXRibbonMenu(IContainer c) : base(c) { } }
    public class ADXRibbonMenuSeparator : ADXRibbonControl { public ADXRibbonMenuSeparator(IContainer c) : base(c) { } }

    /// <summary>Controls added to the named built-in context menus (e.g. "Excel.ContextMenuCell").</summary>
    public class ADXRibbonContextMenu : ADXRibbonControl
    {
        public ADXRibbonContextMenu(IContainer c) : base(c) { }
        public List<string> ContextMenuNames { get; } = new List<string>();
    }
}
