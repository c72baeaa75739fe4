// stubs/XamlPass1: an off-Windows stand-in for the first pass of the WinUI XAML compiler (that
// compiler is a Windows program and cannot run here). For each XAML file with x:Class it writes the
// partial class that the real first pass writes:
// - a field for every x:Name (and Name) outside templates, other than the root, typed from its
//   element (default namespace: the WinUI types; using: prefixes: their CLR namespace), private
//   unless x:FieldModifier says otherwise;
// - InitializeComponent(), which loads the markup as the generated one does and fills those fields
//   by name;
// - IComponentConnector.Connect, where each event attribute is attached to its handler and each
//   x:Bind path is read (and written back for TwoWay), so that a missing or mistyped handler or
//   member fails to compile here as it does on Windows;
// - Main for the Application, unless DISABLE_XAML_GENERATED_MAIN is defined.
// Which attributes are events is read from the member list beside the WinUI assembly. On Windows the real
// compiler runs instead and this output is not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

public class XamlPass1 : Task
{
    [Required] public ITaskItem[] XamlFiles { get; set; }
    [Required] public ITaskItem[] References { get; set; }
    [Required] public string OutputDirectory { get; set; }
    [Output] public ITaskItem[] Generated { get; set; }

    private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string[] Templates = { "DataTemplate", "ControlTemplate", "ItemsPanelTemplate" };
    private static readonly string[] WinUINamespaces =
    {
        "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Input", "Microsoft.UI.Xaml.Media",
        "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging", "Microsoft.UI.Xaml.Shapes"
    };

    private readonly HashSet<string> _events = new HashSet<string>();

    public override bool Execute()
    {
        // The events' names come from the member list that ships beside the WinUI assembly
        // ("E:Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.Click").
        foreach (var reference in References.Where(r => Path.GetFileName(r.ItemSpec) == "Microsoft.WinUI.dll"))
        {
            var members = Path.ChangeExtension(reference.ItemSpec, ".xml");
            foreach (var member in XDocument.Load(members).Descendants("member"))
            {
                var name = (string)member.Attribute("name");
                if (name.StartsWith("E:", StringComparison.Ordinal))
                    _events.Add(name.Substring(name.LastIndexOf('.') + 1));
            }
        }
        if (_events.Count == 0)
            Log.LogError("XamlPass1: the WinUI member list (Microsoft.WinUI.xml) was not found among the references.");

        Directory.CreateDirectory(OutputDirectory);
        var generated = new List<ITaskItem>();
        foreach (var item in XamlFiles)
        {
            var root = XDocument.Load(item.GetMetadata("FullPath")).Root;
            var xClass = (string)root.Attribute(X + "Class");
            if (xClass == null)
                continue;
            var relative = (item.GetMetadata("Link") is var link && link.Length > 0 ? link : item.ItemSpec).Replace('\\', '/');
            var output = Path.Combine(OutputDirectory, relative.Replace('/', '.') + ".g.cs");
            // Written only when it changes, so that an unchanged build skips the compiler.
            var code = Generate(root, xClass, relative);
            if (!File.Exists(output) || File.ReadAllText(output) != code)
                File.WriteAllText(output, code);
            generated.Add(new TaskItem(output));
        }

        Generated = generated.ToArray();
        return !Log.HasLoggedErrors;
    }

