// Replacement for Excel-DNA (not served here): loads an add-in file (the .dna XML, named .xll) the way
// Excel-DNA does, for the Excel stand-in's RegisterXLL. Stand-in only; not part of Excel-DNA's surface.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelDna.Integration;

/// <summary>One loaded add-in: its registered methods and its ribbon, for which it is also the IRibbonUI.</summary>
internal sealed class AddInLoader : IRibbonUI {
    internal readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, object> Images = new Dictionary<string, object>();
    readonly Dictionary<string, bool> _pressed = new Dictionary<string, bool>();
    ExcelRibbon _ribbon;
    XElement _ui;
    internal string ActiveTab;

    /// <summary>Returns null when the file does not exist.</summary>
    internal static AddInLoader Load(string path, object application) {
        if (!File.Exists(path)) return null;
        var dna = XElement.Load(path);
        ExcelDnaUtil.Application = application;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        var types = dna.Elements().Where(e => e.Name.LocalName == "ExternalLibrary")
            .SelectMany(e => Load(Path.Combine(folder, (string)e.Attribute("Path")), (bool?)e.Attribute("LoadFromBytes") == true).GetExportedTypes())
            .ToList();
        var loader = new AddInLoader();
        foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))) {
            var f = m.GetCustomAttribute<ExcelFunctionAttribute>();
            var c = m.GetCustomAttribute<ExcelCommandAttribute>();
            if (f != null || c != null) loader.Methods[(f != null ? f.Name : c.Name) ?? m.Name] = m;
        }
        foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(t)))
            ((IExcelAddIn)Activator.CreateInstance(t)).AutoOpen();

        var ribbonType = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(ExcelRibbon).IsAssignableFrom(t));
        loader._ui = dna.Descendants().FirstOrDefault(e => e.Name.LocalName == "customUI");
        if (ribbonType != null && loader._ui != null) {
            loader._ribbon = (ExcelRibbon)Activator.CreateInstance(ribbonType);
            var onLoad = (string)loader._ui.Attribute("onLoad");
            if (onLoad != null) loader.Callback(onLoad, loader);
            var loadImage = (string)loader._ui.Attribute("loadImage");
            if (loadImage != null)
                foreach (var image in loader._ui.Descendants().Select(e => (string)e.Attribute("image")).Where(s => s != null).Distinct())
                    loader.Images[image] = loader.Callback(loadImage, image);
            loader.Invalidate();
        }
        return loader;
    }

    /// <summary>From the file's bytes, which leaves the assembly without a Location, or from the file.</summary>
    static Assembly Load(string file, bool fromBytes) => fromBytes ? Assembly.Load(File.ReadAllBytes(file)) : Assembly.LoadFrom(file);

    /// <summary>Calls the callbacks the ribbon XML names for a click on the control; false if the id is not in it.</summary>
    internal bool Press(string id) {
        var e = _ribbon == null ? null : _ui.Descendants().FirstOrDefault(x => (string)x.Attribute("id") == id && x.Name.LocalName != "tab" && x.Name.LocalName != "group");
        if (e == null) return false;
        var action = (string)e.Attribute("onAction") ?? throw new InvalidOperationException("Ribbon control " + id + " has no onAction");
        if (e.Name.LocalName == "toggleButton") {
            _pressed.TryGetValue(id, out var pressed);
            _pressed[id] = !pressed;
            Callback(action, new RibbonControl(id), !pressed);
        }
        else {
            Callback(action, new RibbonControl(id));
        }
        return true;
    }

    object Callback(string name, params object[] args) {
        var m = _ribbon.GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException(_ribbon.GetType().FullName, name);
        return Invoke(m, _ribbon, args);
    }

    /// <summary>Calls a registered method: Type.Missing or absent arguments take the parameter's default (or
    /// null), others are converted to the parameter type. Exceptions come out unwrapped.</summary>
    internal static object Call(MethodInfo m, object[] args) {
        var ps = m.GetParameters();
        if (args.Length > ps.Length) throw new ArgumentException($"{m.Name} takes {ps.Length} arguments, not {args.Length}");
        var values = new object[ps.Length];
        for (var i = 0; i < ps.Length; i++) {
            var a = i < args.Length && !(args[i] is Missing) ? args[i] : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            var t = Nullable.GetUnderlyingType(ps[i].ParameterType) ?? ps[i].ParameterType;
            if (a != null && !t.IsInstanceOfType(a)) a = Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
            values[i] = a;
        }
        return Invoke(m, null, values);
    }

    static object Invoke(MethodInfo m, object target, object[] args) {
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) when (e.InnerException != null) {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    sealed class RibbonControl : IRibbonControl {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; }
    }

    public void ActivateTab(string controlID) =>
        ActiveTab = _ui.Descendants().Any(e => e.Name.LocalName == "tab" && (string)e.Attribute("id") == controlID) ? controlID : throw new ArgumentException("The ribbon has no tab " + controlID);

    /// <summary>Reads every getPressed callback again.</summary>
    public void Invalidate() {
        foreach (var e in _ui.Descendants().Where(e => e.Attribute("getPressed") != null && e.Attribute("id") != null))
            _pressed[(string)e.Attribute("id")] = (bool)Callback((string)e.Attribute("getPressed"), new RibbonControl((string)e.Attribute("id")));
    }
}