    private string Generate(XElement root, string xClass, string relativePath)
    {
        var dot = xClass.LastIndexOf('.');
        var ns = xClass.Substring(0, dot);
        var className = xClass.Substring(dot + 1);
        var isApplication = root.Name.LocalName == "Application";

        var fields = new StringBuilder();
        var lookups = new StringBuilder();
        var connections = new StringBuilder();
        var connectionId = 0;

        void Visit(XElement element, int templateDepth, string dataType)
        {
            var isProperty = element.Name.LocalName.Contains('.');
            var isTemplate = !isProperty && Templates.Contains(element.Name.LocalName);
            if (isTemplate)
                dataType = ResolveTypeName(element, (string)element.Attribute(X + "DataType")) ?? dataType;

            if (!isProperty && !isTemplate && TypeOf(element) is string type)
            {
                var name = (string)element.Attribute(X + "Name") ?? (string)element.Attribute("Name");
                if (name != null && templateDepth == 0 && element != root)
                {
                    var modifier = ((string)element.Attribute(X + "FieldModifier") ?? "private").ToLowerInvariant();
                    fields.AppendLine($"        {modifier} {type} {name};");
                    lookups.AppendLine($"            {name} = ({type})this.FindName(\"{name}\");");
                }

                var body = new StringBuilder();
                foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
                {
                    var value = attribute.Value.Trim();
                    if (value.StartsWith("{x:Bind", StringComparison.Ordinal))
                        AppendBinding(body, value, templateDepth > 0 ? dataType : null);
                    else if (_events.Contains(attribute.Name.LocalName) && !value.StartsWith("{", StringComparison.Ordinal))
                        body.AppendLine($"                        element.{attribute.Name.LocalName} += this.{value};");
                }

                if (body.Length > 0)
                {
                    connectionId++;
                    connections.AppendLine($"                case {connectionId}:");
                    connections.AppendLine("                    {");
                    connections.AppendLine($"                        var element = ({type})target;");
                    connections.Append(body);
                    connections.AppendLine("                    }");
                    connections.AppendLine("                    break;");
                }
            }

            foreach (var child in element.Elements())
                Visit(child, templateDepth + (isTemplate ? 1 : 0), dataType);
        }

        Visit(root, 0, null);

        var code = new StringBuilder();
        code.AppendLine("// <auto-generated/>");
        code.AppendLine($"// Written by stubs/XamlPass1 from {relativePath}: the off-Windows stand-in for the WinUI XAML compiler's first pass.");
        code.AppendLine($"namespace {ns}");
        code.AppendLine("{");
        foreach (var winUINamespace in WinUINamespaces)
            code.AppendLine($"    using {winUINamespace};");
        code.AppendLine();
        code.AppendLine($"    partial class {className} : {TypeOf(root)}, global::Microsoft.UI.Xaml.Markup.IComponentConnector");
        code.AppendLine("    {");
        code.Append(fields);
        code.AppendLine("        private bool _contentLoaded;");
        code.AppendLine();
        code.AppendLine("        public void InitializeComponent()");
        code.AppendLine("        {");
        code.AppendLine("            if (_contentLoaded)");
        code.AppendLine("                return;");
        code.AppendLine("            _contentLoaded = true;");
        code.AppendLine($"            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"ms-appx:///{relativePath}\"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
        code.Append(lookups);
        code.AppendLine("        }");
        code.AppendLine();
        code.AppendLine("        public void Connect(int connectionId, object target)");
        code.AppendLine("        {");
        if (connections.Length > 0)
        {
            code.AppendLine("            switch (connectionId)");
            code.AppendLine("            {");
            code.Append(connections);
            code.AppendLine("            }");
        }
        code.AppendLine("        }");
        code.AppendLine();
        code.AppendLine("        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;");
        if (isApplication)
        {
            code.AppendLine();
            code.AppendLine("#if !DISABLE_XAML_GENERATED_MAIN");
            code.AppendLine("        [global::System.STAThread]");
            code.AppendLine("        static void Main(string[] args)");
            code.AppendLine("        {");
            code.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
            code.AppendLine("            global::Microsoft.UI.Xaml.Application.Start(p =>");
            code.AppendLine("            {");
            code.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
            code.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
            code.AppendLine($"                new {className}();");
            code.AppendLine("            });");
            code.AppendLine("        }");
            code.AppendLine("#endif");
        }
        code.AppendLine("    }");
        code.AppendLine("}");
        return code.ToString();
    }

    // "{x:Bind Path, Mode=TwoWay}": the path is read from the page, or inside a template from its
    // x:DataType; a TwoWay path is also written back.
    private static void AppendBinding(StringBuilder body, string markup, string dataType)
    {
        string path = null;
        var twoWay = false;
        foreach (var part in markup.Substring(7, markup.Length - 8).Split(','))
        {
            var text = part.Trim();
            if (text.StartsWith("Path=", StringComparison.Ordinal))
                path = text.Substring(5).Trim();
            else if (text.StartsWith("Mode=", StringComparison.Ordinal))
                twoWay = text.EndsWith("TwoWay", StringComparison.Ordinal);
            else if (!text.Contains('=') && text.Length > 0)
                path = text;
        }

        if (path == null || path == ".")
            return;
        var source = dataType == null ? "this" : $"(({dataType})element.DataContext)";
        body.AppendLine($"                        {{ var value = {source}.{path};{(twoWay ? $" {source}.{path} = value;" : string.Empty)} }}");
    }

    private static string TypeOf(XElement element)
    {
        var ns = element.Name.NamespaceName;
        if (ns == Presentation)
            return element.Name.LocalName;
        var clr = ClrNamespace(ns);
        return clr == null ? null : $"global::{clr}.{element.Name.LocalName}";
    }

    private static string ResolveTypeName(XElement element, string qualified)
    {
        if (string.IsNullOrEmpty(qualified))
            return null;
        var colon = qualified.IndexOf(':');
        if (colon < 0)
            return qualified;
        var clr = ClrNamespace(element.GetNamespaceOfPrefix(qualified.Substring(0, colon))?.NamespaceName ?? string.Empty);
        return clr == null ? null : $"global::{clr}.{qualified.Substring(colon + 1)}";
    }

    private static string ClrNamespace(string xmlns)
    {
        if (xmlns.StartsWith("using:", StringComparison.Ordinal))
            return xmlns.Substring(6);
        if (xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            return xmlns.Substring(14).Split(';')[0];
        return null;
    }
}
